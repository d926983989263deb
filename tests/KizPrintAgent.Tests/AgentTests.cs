/*
 * Drives the print agent end to end over its tray menu and its loopback HTTP port. The Agent
 * fixture starts the agent's real entry point in this process once and hands its tray menu and
 * token to every test. Call writes raw HTTP requests so each test can set or drop the Origin,
 * Host, token and content type on purpose. The tests share that one running agent, and the last
 * one shuts it down, so they depend on the ordering declared below. Printing is checked from
 * outside the agent, through the print queue and the PDF it produces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCaseOrderer("KizPrintAgent.Tests.ByName", "KizPrintAgent.Tests")]

namespace KizPrintAgent.Tests
{
    // The agent runs once per test run, so the tests run in the order of their names and "Выход" comes last.
    public sealed class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Ordinal comparison keeps the order stable across cultures, so Job1 through Job7 run
            // as numbered.
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    // Starts Program.Main on an STA thread, as the program starts itself, once the port is free.
    public sealed class Agent
    {
        public const string Site = "https://scan.obvotro.example";
        public const string Printer = "Label58x40";
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public static readonly Type Program = Type.GetType("KizPrintAgent.Program, KizPrintAgent", true);
        public readonly Thread MainThread;
        public readonly string Token;

        public Agent()
        {
            // The probe binds port 9191 exclusively and releases it at once; success means no
            // earlier agent still holds the port. After 90 seconds the exception filter stops
            // matching, the SocketException escapes, and the fixture fails.
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, 9191) { ExclusiveAddressUse = true };
                    probe.Start();
                    probe.Stop();
                    break;
                }
                catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(90)) { Thread.Sleep(1000); }
            }
            // Removing the autostart value first means the agent always starts with autostart off,
            // which Job6 relies on when its first click turns it on.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("obvotroKizPrintAgent", false);
            // Main is private, so it is found by reflection and invoked on a background thread,
            // which cannot keep the test process alive.
            MainThread = new Thread(() => Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)) { IsBackground = true };
            MainThread.SetApartmentState(ApartmentState.STA);
            MainThread.Start();
            while (Field("_trayIcon") == null) Thread.Sleep(100);
            // The token is read only after the unnumbered loop above has seen the tray icon field
            // set, which is taken as the sign that startup has finished.
            Token = (string)Field("Token");
        }

        private static object Field(string name)
        {
            // GetField returns null for a missing name, so a renamed field surfaces here as a
            // NullReferenceException.
            return Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        public ToolStripMenuItem Item(string text)
        {
            // Single throws if the menu has no item with this exact text, or more than one.
            return ((NotifyIcon)Field("_trayIcon")).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);
        }
    }

    public sealed class AgentTests : IClassFixture<Agent>
    {
        private const string Unreadable = "Не удалось прочитать этикетку.";
        private readonly Agent agent;

        public AgentTests(Agent agent)
        {
            this.agent = agent;
        }

        private sealed class Response
        {
            public int Status;
            public string Head;
            public Dictionary<string, object> Json;
        }

        /// <summary>
        /// Each argument set to null leaves that header out. The defaults form a request the agent
        /// should accept, so each test changes only the part it is probing.
        /// </summary>
        private static Response Call(string method, string path, string token, string origin = Agent.Site, string host = "127.0.0.1:9191", string contentType = null, string body = "")
        {
            StringBuilder request = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: " + host + "\r\n");
            if (origin != null) request.Append("Origin: " + origin + "\r\n");
            if (token != null) request.Append("X-Print-Token: " + token + "\r\n");
            if (contentType != null) request.Append("Content-Type: " + contentType + "\r\n");
            byte[] content = Encoding.UTF8.GetBytes(body);
            // Content-Length counts UTF-8 bytes, not characters. Connection: close makes the agent
            // end the stream, which is what lets ReadToEnd below return.
            request.Append("Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, 9191);
                NetworkStream stream = client.GetStream();
                byte[] head = Encoding.ASCII.GetBytes(request.ToString());
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
                string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string json = text.Substring(split + 4);
                return new Response
                {
                    Status = int.Parse(text.Split(' ')[1]),
                    Head = text.Substring(0, split),
                    Json = json.Length == 0 ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)
                };
            }
        }

        private Response Print(string printer, byte[] png, string requestId)
        {
            // Anonymous-type members become the JSON keys printer, imageBase64 and requestId.
            string body = new JavaScriptSerializer().Serialize(new { printer = printer, imageBase64 = Convert.ToBase64String(png), requestId = requestId });
            return Call("POST", "/print-image", agent.Token, contentType: "application/json", body: body);
        }

        /// <summary>
        /// Draws a white image with a black 200 by 200 square at (40, 40). That square fits both
        /// the 685 by 472 label and the 472 by 685 portrait image used in Job5.
        /// </summary>
        private static byte[] Png(int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream png = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.FillRectangle(Brushes.Black, 40, 40, 200, 200);
                }
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// The clipboard needs an STA thread, so the action runs on a new STA thread and Join waits
        /// for its result.
        /// </summary>
        private static T OnSta<T>(Func<T> action)
        {
            T result = default(T);
            Thread thread = new Thread(() => result = action());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        private static string Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before waiting for exit, so a full pipe
                // cannot block the child process while this thread waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static int QueuedJobs()
        {
            // The count is the number of newline-separated pieces, so empty output still counts as
            // 1. Callers use it only as a before-and-after difference.
            return Run("lpstat", "-W all -o " + Agent.Printer).Split('\n').Length;
        }

        [Fact]
        public void Job1_StartsAndReportsHealth()
        {
            // This only checks that the open-site item can be clicked without throwing.
            agent.Item("Открыть " + Agent.Site).PerformClick();
            Response health = Call("GET", "/health", agent.Token);
            Assert.Equal(200, health.Status);
            Assert.Equal(true, health.Json["ok"]);
            Assert.Equal("1.1.0", health.Json["version"]);
            // JavaScriptSerializer turns JSON arrays inside an object dictionary into an
            // ArrayList.
            Assert.Contains(Agent.Printer, ((System.Collections.ArrayList)health.Json["printers"]).Cast<string>());
            Assert.Equal(Agent.Printer, health.Json["defaultPrinter"]);
        }

        [Fact]
        public void Job2_CopiesConnectionCode()
        {
            string code = OnSta(() =>
            {
                agent.Item("Скопировать код подключения").PerformClick();
                return Clipboard.GetText();
            });
            Assert.Equal(32, code.Length);
            // The copied text must itself work as the X-Print-Token, not just have the right
            // length.
            Assert.Equal(200, Call("GET", "/health", code).Status);
        }

        [Fact]
        public void Job3_GuardsRequests()
        {
            Response noOrigin = Call("GET", "/health", agent.Token, origin: null);
            Response foreignOrigin = Call("GET", "/health", agent.Token, origin: "https://evil.example");
            // Origin is checked before anything else. Both rejections must also carry no CORS
            // headers, so a browser page from another site cannot read the reply.
            Assert.Equal(403, noOrigin.Status);
            Assert.Equal(403, foreignOrigin.Status);
            Assert.DoesNotContain("Access-Control-Allow", noOrigin.Head + foreignOrigin.Head);
            Assert.Equal(403, Call("GET", "/health", agent.Token, host: "localhost:9191").Status);
            Assert.Equal(404, Call("GET", "/other", agent.Token).Status);
            // The preflight carries no token and still gets 204 with the full set of CORS headers.
            Response preflight = Call("OPTIONS", "/print-image", null);
            Assert.Equal(204, preflight.Status);
            Assert.Contains("Access-Control-Allow-Origin: " + Agent.Site, preflight.Head);
            Assert.Contains("Access-Control-Allow-Methods: GET, POST, OPTIONS", preflight.Head);
            Assert.Contains("Access-Control-Allow-Headers: Content-Type, X-Print-Token", preflight.Head);
            Assert.Contains("Access-Control-Allow-Private-Network: true", preflight.Head);
            Assert.Equal(401, Call("GET", "/health", null).Status);
            // Dropping the first character and appending "A" keeps the length at 32 but changes
            // the value, so the check is on content, not length.
            Assert.Equal(401, Call("GET", "/health", agent.Token.Substring(1) + "A").Status);
            Assert.Equal(405, Call("GET", "/print-image", agent.Token).Status);
            // A POST with the wrong content type is refused with 405, the same status as the wrong
            // method.
            Assert.Equal(405, Call("POST", "/print-image", agent.Token, contentType: "text/plain", body: "{}").Status);
        }

        [Fact]
        public void Job4_PrintsOneLabelPerRequest()
        {
            string pdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            // Going back one second allows for file timestamps being coarser than DateTime.Now.
            DateTime start = DateTime.Now.AddSeconds(-1);
            int jobsBefore = QueuedJobs();
            byte[] png = Png(685, 472);
            string requestId = Guid.NewGuid().ToString();

            Response first = Print(Agent.Printer, png, requestId);
            // The same requestId is sent twice. Both calls succeed, yet the queue may grow by only
            // one job, so the agent must drop the repeat.
            Response again = Print(Agent.Printer, png, requestId);

            Assert.Equal(200, first.Status);
            Assert.Equal(true, first.Json["ok"]);
            Assert.Equal(200, again.Status);
            Assert.Equal(jobsBefore + 1, QueuedJobs());
            string pdf = null;
            // Waits up to 60 tries of 500 ms, about 30 seconds, for a PDF written after the start
            // time.
            for (int tries = 0; pdf == null && tries < 60; tries++, Thread.Sleep(500))
            {
                pdf = Directory.Exists(pdfFolder) ? Directory.GetFiles(pdfFolder, "*.pdf").FirstOrDefault(file => File.GetLastWriteTime(file) >= start) : null;
            }
            Assert.NotNull(pdf);
            string info = Run("pdfinfo", "\"" + pdf + "\"");
            Assert.Matches(@"Pages:\s+1\n", info);
            // 685 / 472 is about 1.45, as is 164 / 113, so the page keeps the image's aspect
            // ratio.
            Assert.Matches(@"Page size:\s+164(\.\d+)? x 113(\.\d+)? pts", info);
        }

        [Fact]
        public void Job5_RefusesBadLabels()
        {
            byte[] label = Png(685, 472);
            // The portrait image and the empty printer name are checked only by their error text,
            // not their status.
            Assert.Equal(Unreadable, Print(Agent.Printer, Png(472, 685), Guid.NewGuid().ToString()).Json["error"]);
            Assert.Equal(Unreadable, Print("", label, Guid.NewGuid().ToString()).Json["error"]);
            Response notJson = Call("POST", "/print-image", agent.Token, contentType: "application/json", body: "label");
            Assert.Equal(400, notJson.Status);
            Assert.Equal(Unreadable, notJson.Json["error"]);
            Response unknownPrinter = Print("NoSuchPrinter", label, Guid.NewGuid().ToString());
            Assert.Equal(400, unknownPrinter.Status);
            // An unknown printer gets its own message, distinct from the one for an unreadable
            // label.
            Assert.Equal("Выбранный принтер недоступен.", unknownPrinter.Json["error"]);
        }

        [Fact]
        public void Job6_TogglesAutostart()
        {
            ToolStripMenuItem autostart = agent.Item("Автозапуск с Windows");
            autostart.PerformClick();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Agent.RunKey))
            {
                // The agent runs inside the test process, so the path it writes is the test host's
                // executable, quoted.
                Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue("obvotroKizPrintAgent"));
            }
            autostart.PerformClick();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Agent.RunKey))
            {
                // The second click must remove the value rather than leave it empty.
                Assert.Null(run.GetValue("obvotroKizPrintAgent"));
            }
        }

        [Fact]
        public void Job7_ExitsAndClosesThePort()
        {
            agent.Item("Выход").PerformClick();
            // Main must return within 20 seconds of clicking exit. A refused connection afterwards
            // shows the listener was closed.
            Assert.True(agent.MainThread.Join(TimeSpan.FromSeconds(20)));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, 9191));
        }
    }
}
