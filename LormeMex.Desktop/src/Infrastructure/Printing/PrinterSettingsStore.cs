using System.IO;
using LormeMex.Core.Printing;
using Newtonsoft.Json;

namespace LormeMex.Desktop.Infrastructure.Printing;

/// <summary>The receipt printer's settings, as JSON in the machine's folder: the printer belongs to the machine.</summary>
internal sealed class PrinterSettingsStore
{
    private static string FilePath => Path.Combine(AppPaths.MachineDataDirectory, "printer.json");

    /// <summary>The saved settings, or the defaults when nothing is saved.</summary>
    public PrinterSettings Load() => File.Exists(FilePath)
        ? JsonConvert.DeserializeObject<PrinterSettings>(File.ReadAllText(FilePath)) ?? new PrinterSettings()
        : new PrinterSettings();

    public void Save(PrinterSettings settings)
    {
        Directory.CreateDirectory(AppPaths.MachineDataDirectory);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
    }
}
