/*
 * Checks that YmsgConfig.Load reads plugin-YMSG.json from the current working folder and uses
 * defaults when there is none. It also checks that keys a file leaves out keep their defaults.
 */
using System.IO;
using Xunit;

// Load reads the current folder and the client tests call Load: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YMSGPlugin.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadTakesTheFileInTheCurrentFolderAndDefaultsTheRest()
        {
            string previous = Directory.GetCurrentDirectory();
            // A new, empty temp folder ensures the first Load finds no file.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.SetCurrentDirectory(folder);
            try
            {
                YmsgConfig none = YmsgConfig.Load();
                Assert.Equal("ymsgs.dev", none.Server.Host);
                Assert.Equal(5050, none.Server.Port);
                Assert.Equal(0x004c, none.Ymsg.PortCheckService);
                Assert.Equal(0x0057, none.Ymsg.HeloService);
                Assert.Equal(0x0054, none.Ymsg.Login2Service);
                Assert.Equal(0x004b, none.Ymsg.MessageSendService);
                Assert.Equal(0x00c6, none.Ymsg.StatusAwayService);
                Assert.Equal(0x0012, none.Ymsg.KeepAliveService);
                Assert.Equal(0x5a55aa55u, none.Ymsg.Login2ClientStatus);

                // JSON reads \/ as a slash, so HttpBaseUrl comes back with plain slashes. The ymsg
                // section sets only keepAliveService, so Login2Service, Version and AuthSource
                // must keep their defaults.
                File.WriteAllText("plugin-YMSG.json", "{ \"server\": { \"host\": \"localhost\", \"port\": 5151, \"httpBaseUrl\": \"http:\\/\\/localhost:8181\", \"useCalAuth\": true }, \"ymsg\": { \"keepAliveService\": 99 } }");
                YmsgConfig file = YmsgConfig.Load();
                Assert.Equal("localhost", file.Server.Host);
                Assert.Equal(5151, file.Server.Port);
                Assert.Equal("http://localhost:8181", file.Server.HttpBaseUrl);
                Assert.True(file.Server.UseCalAuth);
                Assert.Equal(99, file.Ymsg.KeepAliveService);
                Assert.Equal(0x0054, file.Ymsg.Login2Service);
                Assert.Equal(17, file.Ymsg.Version);
                Assert.Equal("ymsgrb", file.Server.AuthSource);
            }
            finally
            {
                // Switching back first means later tests do not run in a deleted folder.
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }
    }
}
