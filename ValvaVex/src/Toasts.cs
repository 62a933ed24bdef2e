/*
 * Shows a Windows toast by writing the notification XML as a string and calling the WinRT toast
 * classes through raw COM pointers and HSTRINGs. Register should run first so the process carries
 * AppId and the registry holds the sender name and icon. Show loads the XML into an XmlDocument,
 * wraps it in a ToastNotification through that class's activation factory, and asks the manager
 * for a notifier bound to AppId. Any nonzero HRESULT or exception ends in Fallback, which puts up
 * a tray balloon and returns false, while TestSink skips all of it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace ValvaVex;

// Всплывающее уведомление Windows с кнопками. Если показать его не удалось,
// тот же текст уходит пузырьком в трей.
public static class Toasts
{
    /// <summary>
    /// The same string is given to the process, used in the registry key path and passed to
    /// CreateToastNotifierWithId, so all three stay in step.
    /// </summary>
    public const string AppId = "brivelor.ValvaVex";    // совпадает с ключом в реестре

    // Получатель сообщения вместо настоящего показа. В боевом запуске не задаётся.
    internal static Action<string, string, string>? TestSink;

    /// <summary>
    /// The combase imports create and free HSTRINGs and obtain WinRT objects and factories by
    /// class-name HSTRING.
    /// </summary>
    [DllImport("shell32.dll")]
    static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);
    [DllImport("combase.dll")] static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string s, int len, out IntPtr h);
    [DllImport("combase.dll")] static extern int WindowsDeleteString(IntPtr h);
    [DllImport("combase.dll")] static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
    [DllImport("combase.dll")] static extern int RoActivateInstance(IntPtr classId, out IntPtr instance);

    // идентификаторы интерфейсов уведомлений; GetIids, GetRuntimeClassName и GetTrustLevel описаны только ради порядка в таблице методов
    static readonly Guid IID_Statics = new("50AC103F-D235-4598-BBEF-98FE4D1A3AD4");
    static readonly Guid IID_Factory = new("04124B20-82C6-4229-B109-FD9ED4662B53");
    static readonly Guid IID_XmlDocument = new("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");
    static readonly Guid IID_XmlDocumentIO = new("6CD0E74E-EE65-4489-9EBF-CA43E87BA637");

    [ComImport, Guid("04124B20-82C6-4229-B109-FD9ED4662B53"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationFactory
    {
        void GetIids(out int count, out IntPtr ids); void GetRuntimeClassName(out IntPtr name); void GetTrustLevel(out int level);
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so Show can compare it with 0 and
        /// fall back.
        /// </summary>
        [PreserveSig] int CreateToastNotification(IntPtr content, out IntPtr notification);
    }
    [ComImport, Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationManagerStatics
    {
        void GetIids(out int count, out IntPtr ids); void GetRuntimeClassName(out IntPtr name); void GetTrustLevel(out int level);
        [PreserveSig] int CreateToastNotifier(out IntPtr notifier);
        /// <summary>
        /// Show uses this method with AppId so the toast carries the registered name and icon.
        /// </summary>
        [PreserveSig] int CreateToastNotifierWithId(IntPtr applicationId, out IntPtr notifier);
    }
    [ComImport, Guid("75927B93-03F3-41EC-91D3-6E5BAC1B38E7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotifier
    {
        void GetIids(out int count, out IntPtr ids); void GetRuntimeClassName(out IntPtr name); void GetTrustLevel(out int level);
        [PreserveSig] int Show(IntPtr notification);
    }
    [ComImport, Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IXmlDocumentIO
    {
        void GetIids(out int count, out IntPtr ids); void GetRuntimeClassName(out IntPtr name); void GetTrustLevel(out int level);
        [PreserveSig] int LoadXml(IntPtr xml);
    }

    // Вызывается один раз при запуске: задаёт процессу идентификатор приложения
    // и записывает в реестр имя и значок отправителя уведомлений.
    public static void Register()
    {
        // Failures are swallowed here; if registration is missing, Show can still fail later and
        // go to Fallback.
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppId);
            var icon = Path.Combine(Paths.Root, "valvavex-64.png");
            // The icon is written only when the file is missing; an existing one is kept.
            if (!File.Exists(icon)) File.WriteAllBytes(icon, IconPng(64));
            // CreateSubKey opens the key if it already exists, so repeated starts overwrite the
            // same two values.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId);
            k.SetValue("DisplayName", "ValvaVex"); k.SetValue("IconUri", icon);   // имя и значок отправителя в Windows
        }
        catch { }
    }

    // то же изображение, что и значок exe: берём из icon.ico картинку нужного размера
    static byte[] IconPng(int size)
    {
        // ICO layout: a 6-byte header of reserved, type and count, then 16-byte entries of width,
        // height, six bytes that are skipped here, data size and data offset. The null-forgiving
        // operator makes a missing resource throw, which Register's try catches.
        using var s = typeof(App).Assembly.GetManifestResourceStream("icon.ico")!;
        using var br = new BinaryReader(s);
        br.ReadUInt16(); br.ReadUInt16();
        int n = br.ReadUInt16();
        for (int i = 0; i < n; i++)
        {
            int w = br.ReadByte(); br.ReadByte(); br.ReadBytes(6);
            int len = br.ReadInt32(), off = br.ReadInt32();
            // A width byte of 0 stands for 256. For size 64, the first entry with width 64 sends
            // the stream to its offset and returns its raw image bytes; with no match the result
            // is an empty array.
            if ((w == 0 ? 256 : w) == size) { s.Position = off; return br.ReadBytes(len); }
        }
        return Array.Empty<byte>();
    }

    /// <summary>
    /// Each HSTRING made here must be freed with WindowsDeleteString; Show does that for every one
    /// in finally.
    /// </summary>
    static IntPtr H(string s) { WindowsCreateString(s, s.Length, out var h); return h; }
    /// <summary>
    /// SecurityElement.Escape turns the five XML special characters into entities; a null result
    /// becomes an empty string.
    /// </summary>
    static string X(string s) => SecurityElement.Escape(s) ?? "";   // текст попадает в XML как есть, иначе кавычки в сообщении об ошибке ломают документ

    // Показывает уведомление. При неудаче рисует то же самое в трее, чтобы пользователь в любом случае это увидел.
    // Возвращает true, если уведомление показано.
    public static bool Show(string title, string text, string launch,
        params (string content, string arg)[] buttons)
    {
        // Returns before any XML or COM work.
        if (TestSink is { } sink) { sink(title, text, launch); return true; }
        // With protocol activation, clicking the toast or a button hands launch or the button
        // argument to Windows as a URI.
        var xml = "<toast activationType=\"protocol\" launch=\"" + X(launch) + "\">" +
                  "<visual><binding template=\"ToastGeneric\"><text>" + X(title) + "</text><text>" + X(text) + "</text></binding></visual>";
        // An actions element is written only when there are buttons.
        if (buttons.Length > 0)
        {
            xml += "<actions>";
            foreach (var (content, arg) in buttons)
                xml += "<action content=\"" + X(content) + "\" activationType=\"protocol\" arguments=\"" + X(arg) + "\"/>";
            xml += "</actions>";
        }
        xml += "</toast>";

        // Every pointer starts at zero so that finally releases only what was actually obtained,
        // whichever step returned early.
        IntPtr hXmlDoc = IntPtr.Zero, xmlDoc = IntPtr.Zero, xmlDocIO = IntPtr.Zero, factory = IntPtr.Zero,
               notification = IntPtr.Zero, manager = IntPtr.Zero, notifier = IntPtr.Zero;
        IntPtr hClass = IntPtr.Zero, hAppId = IntPtr.Zero, hXml = IntPtr.Zero;
        try
        {
            // XML уведомления загружаем в Windows.Data.Xml.Dom.XmlDocument
            hClass = H("Windows.Data.Xml.Dom.XmlDocument");
            if (RoActivateInstance(hClass, out xmlDoc) != 0) return Fallback(title, text);
            var iidIO = IID_XmlDocumentIO;
            // QueryInterface adds a reference, and finally releases it together with the rest.
            Marshal.QueryInterface(xmlDoc, in iidIO, out xmlDocIO);
            hXml = H(xml);
            if (((IXmlDocumentIO)Marshal.GetObjectForIUnknown(xmlDocIO)).LoadXml(hXml) != 0) return Fallback(title, text);
            var iidDoc = IID_XmlDocument;
            // The factory takes the XmlDocument interface pointer, not the IO interface that
            // loaded the text.
            Marshal.QueryInterface(xmlDoc, in iidDoc, out hXmlDoc);      // это тот XmlDocument, с которым работает фабрика

            // hClass is reused for three class names, so each old string is freed before the next
            // is made; finally frees the last one.
            WindowsDeleteString(hClass);
            hClass = H("Windows.UI.Notifications.ToastNotification");
            var iidFactory = IID_Factory;
            if (RoGetActivationFactory(hClass, ref iidFactory, out factory) != 0) return Fallback(title, text);
            if (((IToastNotificationFactory)Marshal.GetObjectForIUnknown(factory)).CreateToastNotification(hXmlDoc, out notification) != 0) return Fallback(title, text);

            WindowsDeleteString(hClass);
            hClass = H("Windows.UI.Notifications.ToastNotificationManager");
            var iidStatics = IID_Statics;
            if (RoGetActivationFactory(hClass, ref iidStatics, out manager) != 0) return Fallback(title, text);
            hAppId = H(AppId);
            if (((IToastNotificationManagerStatics)Marshal.GetObjectForIUnknown(manager)).CreateToastNotifierWithId(hAppId, out notifier) != 0) return Fallback(title, text);
            // A zero HRESULT from Show returns true; otherwise Fallback runs and its false becomes
            // the result.
            return ((IToastNotifier)Marshal.GetObjectForIUnknown(notifier)).Show(notification) == 0 || Fallback(title, text);
        }
        catch { return Fallback(title, text); }
        finally
        {
            // Releases each raw pointer once; the wrappers from GetObjectForIUnknown keep their
            // own references, which the runtime manages.
            foreach (var p in new[] { xmlDoc, hXmlDoc, xmlDocIO, factory, notification, manager, notifier })
                if (p != IntPtr.Zero) Marshal.Release(p);
            foreach (var h in new[] { hClass, hXml, hAppId })
                if (h != IntPtr.Zero) WindowsDeleteString(h);
        }
    }

    // Запасной путь: тот же текст пузырьком в трее.
    static bool Fallback(string title, string text)
    {
        // The balloon appears only when the tray icon exists, and false is returned either way.
        App.TrayIcon?.Balloon(title, text);
        return false;
    }
}
