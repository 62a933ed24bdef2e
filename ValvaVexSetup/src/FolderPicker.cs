using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace ValvaVexSetup;

/// <summary>
/// Lets the user choose a folder through the WinForms folder dialog, owned by
/// a WPF window.
/// </summary>
internal static class FolderPicker
{
    public static string? Pick(Window owner, string title, string? start)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = title,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // A start that does not resolve to an existing folder leaves the dialog at its default.
        string? existing = PathUtil.Existing(start);
        if (existing is not null) dialog.InitialDirectory = existing;
        // The WPF window owns the dialog through its handle.
        var handle = new WindowInteropHelper(owner).Handle;
        // The handle is zero until the window has been shown, and the dialog then has no owner.
        return dialog.ShowDialog(new Win32Owner(handle)) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Wraps the raw handle because WinForms asks for an IWin32Window owner.
    /// </summary>
    private sealed class Win32Owner(nint handle) : IWin32Window
    {
        public nint Handle => handle;
    }
}
