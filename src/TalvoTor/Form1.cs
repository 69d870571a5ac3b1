/*
 * Hosts a Chromium browser in a WinForms window and connects it to a HostBase in both directions.
 * Page scripts call the host through the async-bound HostScriptingObject. The host calls back into
 * the page by running hostCallback or named functions in the main frame. W7Host supplies Windows
 * file locations, version data and file opening and saving. The form keeps the browser outside the
 * visible area until ShowWebView docks it, saves window bounds between runs, reacts to rewrites of
 * a launch-arguments file, and adds a DevTools item to the system menu in debug mode or for pages
 * of an active app flagged for Chromium.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace TalvoTor {
    public partial class Form1 : Form, IWebView {
        /// <summary>
        /// The host is created before InitializeComponent and InitializeChromium because the
        /// Chromium setup reads its version and its system URLs.
        /// </summary>
        public Form1() {
            Host = new W7Host(this);
            this.InitializeComponent();
            this.InitializeChromium();
        }

        public HostBase Host { get; set; }

        /// <summary>
        /// Reads the main frame's current address on each call, so it reflects whatever page is
        /// loaded at that moment.
        /// </summary>
        public string Url { get { return browser.GetMainFrame().Url; } }

        public bool DebugMode { get; set; }

        private ChromiumWebBrowser browser;

        private FileSystemWatcher _fileSystemWatcher;
        /// <summary>
        /// Last-write time of the launch file that has already been handled; OnChanged compares
        /// against it so that each distinct write is processed once.
        /// </summary>
        private DateTime _fileLastWriteTime;

        /// <summary>
        /// Cef.Initialize runs here with a user agent that ends in the host's client name and
        /// version; any failure is shown in a message box instead of ending the program.
        /// </summary>
        private void InitializeChromium() {
            try {
                Cef.EnableHighDPISupport();
                JObject v = Host.GetVersion(null);
                var settings = new CefSettings();
                settings.UserAgent = string.Format(
                    "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/63.0.3239.132 Safari/537.36 {0}/{1}", 
                    v["client"], v["version"]);

                Cef.Initialize(settings);
                // Docking stays None at first; Form1_Load places the browser outside the client
                // area, and ShowWebView later fills the form with it.
                browser = new ChromiumWebBrowser(Host.GetSystemUrl("pages/index.html")) {
                    Dock = DockStyle.None,
                    RequestHandler = new RequestHandler(Host)
                };
                
                browser.TitleChanged += this.Browser_TitleChanged;
                // Exposes the object to page scripts under the name TalvoTor with async binding,
                // so its methods return promises to the page.
                browser.JavascriptObjectRepository.Register("TalvoTor", new HostScriptingObject(Host), isAsync: true, options: null);
            } catch (Exception x) {
                MessageBox.Show(x.Message + "\n" + x.StackTrace);
            }
            this.Controls.Add(browser);
        }

        /// <summary>
        /// Forwards page title changes to the host, which decides what the window text becomes.
        /// </summary>
        private void Browser_TitleChanged(object sender, TitleChangedEventArgs e) {
            this.Host.UpdateTitle(e.Title);
        }

        public void NavigateToStart() {
            RemoveDevTools();
            this.Navigate(Host.GetSystemUrl("pages/index.html"));
        }

        /// <summary>
        /// DevTools are offered only when the address lies outside the application folder and the
        /// host's activeapp record has a true chromium flag; the start page never adds them.
        /// </summary>
        public void Navigate(string url) {
            JObject app;
            if (!url.StartsWith(Host.GetSystemUrl("")) && Host.Properties.TryGetValue("activeapp", out app) && Extensions.IsTrue(app["chromium"])) {
                AddDevTools();
            }
            browser.GetMainFrame().LoadUrl(url);
        }

        /// <summary>
        /// Calls the page function hostCallback with the id, passing the arguments either as one
        /// JSON text in a single-quoted string or as null, so the page must parse them itself. The
        /// script is not awaited.
        /// </summary>
        public void ExecuteCallbackInWebView(string callBackId, JObject args) {
            var argStr = "null";
            if (args != null) {
                // Compact JSON is escaped for a JavaScript string literal so that quotes and line
                // breaks inside values cannot end it; for {"a":1} the script becomes
                // hostCallback('id', '{\"a\":1}').
                argStr = @"'" + HttpUtility.JavaScriptStringEncode(args.ToString(Newtonsoft.Json.Formatting.None)) + "'";
            }
            browser.GetMainFrame().ExecuteJavaScriptAsync(string.Format("hostCallback('{0}', {1})", callBackId, argStr), "about:blank", 1);
        }

        /// <summary>
        /// Uses the same argument encoding as ExecuteCallbackInWebView, but calls the named global
        /// function directly.
        /// </summary>
        public void ExecuteFunctionInWebView(string method, JObject args) {
            var argStr = "null";
            if (args != null) {
                argStr = @"'" + HttpUtility.JavaScriptStringEncode(args.ToString(Newtonsoft.Json.Formatting.None)) + "'";
            }
            browser.GetMainFrame().ExecuteJavaScriptAsync(string.Format("{0}({1})", method, argStr), "about:blank", 1);
        }

        /// <summary>
        /// Runs the page's hostReadArguments for the callback id and awaits its value; the result
        /// must be a string or null, or the cast throws.
        /// </summary>
        public async Task<string> ReadArgumentsFromWebView(string callbackId) {
            return (string)(
                await browser.GetMainFrame().EvaluateScriptAsync("hostReadArguments('" + callbackId + "');", "about:blank", 1)
            ).Result;
        }

        /// <summary>
        /// Marshals onto the UI thread when called from another thread. A title of "Inbox" gives
        /// "Inbox - TalvoTor", while null or empty gives just "TalvoTor".
        /// </summary>
        public void UpdateTitle(string title) {
            var action = new Action<string>(t => {
                if (!String.IsNullOrEmpty(t)) t += " - ";
                this.Text = t + "TalvoTor";
            });
            if (this.InvokeRequired) this.Invoke(action, title);
            else action(title);
        }

        /// <summary>
        /// Watches only the file named by path inside its folder. An existing file is handled at
        /// once with false as the second argument, and later rewrites reach OnChanged, which passes
        /// true.
        /// </summary>
        public void StartLaunchWatcher(string path) {
            _fileSystemWatcher = new FileSystemWatcher {
                // We'll monitor this folder.
                Path = Path.GetDirectoryName(path),
                // We'll only monitor for these filename patterns.
                Filter = Path.GetFileName(path),
                // This field enables the FileSystemWatcher to start raising events.
                EnableRaisingEvents = true
            };

            // Sets the baseline that OnChanged compares against; a later write time differs from
            // it, so the first change is processed.
            _fileLastWriteTime = DateTime.Now;
            _fileSystemWatcher.Changed += new FileSystemEventHandler(OnChanged);

            if (File.Exists(path)) {
                this.Host.ProcessStartArgs(JObject.Parse(File.ReadAllText(path)), false);
            }
        }

        /// <summary>
        /// Runs on each Changed event from the watcher. A single save can raise several such
        /// events, and the equal last-write time turns the repeats into no-ops. Read or JSON parse
        /// failures, for example while the writer still holds the file, are dropped without notice.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e) {
            try {
                if (File.Exists(e.FullPath)) {
                    DateTime lw = File.GetLastWriteTime(e.FullPath);
                    if (_fileLastWriteTime != lw) {
                        _fileLastWriteTime = lw;
                        this.Host.ProcessStartArgs(JObject.Parse(File.ReadAllText(e.FullPath)), true);
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Docking to Fill also moves the browser back from the position set in Form1_Load.
        /// </summary>
        public void ShowWebView() {
            var action = new Action(() => { this.browser.Dock = DockStyle.Fill; });
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }

        public void HideWebView() {
            var action = new Action(() => { this.browser.Hide(); });
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }

        /// <summary>
        /// Restores the window from the saved settings. It then gives the browser the form's size
        /// and places it at the form's width and height, beyond the visible client area, until
        /// ShowWebView docks it.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e) {
            if (Properties.Settings.Default.WindowLocation != null)
                this.Location = Properties.Settings.Default.WindowLocation;

            if (Properties.Settings.Default.WindowSize != null)
                this.Size = Properties.Settings.Default.WindowSize;

            if (Properties.Settings.Default.WindowMaximized)
                this.WindowState = FormWindowState.Maximized;
            
            this.browser.Size = this.Size;
            this.browser.Location = new Point(this.Size.Width, this.Size.Height);
        }

        /// <summary>
        /// When the window is minimized or maximized, RestoreBounds holds its normal bounds, so the
        /// next launch restores those bounds and the maximized flag separately.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e) {
            if (this.WindowState == FormWindowState.Normal) {
                // save location and size if the state is normal
                Properties.Settings.Default.WindowLocation = this.Location;
                Properties.Settings.Default.WindowSize = this.Size;
            }
            else {
                // save the RestoreBounds if the form is minimized or maximized!
                Properties.Settings.Default.WindowLocation = this.RestoreBounds.Location;
                Properties.Settings.Default.WindowSize = this.RestoreBounds.Size;
            }

            // save the window state
            Properties.Settings.Default.WindowMaximized = this.WindowState == FormWindowState.Maximized;

            // don't forget this
            Properties.Settings.Default.Save();

        }

        /// <summary>
        /// Command ids for the system menu entries; WndProc matches clicks against
        /// SYSMENU_DEVTOOLS_ID, and RemoveDevTools removes both entries by id.
        /// </summary>
        private int SYSMENU_DEVTOOLS_ID = 1;
        private int SYSMENU_DEVTOOLS_SEPARATOR_ID = 2;
        // Import GetSystemMenu from user32.dll
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, String lpNewItem);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool InsertMenu(IntPtr hMenu, int uPosition, int uFlags, int uIDNewItem, String lpNewItem);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RemoveMenu(IntPtr hMenu, int uPosition, int uFlags);

        /// <summary>
        /// Win32 values: WM_SYSCOMMAND arrives when a system menu item is chosen, and MF_BYCOMMAND
        /// makes RemoveMenu read its position argument as a command id.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x112;
        private const int MF_BYCOMMAND = 0x00000000;
        private const int MF_STRING = 0x00000000;
        private const int MF_SEPARATOR = 0x00000800;

        /// <summary>
        /// True while the DevTools entries are in the system menu; it stops them from being
        /// appended twice.
        /// </summary>
        private bool _addedDevTools;

        /// <summary>
        /// DebugMode is read only when the handle is created; Program sets it right after
        /// constructing the form.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (this.DebugMode) {
                this.AddDevTools();
            }
        }

        /// <summary>
        /// Appends a separator and the DevTools item to the window's system menu on the UI thread;
        /// any further call does nothing while the entries are present.
        /// </summary>
        private void AddDevTools() {
            if (_addedDevTools) return;

            var action = new Action(() => {
                var systemMenuHandle = GetSystemMenu(this.Handle, false);
                AppendMenu(systemMenuHandle, MF_SEPARATOR, SYSMENU_DEVTOOLS_SEPARATOR_ID, String.Empty);
                AppendMenu(systemMenuHandle, MF_STRING, SYSMENU_DEVTOOLS_ID, "&DevTools…");
                this._addedDevTools = true;
            });
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }

        private void RemoveDevTools() {
            // In debug mode the entries stay; otherwise both are removed by command id and any
            // open DevTools window is closed.
            if (!_addedDevTools || DebugMode) return;

            var action = new Action(() => {
                var systemMenuHandle = GetSystemMenu(this.Handle, false);
                RemoveMenu(systemMenuHandle, SYSMENU_DEVTOOLS_SEPARATOR_ID, MF_BYCOMMAND);
                RemoveMenu(systemMenuHandle, SYSMENU_DEVTOOLS_ID, MF_BYCOMMAND);
                this._addedDevTools = false;
                this.browser.CloseDevTools();
            });
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }

        // Check if system menu containing DevTools item was clicked...
        protected override void WndProc(ref Message m) {
            // The base handling runs first, so the system command is processed normally before the
            // DevTools id is checked.
            base.WndProc(ref m);

            // A click on the DevTools entry arrives as WM_SYSCOMMAND with its command id in
            // WParam.
            if (m.Msg == WM_SYSCOMMAND && (int)m.WParam == SYSMENU_DEVTOOLS_ID) {
                this.browser.ShowDevTools();
            }
        }
    }

    /// <summary>
    /// Object that page scripts call through the TalvoTor binding; arguments and results pass
    /// between them as JSON text.
    /// </summary>
    public class HostScriptingObject {
        private HostBase _host;

        /// <summary>
        /// Partial argument strings keyed by stream id, built up by StreamArgs and taken out by
        /// InvokeArgs.
        /// </summary>
        System.Collections.Concurrent.ConcurrentDictionary<int, string> _argStreams = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();

        public HostScriptingObject(HostBase host) {
            this._host = host;
        }

        /// <summary>
        /// Parses argStr as a JSON object, where null or empty means no arguments. It then runs the
        /// host method for the current page URL, blocks until its task completes, and returns the
        /// JSON result as text or null.
        /// </summary>
        public string Invoke(string method, string argStr) {
            JObject args = null;
            if (!string.IsNullOrEmpty(argStr)) args = JObject.Parse(argStr);
            var res = this._host.Invoke(method, args, this._host.WebView.Url).Result;
            return res == null ? null : res.ToString();
        }

        /// <summary>
        /// Appends a chunk to the given stream in call order so that a long argument can arrive in
        /// pieces; the chunks {"a": and 1} sent on stream 7 join into {"a":1}.
        /// </summary>
        public bool StreamArgs(string args, int stream) {
            var val = string.Empty;
            if (this._argStreams.TryGetValue(stream, out val)) {
                val += args;
            } else {
                val = args;
            }
            this._argStreams[stream] = val;
            return true;
        }

        public string InvokeArgs(string method, int stream) {
            string args = null;

            // Removing the stream lets its id be reused; an unknown id leaves args null, so the
            // method runs with no arguments.
            this._argStreams.TryRemove(stream, out args);

            return this.Invoke(method, args);
        }
    }

    /// <summary>
    /// Windows implementation of the host's file locations, file opening and saving, and version
    /// data.
    /// </summary>
    public class W7Host : HostBase {
        public W7Host(IWebView webView) : base(webView) { }

        public override string GetAppDataPath(string relativePath = "") {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelsaLia", "TalvoTor", relativePath);
        }

        /// <summary>
        /// Returns a plain file path under the same folder as GetAppDataPath; GetAppDataUrlRoot
        /// turns the root of it into an escaped URI.
        /// </summary>
        public override string GetAppDataUrl(string relativePath) {
            return Path.Combine(GetAppDataPath(""), relativePath);
        }

        public override string GetAppDataUrlRoot() {
            return Uri.EscapeUriString(new Uri(GetAppDataUrl("")).ToString());
        }

        /// <summary>
        /// Resolves the path against the program's base folder and turns '/' into '\', so
        /// "pages/index.html" becomes pages\index.html there.
        /// </summary>
        public override string GetSystemPath(string relativePath = "") {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath.Replace('/', '\\'));
        }

        public override string GetSystemUrl(string relativePath = "") {
            return new Uri(GetSystemPath(relativePath)).ToString();
        }

        public override string GetSystemUrlRoot() {
            return Uri.EscapeUriString(new Uri(GetSystemUrl("")).ToString());
        }

        public override void OpenExternalBrowser(string url) {
            System.Diagnostics.Process.Start(url);
        }

        /// <summary>
        /// Opens a file from the per-app, per-user folder under Downloads\TalvoTor with its default
        /// program; a missing file is ignored.
        /// </summary>
        public override void OpenFile(string appName, string userName, string fileName) {
            var path = Path.Combine(KnownFolders.GetPath(KnownFolder.Downloads), "TalvoTor", appName, userName, fileName);
            if (File.Exists(path)) System.Diagnostics.Process.Start(path);
        }

        /// <summary>
        /// Creates the per-app, per-user folder if needed and writes the whole stream there,
        /// replacing any file of the same name. The task result is the file name, not the full
        /// path.
        /// </summary>
        public override Task<string> SaveFile(MemoryStream input, string appName, string userName, string fileName) {
            var path = Path.Combine(KnownFolders.GetPath(KnownFolder.Downloads), "TalvoTor", appName, userName);
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            path = Path.Combine(path, fileName);
            using (var file = File.Create(path)) {
                input.WriteTo(file);
            }
            return Task.FromResult(fileName);
        }

        public override JObject GetVersion(JObject args) {
            // Reads the product version from the running executable's file version info;
            // InitializeChromium puts the client and version values into the user agent.
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

            return new JObject { ["client"] = "UMA-W7", ["version"] = version.ProductVersion };
        }
    }
}
