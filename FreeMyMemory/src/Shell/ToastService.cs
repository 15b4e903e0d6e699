/*
 * Shows the program's Windows toasts under its AppUserModelID and hands their clicks back. The
 * per-user registration (ToastRegistration) is repaired before a toast when it is missing, with
 * the icon file written first, and removed when alerts are turned off. A click on a shown toast
 * arrives through its Activated event; a click that started this copy (toast flag) arrives through
 * the COM activator ListenForLaunchClick registers for ToastRegistration.Clsid, never in an
 * elevated copy. [Windows] WinRT toast notifier, COM class object.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Media.Imaging;
using FreeMyMemory.Core.Notifications;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.Core.SystemInfo;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace FreeMyMemory.Shell;

/// <summary>Windows toasts for alerts and updates, and their clicks.</summary>
public sealed class ToastService
{
    const uint ClsctxLocalServer = 4;
    const uint RegclsMultipleUse = 1;
    static readonly Uri IconUri = new("pack://application:,,,/src/Resources/FreeMyMemory.ico");

    readonly string _exePath;
    readonly ToastRegistration _registration = new();
    readonly object _gate = new();
    /// <summary>A click that came before anyone listened for clicks.</summary>
    readonly TaskCompletionSource<ToastAction?> _firstClick = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Action<ToastAction?>? _onClick;

    /// <summary>Toasts for the program at <paramref name="exePath"/>, which toast clicks start.</summary>
    public ToastService(string exePath) => _exePath = exePath;

    /// <summary>In a copy started by a toast click, registers the activator that receives that click.</summary>
    public void ListenForLaunchClick()
    {
        if (!ToastPolicy.MayLoadActivator(Elevation.IsAdmin))
            return;
        var clsid = Guid.Parse(ToastRegistration.Clsid);
        var hr = NativeMethods.CoRegisterClassObject(ref clsid, new ToastActivator(this), ClsctxLocalServer, RegclsMultipleUse, out _);
        if (hr < 0)
            AppLog.Warn($"CoRegisterClassObject returned 0x{hr:X8}");
    }

    /// <summary>The click that started this copy, or null if none came within <paramref name="wait"/>.</summary>
    public async Task<ToastAction?> WaitForClickAsync(TimeSpan wait)
    {
        try
        {
            return await _firstClick.Task.WaitAsync(wait);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    /// <summary>Sets what a click does, on any thread; a click that came earlier is handed over at once.</summary>
    public void OnClick(Action<ToastAction?> handler)
    {
        lock (_gate)
            _onClick = handler;
        if (_firstClick.Task.IsCompletedSuccessfully)
            handler(_firstClick.Task.Result);
    }

    /// <summary>Removes a registration this copy left when alerts are off.</summary>
    public void ApplySettings(AppSettings settings)
    {
        if (ToastPolicy.ForSettings(settings, _registration.IsRegistered()) != RegistrationStep.Remove)
            return;
        var (_, cleanup) = _registration.RemoveIfThisCopy(_exePath);
        foreach (var (path, message) in cleanup.Failed)
            AppLog.Warn($"Removing the toast registration: {path}: {message}");
    }

    /// <summary>Shows <paramref name="toast"/> if alerts allow it, repairing the registration first.</summary>
    public void Show(ToastMessage? toast, AppSettings settings)
    {
        if (toast is null)
            return;
        var step = ToastPolicy.BeforeShow(settings, _registration.IsRegistered());
        if (step is null)
            return;
        try
        {
            if (step == RegistrationStep.Repair)
            {
                WriteIcon();
                _registration.Register(_exePath);
            }
            var xml = new XmlDocument();
            xml.LoadXml(
                $"<toast launch=\"{ToastActions.Argument(toast.Action)}\"><visual><binding template=\"ToastGeneric\">" +
                $"<text>{SecurityElement.Escape(toast.Title)}</text><text>{SecurityElement.Escape(toast.Body)}</text>" +
                $"<text placement=\"attribution\">{SecurityElement.Escape(toast.Attribution)}</text>" +
                "</binding></visual></toast>");
            var notification = new ToastNotification(xml);
            notification.Activated += (_, args) => Clicked(ToastActions.Parse((args as ToastActivatedEventArgs)?.Arguments));
            ToastNotificationManager.CreateToastNotifier(ToastRegistration.Aumid).Show(notification);
        }
        catch (Exception ex)
        {
            AppLog.Error("Showing a toast failed", ex);
        }
    }

    void Clicked(ToastAction? action)
    {
        Action<ToastAction?>? handler;
        lock (_gate)
        {
            handler = _onClick;
            if (handler is null)
            {
                _firstClick.TrySetResult(action);
                return;
            }
        }
        handler(action);
    }

    /// <summary>The icon the registration points at: the program's placeholder icon as a PNG.</summary>
    void WriteIcon()
    {
        Directory.CreateDirectory(_registration.AppFolder);
        using var source = Application.GetResourceStream(IconUri).Stream;
        var largest = new IconBitmapDecoder(source, BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
            .Frames.MaxBy(f => f.PixelWidth)!;
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(largest));
        using var file = File.Create(_registration.IconFile);
        png.Save(file);
    }

    [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IClassFactory
    {
        [PreserveSig]
        int CreateInstance(IntPtr outer, ref Guid iid, out IntPtr instance);

        [PreserveSig]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool lockServer);
    }

    [ComImport, Guid("53E31837-6600-4A81-9395-75CFFE746F94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface INotificationActivationCallback
    {
        void Activate([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
                      [MarshalAs(UnmanagedType.LPWStr)] string invokedArgs,
                      IntPtr data, uint count);
    }

    /// <summary>The COM class Windows calls with a toast's launch argument; it is its own class factory.</summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    sealed class ToastActivator(ToastService owner) : IClassFactory, INotificationActivationCallback
    {
        const int ClassENoAggregation = unchecked((int)0x80040110);

        public int CreateInstance(IntPtr outer, ref Guid iid, out IntPtr instance)
        {
            instance = IntPtr.Zero;
            if (outer != IntPtr.Zero)
                return ClassENoAggregation;
            var unknown = Marshal.GetIUnknownForObject(this);
            try
            {
                return Marshal.QueryInterface(unknown, in iid, out instance);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        public int LockServer(bool lockServer) => 0;

        public void Activate(string appUserModelId, string invokedArgs, IntPtr data, uint count) =>
            owner.Clicked(ToastActions.Parse(invokedArgs));
    }
}
