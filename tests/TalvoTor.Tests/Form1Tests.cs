/*
 * Drives a real Form1 and its embedded browser control to check window titles, restored window
 * bounds, the launch file, developer tools, the page bridge's permission levels and saving files
 * to Downloads. Each test gets a fresh form that Dispose frees. The assembly attribute runs the
 * tests one at a time, since they share static Cef.Settings, the saved window bounds and the
 * user's Downloads folder.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvoTor.Tests {
    public class Form1Tests : IDisposable {
        private readonly Form1 form = new Form1();

        /// <summary>
        /// The browser is expected to be the form's first control.
        /// </summary>
        private ChromiumWebBrowser Browser { get { return (ChromiumWebBrowser)this.form.Controls[0]; } }

        /// <summary>
        /// This is the object the form registers under "TalvoTor", taken here as a page script
        /// would reach it.
        /// </summary>
        private HostScriptingObject Page { get { return (HostScriptingObject)this.Browser.JavascriptObjectRepository.Objects["TalvoTor"]; } }

        public void Dispose() {
            this.form.Dispose();
        }

        private Exception Refusal(string method, string args) {
            // MethodInfo.Invoke wraps a thrown exception in TargetInvocationException, so the
            // chain is unwound to reach the real cause.
            var x = Record.Exception(() => this.Page.Invoke(method, args));
            while (x.InnerException != null) x = x.InnerException;
            return x;
        }

        private void ChooseSystemMenuItem(int id) {
            // Builds a window message for the form's handle with id as its parameter.
            var m = Message.Create(this.form.Handle, 0x112, (IntPtr)id, IntPtr.Zero);
            // Calling the non-public WndProc directly handles the command at once, without a real
            // menu.
            typeof(Form1).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.form, new object[] { m });
        }

        [Fact]
        public void StartShowsTheSplashAndTheStartPage() {
            // Showing the form creates the browser's handle, which loads the start page and raises
            // TitleChanged.
            this.form.Show();
            Assert.Equal("Start - TalvoTor", this.form.Text);
            Assert.Equal(this.form.Host.GetSystemUrl("pages/index.html"), this.form.Url);
            Assert.NotNull(this.form.BackgroundImage);
            // The user agent must end with the client name and the version that GetVersion
            // reports.
            Assert.EndsWith("UMA-W7/" + this.form.Host.GetVersion(null)["version"], Cef.Settings.UserAgent);

            var page = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
            // A file page with an empty title is expected to leave the window title as the bare
            // "TalvoTor".
            File.WriteAllText(page, "<html><title></title></html>");
            this.form.Navigate(new Uri(page).ToString());
            // Loading reads the file at once, so it can be deleted right after Navigate.
            File.Delete(page);
            Assert.Equal("TalvoTor", this.form.Text);
        }

        [Fact]
        public void WindowPlaceAndSizeComeBackAtTheNextStart() {
            this.form.Show();
            this.form.Bounds = new Rectangle(100, 80, 700, 500);
            this.form.Close();
            using (var next = new Form1()) {
                var restored = Rectangle.Empty;
                // The bounds are captured at Load, before anything else can move or resize the new
                // window.
                next.Load += (s, e) => restored = next.Bounds;
                next.Show();
                Assert.Equal(new Rectangle(100, 80, 700, 500), restored);
            }
        }

        [Fact]
        public void TheLaunchFileSetsTheAppAndItsChangeReturnsToTheStartPage() {
            var file = Path.GetTempFileName();
            try {
                File.WriteAllText(file, "{\"activeapp\": {\"url\": \"https://example.org/a\"}, \"count\": 1}");
                this.form.StartLaunchWatcher(file);
                // The number property is dropped because only object values are kept.
                Assert.Equal(new[] { "activeapp" }, this.form.Host.Properties.Keys);
                this.form.Show();
                this.form.Navigate("https://example.org/a");
                File.WriteAllText(file, "{\"activeapp\": {\"url\": \"https://example.org/b\"}}");
                var watch = Stopwatch.StartNew();
                // The watcher reports the change asynchronously, so the loop keeps the message
                // queue running for up to ten seconds until the start page title appears.
                while (this.form.Text != "Start - TalvoTor" && watch.ElapsedMilliseconds < 10000) {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal("Start - TalvoTor", this.form.Text);
                Assert.Equal("https://example.org/b", (string)this.form.Host.Properties["activeapp"]["url"]);
            } finally {
                File.Delete(file);
            }
        }

        [Fact]
        public void TheChromiumSwitchKeepsDevToolsOnTheStartPage() {
            // DebugMode must be set before Show for the form to add developer tools when it loads.
            this.form.DebugMode = true;
            this.form.Show();
            Assert.True((bool)typeof(Form1).GetField("_addedDevTools", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form));
            this.ChooseSystemMenuItem(1);
            this.form.NavigateToStart();
            // In debug mode, developer tools stay open after returning to the start page; compare
            // the next test, where they close.
            Assert.True(this.Browser.DevToolsShown);
        }

        [Fact]
        public void TheStartPageOpensAChromiumAppWithDevTools() {
            this.form.Show();
            this.Page.Invoke("ShowWebView", null);
            Assert.Equal(DockStyle.Fill, this.Browser.Dock);
            var app = new JObject { ["url"] = "https://example.org/", ["chromium"] = true };
            // The app arrives as JSON text with an extra chromium flag, which must be stored
            // unchanged as activeapp.
            this.Page.Invoke("Navigate", app.ToString());
            Assert.Equal("https://example.org/", this.form.Url);
            Assert.Equal(app, this.form.Host.Properties["activeapp"]);
            this.ChooseSystemMenuItem(1);
            Assert.True(this.Browser.DevToolsShown);
            this.form.NavigateToStart();
            Assert.False(this.Browser.DevToolsShown);
            this.Page.Invoke("HideWebView", null);
            Assert.False(this.Browser.Visible);
        }

        [Fact]
        public void PagesReachTheHostWholeOrInPieces() {
            this.form.Show();
            var version = JObject.Parse(this.Page.Invoke("GetVersion", null));
            Assert.Equal("UMA-W7", (string)version["client"]);
            Assert.False(string.IsNullOrEmpty((string)version["version"]));
            // Passing false updates the properties without navigating away.
            this.form.Host.ProcessStartArgs(JObject.Parse("{\"activeapp\": {\"url\": \"https://example.org/\"}}"), false);
            // The argument text arrives in two pieces under the same key, 7. Each piece must be
            // accepted.
            Assert.True(this.Page.StreamArgs("{\"name\": \"act", 7));
            Assert.True(this.Page.StreamArgs("iveapp\"}", 7));
            var whole = this.Page.Invoke("GetProperty", "{\"name\": \"activeapp\"}");
            Assert.Contains("https://example.org/", whole);
            // The pieced-together arguments must produce the same answer as a single whole-text
            // call.
            Assert.Equal(whole, this.Page.InvokeArgs("GetProperty", 7));
        }

        [Fact]
        public void PagesCallOnlyWhatTheirPlaceAllows() {
            this.form.Show();
            // An outside address gets the External level.
            this.form.Navigate("https://example.org/");
            Assert.NotNull(this.Page.Invoke("GetVersion", null));
            Assert.IsType<UnauthorizedAccessException>(this.Refusal("Navigate", "{\"url\": \"https://example.org/\"}"));
            // It is refused before "{}" is ever decoded as file data.
            Assert.IsType<UnauthorizedAccessException>(this.Refusal("SaveFile", "{}"));
            Assert.IsType<MissingMethodException>(this.Refusal("Unknown", null));
            // A page under the app-data root gets the Cloud level, which is still below what
            // GetProperty requires.
            this.form.Navigate(this.form.Host.GetAppDataUrlRoot() + "/app/index.html");
            Assert.IsType<UnauthorizedAccessException>(this.Refusal("GetProperty", "{\"name\": \"activeapp\"}"));
        }

        [Fact]
        public void CloudPagesSaveAndOpenFilesInDownloads() {
            // A unique app name makes the Downloads folder new, so the finally block can remove it
            // completely.
            var app = "test-" + Guid.NewGuid().ToString("N");
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TalvoTor", app);
            // The byte 250 checks that binary data survives the base64 round trip.
            var data = new byte[] { 0, 1, 2, 250 };
            try {
                this.form.Show();
                this.form.Navigate(this.form.Host.GetAppDataUrlRoot() + "/app/index.html");
                var file = new JObject { ["appName"] = app, ["userName"] = "ann", ["fileName"] = "notes.bin" };
                var answer = this.Page.Invoke("SaveFile", new JObject(file) { ["data"] = Convert.ToBase64String(data) }.ToString());
                Assert.Equal("notes.bin", (string)JObject.Parse(answer)["fileName"]);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "ann", "notes.bin")));
                // Opening the saved file is expected to fail with Win32Exception, while a missing
                // file name gives a null answer.
                Assert.IsType<Win32Exception>(this.Refusal("OpenFile", file.ToString()));
                file["fileName"] = "missing.bin";
                Assert.Null(this.Page.Invoke("OpenFile", file.ToString()));
            } finally {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Records the address instead of starting a browser, so link handling can be checked.
        /// </summary>
        private class RecordingHost : W7Host {
            public string Opened;

            public RecordingHost(IWebView webView) : base(webView) { }

            public override void OpenExternalBrowser(string url) {
                this.Opened = url;
            }
        }

        [Fact]
        public async Task LinksGoToTheUsersBrowser() {
            Assert.IsType<RequestHandler>(this.Browser.RequestHandler);
            var host = new RecordingHost(this.form);
            Assert.True(new RequestHandler(host).OnOpenUrlFromTab(this.Browser, null, null, "https://example.org/tab", WindowOpenDisposition.NewForegroundTab, true));
            Assert.Equal("https://example.org/tab", host.Opened);
            // From an app-data address the call gets Cloud level and reaches the overridden string
            // overload.
            await host.Invoke("OpenExternalBrowser", new JObject { ["url"] = "https://example.org/api" }, host.GetAppDataUrlRoot() + "/app");
            Assert.Equal("https://example.org/api", host.Opened);
        }
    }
}
