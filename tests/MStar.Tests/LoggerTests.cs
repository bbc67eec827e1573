/*
 * Checks SyncLogger's file output. The test writes Location, Name and Enabled under
 * SyncLogger.RegistryPath in LocalMachine, logs two messages, then reads the file named from those
 * values. Close is called before logging, so the next message starts from no open file, and again
 * after logging, so the file ends with the stop line. Writing to LocalMachine needs rights to
 * create that key.
 */
using System.IO;
using System.Linq;
using Lanvarel.MSTAR.Logger;
using Microsoft.Win32;
using Xunit;

namespace MStar.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void MessagesLandInTheConfiguredFile()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            using (var key = Registry.LocalMachine.CreateSubKey(SyncLogger.RegistryPath))
            {
                key.SetValue("Location", folder);
                key.SetValue("Name", "mstar");
                key.SetValue("Enabled", 1, RegistryValueKind.DWord);
            }
            try
            {
                // Closing first means the Error call below starts from no open file.
                SyncLogger.Close();
                SyncLogger.Error("LoggerTests", "first message");
                SyncLogger.Info("LoggerTests", "second message");
                SyncLogger.Close();

                // Other threads that log may open a new file after Close.
                var text = Directory.GetFiles(folder, "mstar(*).txt").Select(File.ReadAllText).Single(t => t.Contains("first message"));
                // Each message follows its source name and a closing bracket, separated by a tab.
                Assert.Contains("LoggerTests]\tfirst message", text);
                Assert.Contains("LoggerTests]\tsecond message", text);
                // Close writes the stop line, so it must come before the file is read.
                Assert.Contains("=== Logging stopped at:", text);
            }
            finally
            {
                // Logging is turned off both in the registry and on SyncLogger before the key and
                // folder are removed.
                using (var key = Registry.LocalMachine.CreateSubKey(SyncLogger.RegistryPath))
                    key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                SyncLogger.Enabled = false;
                SyncLogger.Close();
                Registry.LocalMachine.DeleteSubKeyTree(SyncLogger.RegistryPath);
                Directory.Delete(folder, true);
            }
        }
    }
}
