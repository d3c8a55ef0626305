/*
 * Stores the device id as the whole text of one file in the machine-wide data folder, so every
 * Windows user on this computer shares it.
 */
using System.IO;
using LormeMex.Core.Device;

namespace LormeMex.Desktop.Infrastructure;

/// <summary>Device id persisted as a single-line UTF-8 file.</summary>
internal sealed class FileDeviceIdStore : IDeviceIdStore
{
    public string? Load() => File.Exists(AppPaths.DeviceIdFile)
        ? File.ReadAllText(AppPaths.DeviceIdFile)
        : null;

    public void Save(string deviceId)
    {
        // WriteAllText does not create folders, so the machine folder is made first.
        Directory.CreateDirectory(AppPaths.MachineDataDirectory);
        File.WriteAllText(AppPaths.DeviceIdFile, deviceId);
        AppLog.Info("Created device id file " + AppPaths.DeviceIdFile);
    }
}
