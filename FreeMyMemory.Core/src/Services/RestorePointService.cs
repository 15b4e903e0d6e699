/*
 * Makes a system restore point before a service is kept off. Windows makes no new point while the
 * newest is inside its creation-frequency window (24 h unless SystemRestorePointCreationFrequency
 * says otherwise), so a point that recent, read through WMI's SystemRestore class, counts as
 * reused. Otherwise srclient's SRSetRestorePointW opens and closes a system change; its
 * ERROR_SERVICE_DISABLED means System Restore is off.
 */
using System.Management;
using System.Runtime.InteropServices;
using FreeMyMemory.Core.Demo;
using Microsoft.Win32;

namespace FreeMyMemory.Core.Services;

/// <summary>Windows System Restore behind the keep-off action.</summary>
public sealed class RestorePointService : IRestorePointService
{
    private const int BeginSystemChange = 100, EndSystemChange = 101, ModifySettings = 12;
    private const int ErrorServiceDisabled = 1058, MaxDescription = 256;
    private const string SystemRestoreKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const int DefaultFrequencyMinutes = 24 * 60;

    /// <summary>Makes a restore point named <paramref name="description"/>, or reports why none was made.</summary>
    public Task<RestorePointResult> CreateAsync(string description)
    {
        DemoGuard.ThrowIfOn("create a restore point");
        return Task.Run(() =>
        {
            try
            {
                if (NewestPointUtc() is { } newest && DateTime.UtcNow - newest < CreationFrequency())
                    return RestorePointResult.ReusedRecent;
                var begin = new RestorePointInfo
                {
                    EventType = BeginSystemChange,
                    RestorePointType = ModifySettings,
                    Description = description.Length < MaxDescription ? description : description[..(MaxDescription - 1)],
                };
                if (!SRSetRestorePointW(ref begin, out var status))
                    return status.Status == ErrorServiceDisabled ? RestorePointResult.SystemRestoreOff : RestorePointResult.Failed;
                var end = new RestorePointInfo { EventType = EndSystemChange, SequenceNumber = status.SequenceNumber, Description = "" };
                SRSetRestorePointW(ref end, out _);
                return RestorePointResult.Created;
            }
            catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
            {
                return RestorePointResult.Failed;
            }
        });
    }

    private static DateTime? NewestPointUtc()
    {
        using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT CreationTime FROM SystemRestore");
        using var points = searcher.Get();
        DateTime? newest = null;
        foreach (var point in points)
            using (point)
            {
                var at = ManagementDateTimeConverter.ToDateTime((string)point["CreationTime"]).ToUniversalTime();
                if (newest is null || at > newest) newest = at;
            }
        return newest;
    }

    private static TimeSpan CreationFrequency()
    {
        using var key = Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
        return TimeSpan.FromMinutes(key?.GetValue("SystemRestorePointCreationFrequency") as int? ?? DefaultFrequencyMinutes);
    }

    /// <summary>RESTOREPOINTINFOW (srrestoreptapi.h packs to 1 byte).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct RestorePointInfo
    {
        public int EventType;
        public int RestorePointType;
        public long SequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxDescription)]
        public string Description;
    }

    /// <summary>STATEMGRSTATUS.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct StateManagerStatus
    {
        public int Status;
        public long SequenceNumber;
    }

    [DllImport("srclient.dll", ExactSpelling = true)]
    private static extern bool SRSetRestorePointW(ref RestorePointInfo info, out StateManagerStatus status);
}
