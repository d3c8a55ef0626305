using System;
using System.IO;

namespace LormeMex.Desktop.Infrastructure;

/// <summary>
/// The last cashier email typed in the login form, shown the next time the form
/// opens so it does not have to be retyped. Lives in the user's local app-data
/// folder (<see cref="AppPaths.UserDataDirectory"/>), outside the installation.
///
/// Per Windows user, not per POS device: the Windows account that runs the
/// terminal belongs to the person at it, while the POS device id belongs to the
/// machine and is shared by everyone who uses it.
///
/// A failure to read or write this file is never a reason to block the application.
/// </summary>
internal sealed class LastLoginStore
{
    private static string FilePath => Path.Combine(AppPaths.UserDataDirectory, "last-login.txt");

    /// <summary>The remembered email, or <see cref="string.Empty"/> when there is none.</summary>
    public string Load()
    {
        try
        {
            // Trimmed on read, so stray whitespace or a trailing newline in the file never reaches
            // the form.
            return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are logged and treated as no email; any other exception
            // still propagates.
            AppLog.Error("Could not read the last login email: " + FilePath, exception);
            return string.Empty;
        }
    }

    public void Save(string email)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.UserDataDirectory);
            // Overwrites the previous email as given, without validation.
            File.WriteAllText(FilePath, email);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Could not save the last login email: " + FilePath, exception);
        }
    }

}
