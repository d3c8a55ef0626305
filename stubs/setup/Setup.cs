// Stand-in for the real installer: it installs nothing and only records that it ran, and for
// which version, in setup-runs.log of the POS's per-user folder.
using System;
using System.IO;

internal static class Setup
{
    private static void Main(string[] args)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeMex");
        Directory.CreateDirectory(folder);
        var version = typeof(Setup).Assembly.GetName().Version;
        File.AppendAllText(Path.Combine(folder, "setup-runs.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Setup " + version + " ran " + string.Join(" ", args) + Environment.NewLine);
    }
}
