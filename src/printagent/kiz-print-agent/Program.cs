/*
 * Runs a Windows tray agent that accepts HTTP requests on the loopback interface and prints
 * fixed-size label images to a local printer. Main claims a single-instance mutex, opens the
 * listener, starts a background accept loop and runs the tray message loop until Exit is chosen.
 * Each accepted connection is parsed by ReadHttpRequest and checked for Origin, Host and the
 * per-run token in HandleClient. Valid print requests then go to ServePrint, which records them in
 * a shared job table keyed by request id before calling PrintBitmap. All responses go through
 * WriteHttpResponse as JSON with Connection: close.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace KizPrintAgent
{
    internal static class Program
    {
        private const int PORT = 9191;
        private const string VERSION = "1.1.0";
        private const string SITE_URL = "https://scan.obvotro.example";
        private const string REG_RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string REG_APP_NAME = "obvotroKizPrintAgent";
        /// <summary>
        /// Upper bound on the request body in bytes (96 × 1024 = 98304), used both for
        /// Content-Length and as the JSON serializer length limit.
        /// </summary>
        private const int MAX_BODY_BYTES = 96 * 1024;
        private const int PNG_WIDTH = 685;
        private const int PNG_HEIGHT = 472;
        /// <summary>
        /// Allows at most eight connections to be handled at once; ServerLoop closes any extra
        /// connection instead of queueing it.
        /// </summary>
        private static readonly SemaphoreSlim Clients = new SemaphoreSlim(8);
        private static readonly object JobLock = new object();
        /// <summary>
        /// Request id to job state, guarded by JobLock; entries older than ten minutes are pruned
        /// on each print request and the table holds at most 512 entries.
        /// </summary>
        private static readonly Dictionary<Guid, PrintJob> Jobs = new Dictionary<Guid, PrintJob>();
        private sealed class PrintJob
        {
            public readonly DateTime CreatedAt = DateTime.UtcNow;
            /// <summary>
            /// Set only after PrintBitmap returns, so a repeated request id is answered 200 only
            /// once the first print has gone through.
            /// </summary>
            public bool Accepted;
        }
        private sealed class PrintRequest
        {
            public string printer { get; set; }
            public string imageBase64 { get; set; }
            public string requestId { get; set; }
        }

        /// <summary>
        /// Volatile so the accept loop thread sees the shutdown flag that Main clears after the
        /// message loop ends.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// Created once per process start, so every restart invalidates the code the user copied
        /// earlier from the tray menu.
        /// </summary>
        private static readonly string Token = CreateToken();

        private static string CreateToken()
        {
            // 24 random bytes encode to a 32-character Base64 string, which is the exact length
            // TokensMatch requires.
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(bytes); }
            return Convert.ToBase64String(bytes);
        }
        private static Mutex _mutex;
        private static TcpListener _listener;
        private static NotifyIcon _trayIcon;

        [STAThread]
        private static void Main()
        {
            bool created;
            // The named mutex keeps a second copy from starting; the field holds it for the life
            // of the process.
            _mutex = new Mutex(true, "obvotro_KizPrintAgent_v1", out created);
            if (!created)
            {
                MessageBox.Show(
                    "OBVOTRO Принт-агент уже запущен в трее (возле часов).",
                    "OBVOTRO Принт-агент",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                _listener = new TcpListener(IPAddress.Loopback, PORT);
                // Exclusive use makes Start fail if another process already holds the port, and
                // the catch reports that and quits.
                _listener.ExclusiveAddressUse = true;
                _listener.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не удалось запустить порт 127.0.0.1:" + PORT + "\n" + ex.Message,
                    "OBVOTRO Принт-агент",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // A background thread does not keep the process alive once Application.Run returns.
            Thread serverThread = new Thread(ServerLoop);
            serverThread.IsBackground = true;
            serverThread.Start();

            SetupTray();
            // Runs the message loop with no main form; it returns only after Application.Exit is
            // called from the tray menu.
            Application.Run();

            _running = false;
            // Stopping the listener makes the blocked AcceptTcpClient throw, and ServerLoop then
            // sees _running is false and exits.
            try { _listener.Stop(); } catch { }
            try { _trayIcon.Visible = false; _trayIcon.Dispose(); } catch { }
        }

        /// <summary>
        /// Builds the tray context menu; the first item is disabled and only shows the build and
        /// port.
        /// </summary>
        private static void SetupTray()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem statusItem = new ToolStripMenuItem(
                "OBVOTRO Принт-агент v" + VERSION + " (:" + PORT + ")");
            statusItem.Enabled = false;
            menu.Items.Add(statusItem);
            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem openItem = new ToolStripMenuItem("Открыть " + SITE_URL);
            openItem.Click += (s, e) =>
            {
                try { Process.Start(SITE_URL); }
                catch { }
            };
            menu.Items.Add(openItem);

            ToolStripMenuItem copyTokenItem = new ToolStripMenuItem("Скопировать код подключения");
            copyTokenItem.Click += (s, e) =>
            {
                try { Clipboard.SetText(Token); }
                catch { MessageBox.Show("Не удалось скопировать код подключения. Попробуйте ещё раз."); }
            };
            menu.Items.Add(copyTokenItem);

            ToolStripMenuItem autostartItem = new ToolStripMenuItem("Автозапуск с Windows");
            // Initial check state reads the registry; CheckOnClick flips it before the Click
            // handler runs, so SetAutostart receives the new state.
            autostartItem.Checked = IsAutostartEnabled();
            autostartItem.CheckOnClick = true;
            autostartItem.Click += (s, e) =>
            {
                SetAutostart(autostartItem.Checked);
            };
            menu.Items.Add(autostartItem);
            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem exitItem = new ToolStripMenuItem("Выход");
            exitItem.Click += (s, e) =>
            {
                Application.Exit();
            };
            menu.Items.Add(exitItem);

            _trayIcon = new NotifyIcon();
            _trayIcon.Icon = CreateTrayIcon();
            _trayIcon.Text = "OBVOTRO Принт-агент (58×40) — активен";
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.Visible = true;

            _trayIcon.ShowBalloonTip(
                2500,
                "OBVOTRO Принт-агент запущен",
                "Готов к мгновенной печати КИЗ 58×40 с " + SITE_URL,
                ToolTipIcon.Info);
        }

        /// <summary>
        /// Draws a 32×32 icon from filled rectangles on a solid background and turns it into an
        /// Icon through a GDI icon handle.
        /// </summary>
        private static Icon CreateTrayIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(37, 99, 235));
                using (SolidBrush white = new SolidBrush(Color.White))
                {
                    g.FillRectangle(white, 5, 5, 4, 22);
                    g.FillRectangle(white, 5, 23, 22, 4);
                    g.FillRectangle(white, 12, 6, 4, 4);
                    g.FillRectangle(white, 20, 6, 4, 4);
                    g.FillRectangle(white, 12, 13, 4, 4);
                    g.FillRectangle(white, 17, 17, 4, 4);
                    g.FillRectangle(white, 23, 13, 4, 4);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        private static bool IsAutostartEnabled()
        {
            try
            {
                // Read-only open; a missing Run key or any registry error is reported as autostart
                // off.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(REG_RUN_KEY, false))
                {
                    return rk != null && rk.GetValue(REG_APP_NAME) != null;
                }
            }
            catch { return false; }
        }

        private static void SetAutostart(bool enable)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(REG_RUN_KEY, true))
                {
                    if (rk == null) return;
                    if (enable)
                    {
                        // The executable path is quoted so a path with spaces is started as one
                        // command.
                        rk.SetValue(REG_APP_NAME, "\"" + Application.ExecutablePath + "\"");
                    }
                    else
                    {
                        // Passing false means deleting a value that is not there raises no error.
                        rk.DeleteValue(REG_APP_NAME, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts connections until shutdown and hands each to the thread pool while a semaphore
        /// slot is free.
        /// </summary>
        private static void ServerLoop()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Wait(0) does not block: with eight handlers already running the new client
                    // is closed immediately.
                    if (!Clients.Wait(0)) { client.Dispose(); continue; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { HandleClient(client); }
                        finally { Clients.Release(); }
                    });
                }
                catch
                {
                    // Accept errors while running are ignored and the loop tries again; after
                    // shutdown the loop ends.
                    if (!_running) break;
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against one fixed origin; a null or absent Origin never
        /// matches.
        /// </summary>
        private static bool IsAllowedOrigin(string origin)
        {
            return origin == SITE_URL;
        }

        private static List<string> InstalledPrinters()
        {
            List<string> list = new List<string>();
            foreach (string p in PrinterSettings.InstalledPrinters)
            {
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Checks run in a fixed order: parse, Origin and Host, path, preflight, token, then method
        /// dispatch; each failure writes a response and returns.
        /// </summary>
        private static void HandleClient(TcpClient client)
        {
            string method = "";
            string path = "/";
            string origin = "";
            using (client)
            {
                client.ReceiveTimeout = 4000;
                client.SendTimeout = 4000;

                try
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        string host;
                        Dictionary<string, string> headers;
                        byte[] body;
                        // A malformed, oversized or timed-out request closes the connection
                        // without any response.
                        if (!ReadHttpRequest(stream, out method, out path, out headers, out body)) return;
                        headers.TryGetValue("Origin", out origin);
                        headers.TryGetValue("Host", out host);
                        if (!IsAllowedOrigin(origin) || host != "127.0.0.1:" + PORT)
                        {
                            WriteHttpResponse(stream, 403, "Forbidden", null, new { ok = false });
                            return;
                        }
                        if (path != "/health" && path != "/print-image")
                        {
                            WriteHttpResponse(stream, 404, "Not Found", origin, new { ok = false });
                            return;
                        }
                        // Preflight is answered before the token check because browsers send
                        // OPTIONS without the custom X-Print-Token header.
                        if (method == "OPTIONS") { WriteHttpResponse(stream, 204, "No Content", origin, null); return; }
                        string suppliedToken;
                        // A matched header always yields a non-null string, so TokensMatch never
                        // sees null.
                        if (!headers.TryGetValue("X-Print-Token", out suppliedToken) || !TokensMatch(suppliedToken))
                        {
                            WriteHttpResponse(stream, 401, "Unauthorized", origin, new { ok = false });
                            return;
                        }
                        try
                        {
                            if (method == "GET" && path == "/health")
                            {
                                WriteHttpResponse(stream, 200, "OK", origin, new { ok = true, version = VERSION, printers = InstalledPrinters(), defaultPrinter = new PrinterSettings().PrinterName });
                            }
                            else if (method == "POST" && path == "/print-image")
                            {
                                string incomingContentType;
                                // Only the media type before any ';' parameter is compared, so
                                // "application/json; charset=utf-8" passes; any other or missing
                                // type gets 405.
                                if (!headers.TryGetValue("Content-Type", out incomingContentType) || !string.Equals(incomingContentType.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase)) WriteHttpResponse(stream, 405, "Method Not Allowed", origin, new { ok = false });
                                else ServePrint(stream, origin, body);
                            }
                            else
                            {
                                WriteHttpResponse(stream, 405, "Method Not Allowed", origin, new { ok = false });
                            }
                        }
                        catch (IOException)
                        {
                        }
                        catch (Exception)
                        {
                            // IOException means the socket failed, so nothing is written; any
                            // other error, including a failed print, becomes a 500 with a message.
                            WriteHttpResponse(stream, 500, "Internal Server Error", origin, new { ok = false, error = "Не удалось подтвердить печать. Проверьте очередь принтера." });
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Compares lengths first, then ORs the XOR of every character pair so the loop covers the
        /// whole token wherever a mismatch occurs.
        /// </summary>
        private static bool TokensMatch(string supplied)
        {
            if (supplied.Length != Token.Length) return false;
            int difference = 0;
            for (int index = 0; index < Token.Length; index++) difference |= supplied[index] ^ Token[index];
            return difference == 0;
        }

        /// <summary>
        /// Validates the JSON payload and image, deduplicates by request id, prints, and only then
        /// marks the job accepted.
        /// </summary>
        private static void ServePrint(NetworkStream stream, string origin, byte[] body)
        {
            PrintRequest payload;
            byte[] png;
            Guid requestId;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MAX_BODY_BYTES };
                payload = serializer.Deserialize<PrintRequest>(Encoding.UTF8.GetString(body));
                // The id must be a hyphenated 8-4-4-4-12 Guid; any missing field is turned into
                // FormatException so it reaches the 400 branch.
                if (payload == null || !Guid.TryParseExact(payload.requestId, "D", out requestId) || string.IsNullOrEmpty(payload.printer) || string.IsNullOrEmpty(payload.imageBase64)) throw new FormatException();
                png = Convert.FromBase64String(payload.imageBase64);
                if (!IsLabelPng(png)) throw new FormatException();
            }
            catch (Exception exception)
            {
                // Only parse and validation exception types map to 400; anything else is rethrown
                // to HandleClient, which answers 500.
                if (!(exception is FormatException) && !(exception is ArgumentException) && !(exception is InvalidOperationException)) throw;
                WriteHttpResponse(stream, 400, "Bad Request", origin, new { ok = false, error = "Не удалось прочитать этикетку." });
                return;
            }
            PrintJob job;
            bool exists;
            bool accepted = false;
            lock (JobLock)
            {
                List<Guid> expired = new List<Guid>();
                // Pruning happens on every print request under the lock, so entries older than ten
                // minutes disappear only when new print traffic arrives.
                foreach (KeyValuePair<Guid, PrintJob> item in Jobs) if (item.Value.CreatedAt < DateTime.UtcNow.AddMinutes(-10)) expired.Add(item.Key);
                foreach (Guid item in expired) Jobs.Remove(item);
                exists = Jobs.TryGetValue(requestId, out job);
                // A known id is never printed again: it gets 200 if the first print finished,
                // otherwise 409 while that one is still running or never completed.
                if (exists)
                {
                    accepted = job.Accepted;
                }
                else if (Jobs.Count < 512)
                {
                    job = new PrintJob();
                    Jobs.Add(requestId, job);
                }
            }
            if (exists)
            {
                WriteHttpResponse(stream, accepted ? 200 : 409, accepted ? "OK" : "Conflict", origin, new { ok = accepted, error = accepted ? null : "Проверьте очередь: предыдущий запрос ещё обрабатывается." });
                return;
            }
            // job is still null only when the id was new and the table already held 512 entries.
            if (job == null)
            {
                WriteHttpResponse(stream, 503, "Service Unavailable", origin, new { ok = false, error = "Очередь агента переполнена." });
                return;
            }
            // The printer name must exactly match an installed printer before anything is sent.
            if (!InstalledPrinters().Contains(payload.printer))
            {
                WriteHttpResponse(stream, 400, "Bad Request", origin, new { ok = false, error = "Выбранный принтер недоступен." });
                return;
            }
            // Runs outside the lock so a slow printer does not block other requests; if it throws,
            // the entry stays unaccepted and the caller receives 500.
            PrintBitmap(payload.printer, png);
            lock (JobLock) job.Accepted = true;
            WriteHttpResponse(stream, 200, "OK", origin, new { ok = true });
        }

        /// <summary>
        /// Accepts only bytes that begin with a fixed 16-byte prefix and carry the expected width
        /// and height at offsets 16 and 20.
        /// </summary>
        private static bool IsLabelPng(byte[] bytes)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
            // At least 33 bytes guarantees the reads up to index 23 stay in range.
            if (bytes.Length < 33) return false;
            for (int i = 0; i < signature.Length; i++) if (bytes[i] != signature[i]) return false;
            return ReadPngInteger(bytes, 16) == PNG_WIDTH && ReadPngInteger(bytes, 20) == PNG_HEIGHT;
        }
        /// <summary>
        /// Reads four bytes as a big-endian integer; for example bytes 0, 0, 2, 173 give 2 × 256 +
        /// 173 = 685.
        /// </summary>
        private static int ReadPngInteger(byte[] bytes, int start)
        {
            return (bytes[start] << 24) | (bytes[start + 1] << 16) | (bytes[start + 2] << 8) | bytes[start + 3];
        }

        /// <summary>
        /// Reads a single HTTP/1.1 request with a 4-second overall deadline; returns false on
        /// disconnect, timeout, oversized headers, duplicate headers, chunked bodies or a bad
        /// Content-Length.
        /// </summary>
        private static bool ReadHttpRequest(NetworkStream stream, out string method, out string path, out Dictionary<string, string> headers, out byte[] body)
        {
            method = "";
            path = "/";
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            body = new byte[0];
            Stopwatch deadline = Stopwatch.StartNew();
            using (MemoryStream rawStream = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int headerEnd = -1;
                // Reads up to 8 KB at a time until the blank line ending the headers appears in
                // the accumulated bytes.
                while (headerEnd < 0)
                {
                    int readCount = stream.Read(buffer, 0, buffer.Length);
                    if (readCount <= 0) return false;
                    rawStream.Write(buffer, 0, readCount);
                    // The whole buffer is rescanned after each read so a terminator split across
                    // two reads is still found.
                    byte[] current = rawStream.ToArray();
                    headerEnd = FindHeaderEnd(current);
                    // Gives up once more than 8192 bytes have arrived with no header terminator.
                    if (deadline.ElapsedMilliseconds > 4000 || (current.Length > 8192 && headerEnd < 0)) return false;
                }
                // Headers may end in a later chunk past the 8192-byte mark, so the end position is
                // checked again here.
                if (headerEnd > 8192) return false;
                byte[] raw = rawStream.ToArray();
                string head = Encoding.ASCII.GetString(raw, 0, headerEnd);
                string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length == 0) return false;
                string[] requestLine = lines[0].Split(' ');
                if (requestLine.Length < 2) return false;
                method = requestLine[0].ToUpperInvariant();
                // The query string is dropped, so "/health?x=1" routes as "/health".
                path = requestLine[1].Split('?')[0];
                for (int i = 1; i < lines.Length; i++)
                {
                    int colon = lines[i].IndexOf(':');
                    // Lines without a colon, or starting with one, are ignored rather than
                    // rejected.
                    if (colon > 0)
                    {
                        string name = lines[i].Substring(0, colon).Trim();
                        // A repeated header name, compared case-insensitively, rejects the whole
                        // request instead of choosing one value.
                        if (headers.ContainsKey(name)) return false;
                        headers.Add(name, lines[i].Substring(colon + 1).Trim());
                    }
                }
                int contentLength = 0;
                // No Content-Length means an empty body; Transfer-Encoding is refused outright
                // because only fixed-length bodies are read.
                if (headers.ContainsKey("Transfer-Encoding") || (headers.ContainsKey("Content-Length") && (!int.TryParse(headers["Content-Length"], out contentLength) || contentLength < 0 || contentLength > MAX_BODY_BYTES))) return false;
                // The body starts after the four CRLFCRLF bytes at headerEnd.
                int bodyStart = headerEnd + 4;
                int alreadyRead = raw.Length - bodyStart;
                if (contentLength > 0)
                {
                    body = new byte[contentLength];
                    // Bytes already read past the headers are copied first; any bytes beyond
                    // Content-Length are discarded.
                    int initialCount = Math.Min(alreadyRead, contentLength);
                    if (initialCount > 0) Buffer.BlockCopy(raw, bodyStart, body, 0, initialCount);
                    int offset = initialCount;
                    while (offset < contentLength)
                    {
                        int readCount = stream.Read(body, offset, contentLength - offset);
                        // The same deadline started before reading the headers also bounds the
                        // body read.
                        if (readCount <= 0 || deadline.ElapsedMilliseconds > 4000) return false;
                        offset += readCount;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the index of the first CR LF CR LF sequence, or -1; buffers shorter than four
        /// bytes return -1.
        /// </summary>
        private static int FindHeaderEnd(byte[] bytes)
        {
            for (int i = 0; i <= bytes.Length - 4; i++)
            {
                if (bytes[i] == 13 && bytes[i + 1] == 10 && bytes[i + 2] == 13 && bytes[i + 3] == 10) return i;
            }
            return -1;
        }

        /// <summary>
        /// Serializes response to JSON (empty body when null), then writes status line, headers and
        /// body and flushes.
        /// </summary>
        private static void WriteHttpResponse(
            NetworkStream stream, int code, string status, string origin, object response)
        {
            byte[] body = Encoding.UTF8.GetBytes(response == null ? "" : new JavaScriptSerializer().Serialize(response));
            StringBuilder headBuilder = new StringBuilder();
            headBuilder.AppendFormat("HTTP/1.1 {0} {1}\r\n", code, status);

            // CORS headers, including the private-network allowance, are added only for the
            // allowed origin.
            if (IsAllowedOrigin(origin))
            {
                headBuilder.AppendFormat("Access-Control-Allow-Origin: {0}\r\n", origin);
                headBuilder.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                headBuilder.Append("Access-Control-Allow-Headers: Content-Type, X-Print-Token\r\n");
                headBuilder.Append("Access-Control-Allow-Private-Network: true\r\n");
            }
            headBuilder.Append("Vary: Origin\r\n");
            headBuilder.Append("Cache-Control: no-store\r\n");
            headBuilder.Append("X-Content-Type-Options: nosniff\r\n");
            headBuilder.Append("Content-Type: application/json; charset=utf-8\r\n");
            headBuilder.AppendFormat("Content-Length: {0}\r\n", body.Length);
            // Every response closes the connection, so HandleClient handles exactly one request
            // per connection.
            headBuilder.Append("Connection: close\r\n\r\n");

            byte[] head = Encoding.ASCII.GetBytes(headBuilder.ToString());
            stream.Write(head, 0, head.Length);
            if (body.Length > 0) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Prints one page at 58×40 mm on the named printer, stretching the image over the whole
        /// page with no margins.
        /// </summary>
        private static void PrintBitmap(string printerName, byte[] pngBytes)
        {
            using (MemoryStream ms = new MemoryStream(pngBytes))
            using (Image img = Image.FromStream(ms, false, true))
            {
                const float widthMm  = 58f;
                const float heightMm = 40f;
                // Paper sizes are in hundredths of an inch: 58 / 25.4 × 100 = 228.3 becomes 228,
                // and 40 gives 157.
                int widthHundredths  = (int)Math.Round(widthMm  / 25.4 * 100.0);
                int heightHundredths = (int)Math.Round(heightMm / 25.4 * 100.0);

                PrintDocument pd = new PrintDocument();
                try
                {
                    pd.DocumentName = "KIZ 58x40";
                    pd.PrintController = new StandardPrintController(); // без спулерного UI-диалога
                    pd.PrinterSettings.PrinterName = printerName;
                    if (!pd.PrinterSettings.IsValid)
                        throw new Exception("Принтер не найден: " + pd.PrinterSettings.PrinterName);
                    pd.PrinterSettings.Copies = 1;

                    pd.DefaultPageSettings.PaperSize =
                        new PaperSize("Label58x40", widthHundredths, heightHundredths);
                    pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    // With OriginAtMargins false and zero margins, drawing at (0,0) starts at the
                    // page's printable origin.
                    pd.OriginAtMargins = false;

                    pd.PrintPage += (s, e) =>
                    {
                        // Nearest-neighbour sampling without smoothing keeps pixel edges hard when
                        // the image is scaled to the page.
                        e.Graphics.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        e.Graphics.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        e.Graphics.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.None;
                        // Uses the default page units of hundredths of an inch, so the 685×472
                        // image fills the 228×157 page.
                        e.Graphics.DrawImage(img, new Rectangle(0, 0, widthHundredths, heightHundredths));
                        e.HasMorePages = false;
                    };

                    pd.Print();
                }
                finally { pd.Dispose(); }
            }
        }
    }
}
