/*
 * Holds screenshot settings shared across the process; Scale starts at zero and Clean at false
 * until set.
 */
namespace ValvaVex;

public static class ShotOpts
{
    public static double Scale;
    public static bool Clean;
}
