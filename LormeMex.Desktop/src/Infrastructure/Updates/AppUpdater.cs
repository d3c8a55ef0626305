using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using LormeMex.Core.Updates;

namespace LormeMex.Desktop.Infrastructure.Updates;

/// <summary>
/// The update check of the running version against the manifest, the setup's download and its start.
/// </summary>
internal sealed class AppUpdater : IDisposable
{
    private readonly UpdateService? service;

    public AppUpdater(Uri? manifestUri)
    {
        service = manifestUri == null ? null : new UpdateService(manifestUri);
    }

    /// <summary>True when a manifest is configured.</summary>
    public bool IsEnabled => service != null;

    public static Version RunningVersion => Assembly.GetExecutingAssembly().GetName().Version;

    public static string DisplayVersion => RunningVersion.ToString();

    /// <summary>A failed check is logged and counts as up to date, so it never stops the start.</summary>
    public async Task<UpdateDecision> CheckAsync()
    {
        if (service == null)
        {
            return UpdateDecision.UpToDate;
        }

        try
        {
            return await service.CheckAsync(RunningVersion).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            AppLog.Error("Update check failed", exception);
            return UpdateDecision.UpToDate;
        }
    }

    /// <summary>Downloads the setup into the user's updates folder and returns its path.</summary>
    public async Task<string> DownloadAsync(UpdateDecision decision)
    {
        var folder = Path.Combine(AppPaths.UserDataDirectory, "updates");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, "LormeMex-Setup-" + decision.Version + ".exe");
        await service!.DownloadAsync(decision, target).ConfigureAwait(true);
        return target;
    }

    public static void StartSetup(string path)
    {
        AppLog.Info("Starting setup " + path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
    }

    public void Dispose() => service?.Dispose();
}
