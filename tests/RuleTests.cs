using System.IO;
using Xunit;

namespace DeskHubSetup.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void RustDeskIdIsGroupedByThreeDigits()
        {
            Assert.Equal("123 456 789", SystemHelper.FormatRustDeskId(" 123456789 "));
            Assert.Equal("12345", SystemHelper.FormatRustDeskId("12345"));
        }

        [Theory]
        [InlineData("[options]\r\ndirect-server = 'N'\r\n", 21118, "[options]\r\ndirect-server = 'Y'\r\n")]
        [InlineData("[options]\nx = 'y'\n[ui]\ndirect-server = 'N'\n", 21118,
            "[options]\r\ndirect-server = 'Y'\r\nx = 'y'\r\n[ui]\r\ndirect-server = 'N'\r\n")]
        [InlineData("rendezvous_server = 'a'", 21118, "rendezvous_server = 'a'\r\n\r\n[options]\r\ndirect-server = 'Y'\r\n")]
        [InlineData("", 21119, "[options]\r\ndirect-access-port = '21119'\r\ndirect-server = 'Y'\r\n")]
        public void DirectIpIsTurnedOnInsideTheOptionsSection(string before, int port, string after)
        {
            using (Host host = new Host(rustDesk: false, withServer: false))
            {
                string config = host.RustDeskFile("RustDesk2.toml");
                File.WriteAllText(config, before);
                string message;

                Assert.True(SystemHelper.EnableRustDeskDirectIp(port, out message));
                Assert.Equal(after, File.ReadAllText(config));
            }
        }

        [Fact]
        public void RustDeskIdIsReadFromRustDeskTomlWithoutRustDesk()
        {
            using (Host host = new Host(rustDesk: false, withServer: false))
            {
                File.WriteAllText(host.RustDeskFile("RustDesk.toml"), "enc_id = ''\nid = \"987654321\"\n");
                Assert.Equal("987654321", SystemHelper.GetRustDeskId());
            }
        }

        [Fact]
        public void AServerRefusalWithoutAnErrorKeyIsGivenAsItsBody()
        {
            string action, publicIp, error;
            Assert.False(ApiClient.ReportDevice(Host.Serve(503, "{\"detail\":\"Bảo trì\"}"), "code", "PC", "Chung",
                "", 21118, "", "", "", "", out action, out publicIp, out error));
            Assert.Equal("{\"detail\":\"Bảo trì\"}", error);
        }
    }
}
