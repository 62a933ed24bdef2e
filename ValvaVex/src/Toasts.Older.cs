/*
 * Shows desktop notifications through the WinRT toast APIs, reached by raw COM interop, and falls
 * back to a tray balloon when that fails. Register sets the process app id and extracts a 64-pixel
 * frame from the embedded icon into Paths.Root. It also writes the display name and icon path
 * under the per-user registry key for that id. Show escapes the strings into toast XML and loads
 * it into an activated XmlDocument. It wraps the document in a ToastNotification and hands it to a
 * notifier created for AppId. Every failed HRESULT or exception goes to Fallback, and the finally
 * block frees each COM pointer and HSTRING taken.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace ValvaVex;

/// <summary>
/// Native Windows 10/11 toast via the WinRT toast APIs. Falls back to the
/// <see cref="TrayIcon"/> balloon if the toast can't be shown.
/// </summary>
public static class Toasts
{
    /// <summary>Stable app id so toasts carry an identity and the short name resolves
    /// to our icon instead of the placeholder.</summary>
    public const string AppId = "brivelor.ValvaVex";

    /// <summary>
    /// Register passes AppId here, the same id Show gives to CreateToastNotifierWithId.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string id);

    /// <summary>
    /// WinRT class names and text are passed as HSTRING handles, and each one must be freed with
    /// WindowsDeleteString.
    /// </summary>
    [DllImport("combase.dll")]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string s, int len, out IntPtr h);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr h);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll")]
    private static extern int RoActivateInstance(IntPtr classId, out IntPtr instance);

    /// <summary>
    /// Each id matches the Guid attribute of a private interface below, except IID_XmlDocument,
    /// which is only used to query the content pointer passed to CreateToastNotification.
    /// </summary>
    private static readonly Guid IID_Statics = new("50AC103F-D235-4598-BBEF-98FE4D1A3AD4");
    private static readonly Guid IID_Factory = new("04124B20-82C6-4229-B109-FD9ED4662B53");
    private static readonly Guid IID_XmlDocument = new("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");
    private static readonly Guid IID_XmlDocumentIO = new("6CD0E74E-EE65-4489-9EBF-CA43E87BA637");

    /// <summary>Marks the process with our app id and registers the toast icon so the
    /// toast shows our name and icon instead of the generic placeholder.</summary>
    public static void Register()
    {
        // Registry, file or resource failures are swallowed, so Show still runs but toasts may
        // lack the name and icon.
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppId);

            string png = Path.Combine(Paths.Root, "valvavex-64.png");
            // The PNG is written only when absent, so an existing file is kept as is.
            if (!File.Exists(png))
                File.WriteAllBytes(png, IconPng(64));

            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\AppUserModelId\" + AppId);
            key.SetValue("DisplayName", "ValvaVex");
            key.SetValue("IconUri", png);
        }
        catch { }
    }

    /// <summary>The 64px frame out of the group icon, for the toast logo.</summary>
    private static byte[] IconPng(int size)
    {
        using Stream s = typeof(App).Assembly.GetManifestResourceStream("icon.ico")!;
        using BinaryReader r = new(s);
        // The icon header holds two skipped words and then the entry count; each directory entry
        // is 16 bytes.
        r.ReadUInt16(); r.ReadUInt16();
        int count = r.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            int w = r.ReadByte();
            // This skips the height byte, then colour count, reserved, planes and bit count
            // (1+1+2+2 = 6 bytes).
            r.ReadByte(); r.ReadBytes(6);
            int len = r.ReadInt32();
            int offset = r.ReadInt32();
            // A width byte of 0 means 256, so for size 64 only an entry whose byte is 64 matches.
            if ((w == 0 ? 256 : w) != size)
                continue;
            // The frame's stored bytes are returned unchanged.
            s.Position = offset;
            return r.ReadBytes(len);
        }
        // With no matching entry the array is empty, and Register still writes it to disk.
        return [];
    }

    /// <summary>
    /// Callers own the returned handle; Show keeps each one in cls, xmlText or appIdText so finally
    /// can delete it.
    /// </summary>
    private static IntPtr H(string s)
    {
        WindowsCreateString(s, s.Length, out IntPtr h);
        return h;
    }

    /// <summary>
    /// This escapes XML special characters so caller text cannot break the element or attribute it
    /// sits in; a null result becomes "".
    /// </summary>
    private static string X(string s) => SecurityElement.Escape(s) ?? "";

    /// <summary>
    /// Shows a toast; returns whether the WinRT path was used (vs the balloon fallback).
    /// </summary>
    public static bool Show(string title, string text, string launch, params (string Label, string Arg)[] buttons)
    {
        // With NotifyVersions off, neither toast nor balloon is shown.
        if (!Settings.Current.NotifyVersions) return false;

        string xml = "<toast activationType=\"protocol\" launch=\"" + X(launch) + "\">" +
            "<visual><binding template=\"ToastGeneric\"><text>" + X(title) + "</text><text>" + X(text) +
            "</text></binding></visual>";
        if (buttons.Length > 0)
        {
            xml += "<actions>";
            foreach ((string label, string arg) in buttons)
                xml += "<action content=\"" + X(label) + "\" activationType=\"protocol\" arguments=\"" + X(arg) + "\"/>";
            xml += "</actions>";
        }
        xml += "</toast>";

        // Every handle starts at zero so finally frees only those actually acquired.
        IntPtr cls = 0, doc = 0, content = 0, docIo = 0, fact = 0, toast = 0, mgr = 0, notifier = 0, xmlText = 0, appIdText = 0;
        try
        {
            cls = H("Windows.Data.Xml.Dom.XmlDocument");
            // An activated XmlDocument cannot load XML, so the IO interface is queried next.
            if (RoActivateInstance(cls, out doc) != 0) return Fallback(title, text);

            // XmlDocument (activated via ActivateInstance) can't LoadXml; QI the IO interface.
            Guid iid = IID_XmlDocumentIO;
            Marshal.QueryInterface(doc, in iid, out docIo);
            xmlText = H(xml);
            if (((IXmlDocumentIO)Marshal.GetObjectForIUnknown(docIo)).LoadXml(xmlText) != 0)
                return Fallback(title, text);

            iid = IID_XmlDocument;
            // CreateToastNotification takes the document through this interface rather than the IO
            // one.
            Marshal.QueryInterface(doc, in iid, out content);

            // cls is reused for each class name, so the previous HSTRING is deleted first and only
            // the last one is left for finally.
            WindowsDeleteString(cls);
            cls = H("Windows.UI.Notifications.ToastNotification");
            iid = IID_Factory;
            if (RoGetActivationFactory(cls, ref iid, out fact) != 0) return Fallback(title, text);
            if (((IToastNotificationFactory)Marshal.GetObjectForIUnknown(fact))
                .CreateToastNotification(content, out toast) != 0)
                return Fallback(title, text);

            WindowsDeleteString(cls);
            cls = H("Windows.UI.Notifications.ToastNotificationManager");
            iid = IID_Statics;
            if (RoGetActivationFactory(cls, ref iid, out mgr) != 0) return Fallback(title, text);
            appIdText = H(AppId);
            if (((IToastNotificationManagerStatics)Marshal.GetObjectForIUnknown(mgr))
                .CreateToastNotifierWithId(appIdText, out notifier) != 0)
                return Fallback(title, text);

            // A zero HRESULT returns true; otherwise the || runs Fallback, which shows the balloon
            // and yields false.
            return ((IToastNotifier)Marshal.GetObjectForIUnknown(notifier)).Show(toast) == 0
                || Fallback(title, text);
        }
        catch
        {
            return Fallback(title, text);
        }
        finally
        {
            // This runs on every path, including the early Fallback returns.
            foreach (IntPtr p in new[] { doc, content, docIo, fact, toast, mgr, notifier })
                if (p != 0) Marshal.Release(p);
            foreach (IntPtr p in new[] { cls, xmlText, appIdText })
                if (p != 0) WindowsDeleteString(p);
        }
    }

    private static bool Fallback(string title, string text)
    {
        // Without a tray icon nothing is shown, and the result is still false.
        App.TrayIcon?.Balloon(title, text);
        return false;
    }

    /// <summary>
    /// The interfaces derive from IUnknown, so the three IInspectable methods come first to keep
    /// the vtable slots in place. Only PreserveSig methods are called, and they return HRESULTs
    /// instead of throwing.
    /// </summary>
    [ComImport, Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IToastNotificationManagerStatics
    {
        void GetIids(out int count, out IntPtr ids);
        void GetRuntimeClassName(out IntPtr name);
        void GetTrustLevel(out int level);
        /// <summary>
        /// Declared only to hold its slot ahead of CreateToastNotifierWithId.
        /// </summary>
        [PreserveSig] int CreateToastNotifier(out IntPtr notifier);
        [PreserveSig] int CreateToastNotifierWithId(IntPtr applicationId, out IntPtr notifier);
    }

    [ComImport, Guid("04124B20-82C6-4229-B109-FD9ED4662B53"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IToastNotificationFactory
    {
        void GetIids(out int count, out IntPtr ids);
        void GetRuntimeClassName(out IntPtr name);
        void GetTrustLevel(out int level);
        [PreserveSig] int CreateToastNotification(IntPtr content, out IntPtr notification);
    }

    [ComImport, Guid("75927B93-03F3-41EC-91D3-6E5BAC1B38E7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IToastNotifier
    {
        void GetIids(out int count, out IntPtr ids);
        void GetRuntimeClassName(out IntPtr name);
        void GetTrustLevel(out int level);
        [PreserveSig] int Show(IntPtr notification);
    }

    [ComImport, Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IXmlDocumentIO
    {
        void GetIids(out int count, out IntPtr ids);
        void GetRuntimeClassName(out IntPtr name);
        void GetTrustLevel(out int level);
        [PreserveSig] int LoadXml(IntPtr xml);
    }
}
