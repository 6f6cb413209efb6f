using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace CloudDataRecovery.Shared
{
    /// <summary>
    /// Dato il prefisso del codice struttura (recovery key), determina se il programma Garverio
    /// associato è configurato per usare un database locale (localhost).
    /// </summary>
    public static class GarverioDbChecker
    {
        /// <summary>
        /// Keys compare case-insensitively, so after trimming, " h" becomes "h" and matches "H".
        /// Each program has both a numeric and a one-letter prefix.
        /// </summary>
        private static readonly Dictionary<string, string> PrefixToProgramName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "972", "Hotel Automation" },
            { "973", "Geri Automation" },
            { "974", "Hotel Automation Plus" },
            { "975", "Beach Automation" },
            { "976", "Beauty Automation" },
            { "982", "Retail Shop Automation" },
            { "H", "Hotel Automation" },
            { "G", "Geri Automation" },
            { "P", "Hotel Automation Plus" },
            { "B", "Beauty Automation" },
            { "S", "Beach Automation" },
            { "R", "Retail Shop Automation" }
        };

        /// <summary>
        /// Restituisce true se il programma associato al prefisso è configurato per usare un DB locale.
        /// </summary>
        public static bool IsDbLocalhostForPrefix(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix))
                return false;

            prefix = prefix.Trim();

            // Retail is handled before the dictionary lookup because its setting lives in the
            // registry rather than in a file. "r" matches case-insensitively, but "982" must match
            // exactly.
            if (prefix.Equals("R", StringComparison.OrdinalIgnoreCase) || prefix == "982")
                return IsRetailShopDbServerLocalhost();

            if (!PrefixToProgramName.TryGetValue(prefix, out var programName))
                return false;

            var installPath = FindInstallPathForProgram(programName);
            if (string.IsNullOrWhiteSpace(installPath))
                return false;

            // Strips surrounding quotes that a registry path may carry, so "\"C:\\App\"" becomes
            // C:\App before the directory check.
            installPath = installPath.Trim().Trim('"');
            return CheckDbAccessFileForLocalhost(installPath);
        }

        /// <summary>
        /// Restituisce il nome del programma Garverio associato al prefisso (es. "Retail Shop Automation"), o "sconosciuto".
        /// </summary>
        public static string GetSoftwareNameForPrefix(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix))
                return "sconosciuto";
            prefix = prefix.Trim();
            // Uses the same trimming and lookup as the check above. Blank or unmapped prefixes
            // fall back to "sconosciuto".
            return PrefixToProgramName.TryGetValue(prefix, out var name) ? name : "sconosciuto";
        }

        private static string FindInstallPathForProgram(string programName)
        {
            // The 64-bit view is tried first, and the first non-blank InstallPath wins.
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (var view in views)
            {
                var subKeyPath = $@"SOFTWARE\Garverio\{programName}";
                var installPath = ReadRegistryString(view, subKeyPath, "InstallPath");
                if (!string.IsNullOrWhiteSpace(installPath))
                    return installPath;
            }
            return null;
        }

        private static bool IsRetailShopDbServerLocalhost()
        {
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (var view in views)
            {
                // The whole value must equal localhost or 127.0.0.1. The file scan below only
                // looks for a substring.
                var dbServer = ReadRegistryString(view, @"SOFTWARE\Garverio\Retail Shop Automation", "DBServer");
                if (IsLocalhost(dbServer))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs three passes: a file named exactly DBAccess, then top-level DBAccess.* files, then
        /// DBAccess* files in all subfolders. Later passes revisit files already read. An exception
        /// during any pass, such as a folder that cannot be listed, stops the search and returns
        /// false.
        /// </summary>
        private static bool CheckDbAccessFileForLocalhost(string installPath)
        {
            try
            {
                if (!Directory.Exists(installPath))
                    return false;

                var dbAccessPath = Path.Combine(installPath, "DBAccess");
                if (File.Exists(dbAccessPath) && FileContainsLocalhostDbServer(dbAccessPath))
                    return true;

                var files = Directory.GetFiles(installPath, "DBAccess.*", SearchOption.TopDirectoryOnly);
                foreach (var f in files)
                {
                    if (FileContainsLocalhostDbServer(f))
                        return true;
                }

                files = Directory.GetFiles(installPath, "DBAccess*", SearchOption.AllDirectories);
                foreach (var f in files)
                {
                    if (FileContainsLocalhostDbServer(f))
                        return true;
                }
            }
            catch { }

            return false;
        }

        private static bool FileContainsLocalhostDbServer(string filePath)
        {
            try
            {
                var content = File.ReadAllText(filePath);
                // Needs the exact text with no spaces around the equals sign. It is a substring
                // match, so "DBServer=localhost:1433" also counts.
                return content.IndexOf("DBServer=127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       content.IndexOf("DBServer=localhost", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static string ReadRegistryString(RegistryView view, string subKeyPath, string valueName)
        {
            try
            {
                // Opens HKEY_LOCAL_MACHINE in the given view, read-only. A missing subkey or value
                // yields null through the null-conditional operators.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = baseKey.OpenSubKey(subKeyPath, writable: false))
                {
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch { return null; }
        }

        private static bool IsLocalhost(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            // Trims whitespace, then quotes, so "\"LOCALHOST\"" becomes LOCALHOST and matches
            // case-insensitively.
            value = value.Trim().Trim('"');
            return string.Equals(value, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase);
        }
    }
}
