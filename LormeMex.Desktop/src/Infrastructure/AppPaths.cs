using System;
using System.IO;

namespace LormeMex.Desktop.Infrastructure;

/// <summary>
/// Local folders for the POS installation.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// The same folder name is used under both the per-user and the machine-wide roots.
    /// </summary>
    private const string AppFolderName = "LormeMex";

    /// <summary>
    /// Per Windows user: last login email.
    /// </summary>
    public static string UserDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppFolderName);

    /// <summary>
    /// Machine-level: device identity.
    /// </summary>
    public static string MachineDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        AppFolderName);

    /// <summary>
    /// Logs are per Windows user, under LocalApplicationData. These paths are recomputed on every
    /// access.
    /// </summary>
    public static string LogsDirectory => Path.Combine(UserDataDirectory, "logs");

    /// <summary>Cache of downloaded images.</summary>
    public static string ImageCacheDirectory => Path.Combine(UserDataDirectory, "images");

    /// <summary>
    /// The POS device identity — machine scope: every Windows user of this
    /// machine shares the same POS record.
    /// </summary>
    public static string DeviceIdFile => Path.Combine(MachineDataDirectory, "device-id.txt");
}
