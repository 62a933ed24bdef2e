namespace ValvaVex;

public enum Screen { Home, Work, Catalog, Articles, Programs, Settings, Welcome }
/// <summary>
/// Scale is 0 until assigned and is shared process-wide.
/// </summary>
public static class ShotOpts { public static double Scale; }
public enum Step { Download, Verify, Installer, Done }
