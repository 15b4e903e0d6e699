/*
 * Tells what would stop this PC from going into Safe Mode with this copy of the program: a copy
 * in a cloud-synced folder (the sync client doesn't run in Safe Mode), a copy on a network share
 * (no network in minimal Safe Mode), or Windows updates waiting for a restart.
 */
using Microsoft.Win32;

namespace FreeMyMemory.Core.SystemInfo;

/// <summary>The checks before a Safe Mode restart.</summary>
public static class SafeModeReadiness
{
    // FILE_ATTRIBUTE_RECALL_ON_OPEN, _PINNED, _UNPINNED and _RECALL_ON_DATA_ACCESS: set only by cloud sync providers.
    private const FileAttributes CloudAttributes = (FileAttributes)0x40000 | (FileAttributes)0x80000
                                                 | (FileAttributes)0x100000 | (FileAttributes)0x400000;

    private static readonly string[] RebootPendingKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
    ];

    /// <summary>What blocks a Safe Mode restart of <paramref name="kind"/> on this PC, or None.</summary>
    public static SafeModeBlocker CheckThisPc(SafeModeKind kind)
    {
        string exe = Environment.ProcessPath ?? AppContext.BaseDirectory;
        if (InCloudFolder(exe)) return SafeModeBlocker.InCloudFolder;
        if (kind == SafeModeKind.Minimal && OnNetworkShare(exe)) return SafeModeBlocker.OnNetworkShare;
        return UpdatesWaiting() ? SafeModeBlocker.UpdatesWaiting : SafeModeBlocker.None;
    }

    private static bool InCloudFolder(string exe)
    {
        // Synced files and folders carry a reparse point that is no link, or the pin and recall marks.
        FileSystemInfo? item = new FileInfo(exe);
        while (item is not null)
        {
            if ((item.Attributes & CloudAttributes) != 0
                || (item.Attributes.HasFlag(FileAttributes.ReparsePoint) && item.LinkTarget is null)) return true;
            item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent;
        }
        return false;
    }

    private static bool OnNetworkShare(string exe) =>
        exe.StartsWith(@"\\", StringComparison.Ordinal)
        || new DriveInfo(Path.GetPathRoot(Path.GetFullPath(exe))!).DriveType == DriveType.Network;

    private static bool UpdatesWaiting()
    {
        foreach (string path in RebootPendingKeys)
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            if (key is not null) return true;
        }
        return false;
    }
}
