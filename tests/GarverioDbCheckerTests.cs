/*
 * Tests how GarverioDbChecker names a program from a prefix and decides whether its database is
 * local, using registry values and DBAccess files. SetRegistryValue creates HKLM
 * SOFTWARE\Garverio\<program> keys and records each one. WriteDbAccessFile puts files under a
 * per-test temp folder. Dispose then deletes the recorded keys, then the Garverio key only if
 * nothing is left under it, then the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CloudDataRecovery.Shared.Tests
{
    /// <summary>
    /// Writes real HKLM keys (under Mono, files in its registry folder) and temp folders, and
    /// removes both after each test. All registry tests stay in this class so they never run in parallel.
    /// </summary>
    public class GarverioDbCheckerTests : IDisposable
    {
        private const string GarverioKey = @"SOFTWARE\Garverio";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder; the "N"
        /// format leaves the Guid without hyphens.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "GarverioDbCheckerTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One key can be recorded twice, as in the Retail Shop test; the second delete passes
        /// because throwOnMissingSubKey is false.
        /// </summary>
        private readonly List<string> _keys = new List<string>();

        public void Dispose()
        {
            foreach (var key in _keys)
                Registry.LocalMachine.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
            bool garverioEmpty;
            // If the key is absent, garverio is null, the comparison is null == 0, and so
            // garverioEmpty is false and nothing is deleted.
            using (var garverio = Registry.LocalMachine.OpenSubKey(GarverioKey))
                garverioEmpty = garverio?.SubKeyCount == 0 && garverio.ValueCount == 0;
            // Only an empty Garverio key is removed, so other values or subkeys already under it
            // are kept.
            if (garverioEmpty)
                Registry.LocalMachine.DeleteSubKey(GarverioKey);
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, recursive: true);
        }

        private void SetRegistryValue(string programName, string valueName, string value)
        {
            var key = $@"{GarverioKey}\{programName}";
            _keys.Add(key);
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(valueName, value);
        }

        private void WriteDbAccessFile(string relativePath, string content)
        {
            var path = Path.Combine(_dir, relativePath);
            // Creates parent folders such as config/ for files in subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        [Fact]
        public void NamesProgramByPrefix()
        {
            // Padding is trimmed, and letters and numeric codes both map to names.
            Assert.Equal("Hotel Automation", GarverioDbChecker.GetSoftwareNameForPrefix(" h "));
            Assert.Equal("Beach Automation", GarverioDbChecker.GetSoftwareNameForPrefix("975"));
            Assert.Equal("Retail Shop Automation", GarverioDbChecker.GetSoftwareNameForPrefix("r"));
        }

        [Theory]
        [InlineData("  ")]
        [InlineData("999")]
        public void BlankOrUnknownPrefixIsUnnamedAndNotLocal(string prefix)
        {
            // An unrecognised or blank prefix gets the name "sconosciuto".
            Assert.Equal("sconosciuto", GarverioDbChecker.GetSoftwareNameForPrefix(prefix));
            Assert.False(GarverioDbChecker.IsDbLocalhostForPrefix(prefix));
        }

        [Fact]
        public void DbAccessFileNamingLocalServerIsLocal()
        {
            WriteDbAccessFile("DBAccess", "DBUser=sa\nDBServer=127.0.0.1\n");
            SetRegistryValue("Hotel Automation", "InstallPath", _dir);

            // The numeric prefix 972 is expected to resolve to Hotel Automation's InstallPath.
            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix("972"));

            // Overwrites the same file, so the name localhost must also count as local.
            WriteDbAccessFile("DBAccess", "DBUser=sa\nDBServer=localhost\n");
            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix("972"));
        }

        [Theory]
        [InlineData("\"{0}\"", "DBAccess.ini")]
        [InlineData("{0}", @"config/DBAccess_old.txt")]
        public void QuotedInstallPathOrDbAccessFileInSubfolderIsLocal(string installPathFormat, string relativePath)
        {
            WriteDbAccessFile(relativePath, "DBServer=127.0.0.1");
            // In the first case the path is wrapped in double quotes, and it must still resolve.
            SetRegistryValue("Beauty Automation", "InstallPath", string.Format(installPathFormat, _dir));

            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix("B"));
        }

        [Theory]
        [InlineData("", "DBServer=dbhost")]
        [InlineData("missing", "DBServer=127.0.0.1")]
        public void OtherServerOrMissingInstallFolderIsNotLocal(string installSubfolder, string content)
        {
            WriteDbAccessFile("DBAccess", content);
            // An empty subfolder leaves _dir unchanged, while "missing" points to a folder that
            // does not exist.
            SetRegistryValue("Geri Automation", "InstallPath", Path.Combine(_dir, installSubfolder));

            Assert.False(GarverioDbChecker.IsDbLocalhostForPrefix("G"));
        }

        [Fact]
        public void RetailShopDbServerLocalhostIsLocal()
        {
            SetRegistryValue("Retail Shop Automation", "DBServer", "localhost");

            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix(" R "));
            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix("982"));
        }

        [Fact]
        public void RetailShopWithOtherDbServerIsNotLocalWhateverItsDbAccessFileSays()
        {
            WriteDbAccessFile("DBAccess", "DBServer=127.0.0.1");
            SetRegistryValue("Retail Shop Automation", "InstallPath", _dir);
            SetRegistryValue("Retail Shop Automation", "DBServer", "dbhost");

            // The registry DBServer value outweighs a local server named in the DBAccess file.
            Assert.False(GarverioDbChecker.IsDbLocalhostForPrefix("r"));
        }
    }
}
