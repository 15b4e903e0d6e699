/*
 * The live Windows services, through the service control manager: System.ServiceProcess lists,
 * stops and reads start types; advapi32 adds what it lacks, the host pid (QueryServiceStatusEx),
 * the description (QueryServiceConfig2), and writing the start type with its delayed flag
 * (ChangeServiceConfig, ChangeServiceConfig2). The image path and the delayed flag are read from
 * the service's registry key. Failures are rethrown as the exceptions ActionService maps.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Model;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FreeMyMemory.Core.Services;

/// <summary>Reads and changes the services of this PC.</summary>
public sealed class ServiceRepository : IServiceRepository
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001, ServiceChangeConfig = 0x0002, ServiceQueryStatus = 0x0004;
    private const uint ServiceNoChange = 0xFFFFFFFF, ServiceAutoStart = 2, ServiceDemandStart = 3, ServiceDisabled = 4;
    private const uint ServiceConfigDescription = 1, ServiceConfigDelayedAutoStartInfo = 3, ScStatusProcessInfo = 0;

    /// <summary>Every service with its state, start type, host pid, description and image path, read now.</summary>
    public IReadOnlyList<ServiceInfo> List()
    {
        using var scm = OpenManager();
        var list = new List<ServiceInfo>();
        foreach (var sc in ServiceController.GetServices())
            using (sc)
            {
                // One removed since the enumeration is left out.
                try { list.Add(Info(sc, scm)); }
                catch (InvalidOperationException) { }
            }
        return list;
    }

    /// <summary>Stops the service alone (ActionService stops its dependents first) and waits for it.</summary>
    public void Stop(string name, TimeSpan timeout)
    {
        DemoGuard.ThrowIfOn("stop a service");
        using var sc = new ServiceController(name);
        Unwrap(() =>
        {
            if (sc.Status == ServiceControllerStatus.Stopped) return;
            if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop(stopDependentServices: false);
            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        });
    }

    /// <summary>The service's start type, telling delayed automatic start apart.</summary>
    public ServiceStartType GetStartType(string name)
    {
        using var sc = new ServiceController(name);
        using var key = Registry.LocalMachine.OpenSubKey(ServicesKey + name);
        var type = ServiceStartMode.Manual;
        Unwrap(() => type = sc.StartType);
        return StartTypeOf(type, key);
    }

    /// <summary>Writes the start type, as services.msc does, with the delayed flag for automatic ones.</summary>
    public void SetStartType(string name, ServiceStartType type)
    {
        DemoGuard.ThrowIfOn("change a service's start type");
        uint start = type switch
        {
            ServiceStartType.Automatic or ServiceStartType.AutomaticDelayed => ServiceAutoStart,
            ServiceStartType.Manual => ServiceDemandStart,
            ServiceStartType.Disabled => ServiceDisabled,
            _ => throw new ArgumentOutOfRangeException(nameof(type)),
        };
        using var scm = OpenManager();
        using var h = OpenServiceW(scm, name, ServiceChangeConfig | ServiceQueryConfig);
        if (h.IsInvalid) throw new Win32Exception();
        if (!ChangeServiceConfigW(h, ServiceNoChange, start, ServiceNoChange, null, null, 0, null, null, null, null))
            throw new Win32Exception();
        if (start != ServiceAutoStart) return;
        var delayed = type == ServiceStartType.AutomaticDelayed ? 1 : 0;
        if (!ChangeServiceConfig2W(h, ServiceConfigDelayedAutoStartInfo, ref delayed)) throw new Win32Exception();
    }

    /// <summary>The running services that depend on this one, directly or not, in the order Windows gives for stopping them.</summary>
    public IReadOnlyList<ServiceInfo> RunningDependents(string name)
    {
        using var scm = OpenManager();
        using var sc = new ServiceController(name);
        var dependents = Array.Empty<ServiceController>();
        Unwrap(() => dependents = sc.DependentServices);
        var list = new List<ServiceInfo>();
        foreach (var d in dependents)
            using (d)
            {
                var info = Info(d, scm);
                if (info.IsRunning) list.Add(info);
            }
        return list;
    }

    private static ServiceInfo Info(ServiceController sc, ScHandle scm)
    {
        var name = sc.ServiceName;
        using var key = Registry.LocalMachine.OpenSubKey(ServicesKey + name);
        using var h = OpenServiceW(scm, name, ServiceQueryStatus | ServiceQueryConfig);
        var running = sc.Status != ServiceControllerStatus.Stopped;
        return new ServiceInfo(name, sc.DisplayName, Description(h), StartTypeOf(sc.StartType, key), running,
            running ? Pid(h) : null, key?.GetValue("ImagePath") as string);
    }

    private static ServiceStartType StartTypeOf(ServiceStartMode mode, RegistryKey? key) => mode switch
    {
        ServiceStartMode.Disabled => ServiceStartType.Disabled,
        ServiceStartMode.Manual => ServiceStartType.Manual,
        _ => key?.GetValue("DelayedAutostart") is 1 ? ServiceStartType.AutomaticDelayed : ServiceStartType.Automatic,
    };

    private static int? Pid(ScHandle h)
    {
        if (h.IsInvalid) return null;
        var status = new ServiceStatusProcess();
        return QueryServiceStatusEx(h, ScStatusProcessInfo, ref status, Marshal.SizeOf<ServiceStatusProcess>(), out _)
            && status.ProcessId != 0 ? status.ProcessId : null;
    }

    private static string? Description(ScHandle h)
    {
        if (h.IsInvalid) return null;
        QueryServiceConfig2W(h, ServiceConfigDescription, 0, 0, out var needed);
        if (needed <= 0) return null;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // SERVICE_DESCRIPTIONW holds one pointer to the text, inside the same buffer.
            if (!QueryServiceConfig2W(h, ServiceConfigDescription, buffer, needed, out _)) return null;
            var text = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer));
            return string.IsNullOrEmpty(text) ? null : text;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static ScHandle OpenManager()
    {
        var scm = OpenSCManagerW(null, null, ScManagerConnect);
        return scm.IsInvalid ? throw new Win32Exception() : scm;
    }

    /// <summary>
    /// ServiceController wraps access denied in InvalidOperationException and times out with its
    /// own TimeoutException; both are rethrown as what ActionService.Map knows.
    /// </summary>
    private static void Unwrap(Action body)
    {
        try { body(); }
        catch (System.ServiceProcess.TimeoutException x) { throw new System.TimeoutException(x.Message, x); }
        catch (InvalidOperationException x) when (x.InnerException is Win32Exception w) { throw w; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
        public int ProcessId, ServiceFlags;
    }

    private sealed class ScHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public ScHandle() : base(true) { }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern ScHandle OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern ScHandle OpenServiceW(ScHandle scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool CloseServiceHandle(nint h);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool QueryServiceStatusEx(ScHandle h, uint level, ref ServiceStatusProcess status, int size, out int needed);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool QueryServiceConfig2W(ScHandle h, uint level, nint buffer, int size, out int needed);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool ChangeServiceConfigW(ScHandle h, uint serviceType, uint startType, uint errorControl, string? binaryPath,
        string? loadOrderGroup, nint tagId, string? dependencies, string? startName, string? password, string? displayName);

    /// <summary>With SERVICE_CONFIG_DELAYED_AUTO_START_INFO: a struct of one BOOL.</summary>
    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool ChangeServiceConfig2W(ScHandle h, uint level, ref int delayedAutoStart);
}
