/*
 * Lists the screens the user can move between; Home is the enum's default value.
 */
namespace ValvaVex;

public enum Screen
{
    Home,
    Work,
    Catalog,
    Articles,
    Programs,
    Settings,
    Welcome
}
