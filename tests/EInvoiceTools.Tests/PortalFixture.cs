using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EInvoiceTools.Tests
{
    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture>
    {
    }

    /// <summary>
    /// What a run of the program left: the text of each dialog in order, its exit code and the
    /// uploads the portal stand-in stored meanwhile.
    /// </summary>
    public class RunResult
    {
        public List<string> Dialogs = new List<string>();
        public int ExitCode;
        public List<string> Uploads = new List<string>();

        /// <summary>
        /// The run showed this one dialog.
        /// </summary>
        public void AssertOnlyDialog(string message)
        {
            Assert.True(Dialogs.Count == 1 && Dialogs[0].Contains(message), "expected only \"" + message + "\"; dialogs: " + string.Join(" | ", Dialogs));
        }

        public string Upload(string pathPart)
        {
            return Assert.Single(Uploads, u => Path.GetFileName(u).Contains(pathPart));
        }
    }

    /// <summary>
    /// The built program in a folder of its own, the token stand-in's certificate in a temp store,
    /// the portal stand-in on a free loopback port, and the program's image settings pointing at it.
    /// </summary>
    public class PortalFixture : IDisposable
    {
        public const string TaxCode = "0100000000";
        public readonly string Root;
        public readonly string Temp;
        public readonly string AppFolder;
        public readonly string Uploads;
        public readonly string ConfigHome;
        public readonly int Port;
        public readonly X509Certificate2 Certificate;
        static readonly string[] DialogTitles = { "Chọn chữ ký số", "Thông báo", "Lỗi", "Lỗi xác thực", "Lỗi hệ thống" };
        readonly string _configuration;
        readonly List<Process> _portals = new List<Process>();

        public PortalFixture()
        {
            string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            _configuration = Path.GetFileName(Path.GetDirectoryName(output));
            Root = Path.GetFullPath(Path.Combine(output, "../../../../.."));
            Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "einvoice-tests-" + Guid.NewGuid().ToString("N"))).FullName;

            ConfigHome = Directory.CreateDirectory(Path.Combine(Temp, "config")).FullName;
            var token = Start("bash", Quote(Path.Combine(Root, "stubs/usb-token.sh")) + " " + TaxCode, Temp);
            token.WaitForExit();
            Assert.Equal(0, token.ExitCode);
            Certificate = new X509Certificate2(Directory.GetFiles(Path.Combine(ConfigHome, ".mono/certs/My")).Single());

            Port = FreePort();
            Uploads = Path.Combine(Temp, "uploads");
            StartPortal(Port, Uploads, "1.0.0");

            AppFolder = Path.Combine(Temp, "app");
            CopyFolder(Path.Combine(Root, "src/bin", _configuration, "net48"), AppFolder);
            string config = Path.Combine(AppFolder, "EInvoiceTools.exe.config");
            var document = XDocument.Load(config);
            foreach (var setting in document.Descendants("add").Where(a => ((string)a.Attribute("key")).EndsWith("SignImageUrl")))
            {
                setting.SetAttributeValue("value", BaseUrl(Port) + "/misc/generate-image");
            }
            document.Save(config);
        }

        public static string BaseUrl(int port)
        {
            return "http://localhost:" + port + "/api/v1";
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a portal stand-in and waits until it answers.
        /// </summary>
        public void StartPortal(int port, string uploads, string version)
        {
            _portals.Add(Start("mono", Quote(Path.Combine(Root, "stubs/PortalStub/bin", _configuration, "net48/PortalStub.exe")) + " " + port + " " + Quote(uploads) + " " + version, Temp));
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebClient().DownloadString(BaseUrl(port) + "/misc/get-sign-tool-version");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException("the portal stand-in did not start");
        }

        /// <summary>
        /// The launch argument the portal hands the program, with a token of the given claims.
        /// </summary>
        public string Argument(string claims, string action, int? port = null)
        {
            return "einvoicetools://localhost:" + (port ?? Port) + "/" + Jwt(claims) + "," + action;
        }

        public static string Jwt(string claims)
        {
            return Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(claims) + ".c2ln";
        }

        static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Starts the program as a user does and answers each dialog as it comes: the certificate
        /// picker with pickerKey, every other dialog is read through its Ctrl+C copy and closed
        /// with Return.
        /// </summary>
        public RunResult Run(string argument, string workingFolder = null, string pickerKey = "Return")
        {
            var before = new HashSet<string>(Directory.GetFiles(Uploads));
            var result = new RunResult();
            var program = Start("mono", Quote(Path.Combine(AppFolder, "EInvoiceTools.exe")) + (argument == null ? "" : " " + Quote(argument)), workingFolder);
            var handled = new Dictionary<string, DateTime>();
            var deadline = DateTime.Now.AddSeconds(90);
            while (!program.WaitForExit(500))
            {
                Assert.True(DateTime.Now < deadline, "the program did not end; dialogs: " + string.Join(" | ", result.Dialogs));
                // xdotool matches no names outside ASCII, so each window's name is read instead.
                foreach (string window in X("xdotool", "search --onlyvisible --name .").Split('\n').Where(w => w != ""))
                {
                    string title = X("xdotool", "getwindowname " + window).Trim();
                    if (!DialogTitles.Contains(title))
                    {
                        continue;
                    }
                    bool picker = title == "Chọn chữ ký số";
                    string key = picker ? pickerKey : "Return";
                    if (handled.ContainsKey(window))
                    {
                        // A key that went astray: the message box is still open, so it is pressed
                        // again. The picker's window may stay mapped after it closes.
                        if (!picker && DateTime.Now - handled[window] > TimeSpan.FromSeconds(3))
                        {
                            X("xdotool", "windowfocus " + window);
                            X("xdotool", "key " + key);
                            handled[window] = DateTime.Now;
                        }
                        continue;
                    }
                    handled[window] = DateTime.Now;
                    Thread.Sleep(300);
                    if (!picker)
                    {
                        result.Dialogs.Add(CopyText(window));
                    }
                    X("xdotool", "windowfocus " + window);
                    X("xdotool", "key " + key);
                    break;
                }
            }
            result.ExitCode = program.ExitCode;
            Thread.Sleep(300);
            result.Uploads = Directory.GetFiles(Uploads).Where(f => !before.Contains(f)).ToList();
            return result;
        }

        /// <summary>
        /// The dialog's text, through the Ctrl+C copy that message boxes offer.
        /// </summary>
        string CopyText(string window)
        {
            string before = X("timeout", "5 xclip -o -selection clipboard");
            string text = before;
            for (int i = 0; i < 10 && text == before; i++)
            {
                // Until the dialog can be shown, it can't take the focus and keys go elsewhere.
                X("xdotool", "windowfocus " + window);
                X("xdotool", "key ctrl+c");
                Thread.Sleep(300);

                text = X("timeout", "5 xclip -o -selection clipboard");
            }
            return text;
        }

        string X(string tool, string arguments)
        {
            var process = Start(tool, arguments, null);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return output;
        }

        Process Start(string file, string arguments, string folder)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = folder ?? Temp,
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            var process = Process.Start(info);
            if (file != "xdotool" && file != "timeout")
            {
                process.OutputDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
            }
            return process;
        }

        static string Quote(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            foreach (var portal in _portals)
            {
                portal.Kill();
            }
            Directory.Delete(Temp, true);
        }
    }
}
