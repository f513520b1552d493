/*
 * Registers the project file extension for the current user under Software\Classes. The extension
 * points to a file type whose icon and open command use the running executable. Any exception is
 * swallowed, and keys written before it remain.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PeltaTix.Helpers
{
    public static class FileAssociationHelper
    {
        public static void EnsureProjectFileAssociation()
        {
            try
            {
                // MainModule may be null, which gives an empty path that the next check rejects.
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    return;
                }

                using RegistryKey? classesKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
                if (classesKey == null)
                {
                    return;
                }

                using RegistryKey? extKey = classesKey.CreateSubKey(PeltaTix.Core.RecorderSettings.ProjectFileExtension);
                // The extension key's default value names the file-type key written below.
                extKey?.SetValue(null, PeltaTix.Core.RecorderSettings.ProjectFileType);

                using RegistryKey? typeKey = classesKey.CreateSubKey(PeltaTix.Core.RecorderSettings.ProjectFileType);
                typeKey?.SetValue(null, "PX Recorder Project");

                using RegistryKey? defaultIconKey = typeKey?.CreateSubKey("DefaultIcon");
                defaultIconKey?.SetValue(null, $"\"{exePath}\",0");

                using RegistryKey? commandKey = typeKey?.CreateSubKey(@"shell\open\command");
                // Quoting both the executable and %1 keeps paths with spaces intact. The opened
                // file arrives as the argument App.OnStartup looks for.
                commandKey?.SetValue(null, $"\"{exePath}\" \"%1\"");
            }
            catch
            {
            }
        }
    }
}
