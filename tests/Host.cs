using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskHubSetup.Tests
{
    // One test's machine: its own HOME, the stand-ins of stubs/ first on PATH, an empty
    // ProgramData\DeskHub (put back as it was afterwards) and, if asked, the console server stand-in.
    internal sealed class Host : IDisposable
    {
        public const string Code = "enroll-42";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Stubs = FindStubs(Bin);
        private static readonly string Saved = Program.ProgramDataDir + ".before-tests";

        public readonly string Home = Path.Combine(Path.GetTempPath(), "deskhub-test-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl;
        private readonly Process server;
        private readonly List<string> lines = new List<string>();

        public Host(bool rustDesk = true, bool withServer = true)
        {
            Directory.CreateDirectory(Home);
            Directory.SetCurrentDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(Stubs + ":"))
            {
                Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
            }

            if (Directory.Exists(Program.ProgramDataDir))
            {
                Directory.Move(Program.ProgramDataDir, Saved);
            }

            if (rustDesk)
            {
                InstallRustDesk();
            }

            if (withServer)
            {
                int port = FreePort();
                ServerUrl = "http://127.0.0.1:" + port;
                server = Process.Start(new ProcessStartInfo("mono",
                    string.Format("\"{0}\" {1} {2}", Path.Combine(Bin, "ConsoleServer.exe"), port, Code))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                server.OutputDataReceived += (s, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
                server.BeginOutputReadLine();
                for (int i = 0; i < 100 && lines.Count == 0; i++)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public void InstallRustDesk()
        {
            string dir = Path.Combine(Home, ".local", "share", "Programs", "RustDesk");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Stubs, "rustdesk"), Path.Combine(dir, "rustdesk.exe"));
        }

        public string RustDeskFile(string name)
        {
            string dir = Path.Combine(Home, ".config", "RustDesk", "config");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        // The reports the server stand-in printed, once `expected` of them came or 5 s passed.
        public List<Dictionary<string, object>> Reports(int expected)
        {
            for (int i = 0; i < 50 && lines.Count <= expected; i++)
            {
                Thread.Sleep(100);
            }

            Thread.Sleep(200);
            lock (lines)
            {
                return lines.Skip(1).Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    l.Substring(l.IndexOf('{')))).ToList();
            }
        }

        public int RunProgram(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("mono",
                string.Format("\"{0}\" {1}", Path.Combine(Bin, "DeskHub-PC-Setup.exe"), arguments)) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            if (server != null)
            {
                server.Kill();
            }

            if (Directory.Exists(Program.ProgramDataDir))
            {
                Directory.Delete(Program.ProgramDataDir, true);
            }

            if (Directory.Exists(Saved))
            {
                Directory.Move(Saved, Program.ProgramDataDir);
            }

            Directory.Delete(Home, true);
        }

        private static string FindStubs(string dir)
        {
            return Directory.Exists(Path.Combine(dir, "stubs"))
                ? Path.Combine(dir, "stubs")
                : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A listener on 127.0.0.1 that answers each request in turn with the next body.
        public static string Serve(int status, params string[] bodies)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                foreach (string body in bodies)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }

                listener.Stop();
            }) { IsBackground = true }.Start();
            return url;
        }
    }

    // The program's window, shown; each message box it opens is recorded and closed.
    internal sealed class Window : IDisposable
    {
        public readonly SetupForm Form = new SetupForm();
        public readonly List<string> Boxes = new List<string>();
        private readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };

        public Window()
        {
            Form.Show();
            closer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList())
                {
                    FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Boxes.Add(text != null ? (string)text.GetValue(box) : box.Text);
                    box.Close();
                }
            };
            closer.Start();
        }

        public T Get<T>(string field)
        {
            return (T)typeof(SetupForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

        // Clicks, then runs the window until a message box has come, and gives its text.
        public string ClickForBox(string button)
        {
            int before = Boxes.Count;
            Click(button);
            for (int i = 0; i < 3000 && Boxes.Count == before; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            return Boxes.Count > before ? Boxes[before] : null;
        }

        public void Dispose()
        {
            closer.Dispose();
            Form.Dispose();
        }
    }
}
