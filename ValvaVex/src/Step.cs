/*
 * Lists setup stages in order from Download (value zero, the default) to Done.
 */
namespace ValvaVex;

public enum Step
{
    Download,
    Verify,
    Installer,
    Done
}
