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
                SyncLogger.Close();
                SyncLogger.Error("LoggerTests", "first message");
                SyncLogger.Info("LoggerTests", "second message");
                SyncLogger.Close();

                var text = File.ReadAllText(Directory.GetFiles(folder, "mstar(*).txt").Single());
                Assert.Contains("LoggerTests]\tfirst message", text);
                Assert.Contains("LoggerTests]\tsecond message", text);
                Assert.Contains("=== Logging stopped at:", text);
            }
            finally
            {
                SyncLogger.Enabled = false;
                Registry.LocalMachine.DeleteSubKeyTree(SyncLogger.RegistryPath);
                Directory.Delete(folder, true);
            }
        }
    }
}
