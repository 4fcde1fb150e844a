using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DeskHubSetup.Tests
{
    // One test for each job of the program, through the program's own code.
    public class JobTests
    {
        [Fact]
        public void StatusScanShowsRustDeskWithItsGroupedIdAndFollowsTheFirewall()
        {
            using (Host host = new Host(rustDesk: false, withServer: false))
            using (Window window = new Window())
            {
                Assert.Equal("Chưa cài đặt RustDesk", window.Get<Label>("lblRustDeskStatus").Text);
                Assert.Equal("Chưa mở (sẽ tự mở khi bấm Cấu hình)", window.Get<Label>("lblFirewallVal").Text);
                Assert.Equal(SystemHelper.GetLanIp(), window.Get<Label>("lblLanIpVal").Text);

                host.InstallRustDesk();
                File.WriteAllText(host.RustDeskFile("RustDesk.toml"), "id = '123456789'\n");
                SystemHelper.RunProcessExitCode("netsh",
                    "advfirewall firewall add rule name=\"RustDesk Direct IP LAN (TCP 21118)\" dir=in", 5000);
                window.Click("btnRefreshInfo");

                Assert.Equal("Đã cài • ID: 123 456 789", window.Get<Label>("lblRustDeskStatus").Text);
                Assert.Equal("Đã mở cổng LAN TCP/21118", window.Get<Label>("lblFirewallVal").Text);
            }
        }

        [Fact]
        public void ConfigComesFromTheFileBesideTheExeElseAgentJsonElseTheDefaults()
        {
            string bundled = Path.Combine(Host.Bin, "deskhub-config.json");
            using (new Host(withServer: false))
            {
                try
                {
                    Assert.Equal(new[] { Environment.MachineName, "Văn phòng", Program.DefaultServerUrl, "" }, Prefill());

                    Program.SaveAgentConfig(new AgentConfig
                    {
                        server_url = "http://saved.example", enroll_code = "111", device_name = "Máy lưu", group_name = "Kho"
                    });
                    Assert.Equal(new[] { "Máy lưu", "Kho", "http://saved.example", "111" }, Prefill());

                    File.WriteAllText(bundled, "{\"server_url\":\"http://bundled.example\",\"enroll_code\":\"222\"," +
                        "\"device_name\":\"Máy gói\",\"group_name\":\"Xưởng\"}", Encoding.UTF8);
                    Assert.Equal(new[] { "Máy gói", "Xưởng", "http://bundled.example", "222" }, Prefill());
                }
                finally
                {
                    File.Delete(bundled);
                }
            }
        }

        private static string[] Prefill()
        {
            using (Window window = new Window())
            {
                return new[]
                {
                    window.Get<TextBox>("txtName").Text, window.Get<ComboBox>("cmbGroup").Text,
                    window.Get<TextBox>("txtServerUrl").Text, window.Get<TextBox>("txtEnrollCode").Text
                };
            }
        }

        [Fact]
        public void ConfigureAndRegisterReadiesThePcReportsItAndSavesTheConfig()
        {
            const string password = "p\"a\\ss \\\"x\\";
            using (Host host = new Host())
            using (Window window = new Window())
            {
                Button apply = window.Get<Button>("btnApply");
                Assert.True(apply.Parent.ClientRectangle.Contains(apply.Bounds));
                window.Get<TextBox>("txtName").Text = "Kế toán 1";
                window.Get<TextBox>("txtPassword").Text = password;
                window.Get<TextBox>("txtServerUrl").Text = host.ServerUrl;
                window.Get<TextBox>("txtEnrollCode").Text = Host.Code;

                Assert.Contains("Đã đăng ký thành công (created)", window.ClickForBox("btnApply"));

                Assert.True(SystemHelper.IsFirewallPortOpen(21118));
                Assert.Contains("direct-server = 'Y'", File.ReadAllText(host.RustDeskFile("RustDesk2.toml")));
                Assert.Equal(password, File.ReadAllText(host.RustDeskFile("permanent-password")));
                string id = SystemHelper.GetRustDeskId();
                var report = Assert.Single(host.Reports(1));
                Assert.Equal("Kế toán 1", report["name"]);
                Assert.Equal(id, report["rustdesk_id"]);
                Assert.Equal(password, report["password"]);
                AgentConfig saved = Program.LoadAgentConfig();
                Assert.Equal(new[] { host.ServerUrl, Host.Code, "Kế toán 1", "Văn phòng" },
                    new[] { saved.server_url, saved.enroll_code, saved.device_name, saved.group_name });
                Assert.Equal(string.Format("Kế toán 1|Văn phòng|{0}|21118|{1}|{2}", SystemHelper.GetLanIp(), id,
                    SystemHelper.GetTailscaleIp()), File.ReadAllText(Program.FingerprintPath, Encoding.UTF8));
                Assert.Equal(string.Format("\"{0}\" --silent-report", Program.InstalledExePath),
                    File.ReadAllText(Path.Combine(host.Home, ".stand-ins", "schtasks", "DeskHub-Report-On-Boot")).Trim());
                Assert.Equal("Đã mở cổng LAN TCP/21118", window.Get<Label>("lblFirewallVal").Text);

                window.Get<CheckBox>("chkSyncPass").Checked = false;
                Assert.Contains("(updated)", window.ClickForBox("btnApply"));
                Assert.Equal("", host.Reports(2)[1]["password"]);
            }
        }

        [Fact]
        public void ConfigureStopsAtAnEmptyNameSkipsRegistrationWithoutCodeAndSavesNothingWhenRefused()
        {
            using (Host host = new Host())
            using (Window window = new Window())
            {
                window.Get<TextBox>("txtName").Text = " ";
                window.Get<TextBox>("txtServerUrl").Text = host.ServerUrl;
                window.Get<TextBox>("txtEnrollCode").Text = Host.Code;
                Assert.Equal("Vui lòng nhập Tên máy hiển thị.", window.ClickForBox("btnApply"));
                Assert.False(SystemHelper.IsFirewallPortOpen(21118));

                window.Get<TextBox>("txtName").Text = "PC 3";
                window.Get<TextBox>("txtEnrollCode").Text = "";
                Assert.Contains("Bỏ qua bước đăng ký online", window.ClickForBox("btnApply"));

                window.Get<TextBox>("txtEnrollCode").Text = "wrong";
                Assert.EndsWith("Lỗi đăng ký lên server: Mã đăng ký PC không hợp lệ.", window.ClickForBox("btnApply"));

                Assert.Empty(host.Reports(0));
                Assert.False(File.Exists(Program.AgentConfigPath) || File.Exists(Program.FingerprintPath));
            }
        }

        [Fact]
        public void InstallFindsTheX86_64ExeThatIsNotTheSciterBuild()
        {
            string releases = Host.Serve(200,
                "{\"tag_name\":\"1.4.2\",\"assets\":[" +
                "{\"name\":\"rustdesk-1.4.2-x86_64.msi\",\"browser_download_url\":\"http://dl/msi\"}," +
                "{\"name\":\"rustdesk-sciter-1.4.2-x86_64.exe\",\"browser_download_url\":\"http://dl/sciter\"}," +
                "{\"name\":\"rustdesk-1.4.2-aarch64.exe\",\"browser_download_url\":\"http://dl/arm\"}," +
                "{\"name\":\"rustdesk-1.4.2-x86_64.exe\",\"browser_download_url\":\"http://dl/x64\"}]}",
                "{\"tag_name\":\"1.4.3\",\"assets\":[]}");
            WebRequest.RegisterPrefix("https://api.github.com/", new ToLocal { Url = releases });
            string tag;

            Assert.Equal("http://dl/x64", SystemHelper.FetchLatestRustDeskDownloadUrl(out tag));
            Assert.Equal("1.4.2", tag);
            Assert.Equal("", SystemHelper.FetchLatestRustDeskDownloadUrl(out tag));
        }

        private class ToLocal : IWebRequestCreate
        {
            public string Url;

            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(Url + uri.PathAndQuery.TrimStart('/'));
            }
        }

        [Fact]
        public void CopyInfoPutsThePcsDetailsOnTheClipboard()
        {
            using (Host host = new Host(withServer: false))
            {
                File.WriteAllText(host.RustDeskFile("RustDesk.toml"), "id = '123456789'\n");
                using (Window window = new Window())
                {
                    window.Get<TextBox>("txtName").Text = "PC 5";
                    window.Get<ComboBox>("cmbGroup").Text = "Kho";

                    Assert.Equal("Đã sao chép thông tin máy tính!", window.ClickForBox("btnCopyInfo"));
                    string tailscale = SystemHelper.GetTailscaleIp();
                    Assert.Equal(string.Join(Environment.NewLine, "Tên máy: PC 5", "Nhóm: Kho",
                        "IP LAN: " + SystemHelper.GetLanIp(), "RustDesk ID: 123 456 789", "") +
                        (tailscale == "" ? "" : "IP Tailscale: " + tailscale + Environment.NewLine), Clipboard.GetText());
                }
            }
        }

        [Fact]
        public void ThePasswordIsShownAndHiddenAgain()
        {
            using (new Host(rustDesk: false, withServer: false))
            using (Window window = new Window())
            {
                TextBox password = window.Get<TextBox>("txtPassword");
                window.Click("btnTogglePass");
                Assert.Equal(new object[] { false, "Ẩn" }, new object[] { password.UseSystemPasswordChar, window.Get<Button>("btnTogglePass").Text });
                window.Click("btnTogglePass");
                Assert.Equal(new object[] { true, "Hiện" }, new object[] { password.UseSystemPasswordChar, window.Get<Button>("btnTogglePass").Text });
            }
        }

        [Fact]
        public void SilentReportSendsOnlyWhatChangedUnlessForced()
        {
            using (Host host = new Host())
            {
                Assert.Equal(0, host.RunProgram("--silent-report"));
                Assert.Empty(host.Reports(0));

                AgentConfig cfg = new AgentConfig { server_url = host.ServerUrl, enroll_code = Host.Code, device_name = "PC 8" };
                Program.SaveAgentConfig(cfg);
                Assert.Equal(0, host.RunProgram("--silent-report"));
                Assert.Equal("Chung", Assert.Single(host.Reports(1))["group_name"]);
                Assert.Equal(0, host.RunProgram("--silent-report"));
                Assert.Single(host.Reports(1));
                Assert.Equal(0, host.RunProgram("--report --force"));
                Assert.Equal(2, host.Reports(2).Count);

                cfg.enroll_code = "wrong";
                Program.SaveAgentConfig(cfg);
                Assert.Equal(1, host.RunProgram("--silent-report --force"));
            }
        }
    }
}
