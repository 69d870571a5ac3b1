// Stand-in for CefSharp, the Chromium browser control, which no registry serves and which cannot run under Mono.
// It holds only what TalvoTor calls, under CefSharp's names. It has no Chromium and runs no script: loading a page
// (the first address when the control's handle is made, then each LoadUrl) sets the frame's Url and raises
// TitleChanged with the <title> of a file page, else with its address; scripts sent to the frame are kept in order
// in Frame.Scripts; registered objects are kept by name in JavascriptObjectRepository.Objects, where a caller takes
// them as a page would; the control paints the address it shows.
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp {
    public class CefSettings {
        public string UserAgent { get; set; }
    }

    public static class Cef {
        public static CefSettings Settings { get; private set; }

        /// <summary>
        /// Empty here, while CefSharp enables high-DPI awareness for the process.
        /// </summary>
        public static void EnableHighDPISupport() { }

        /// <summary>
        /// Only keeps the settings and always reports success, whereas CefSharp starts Chromium
        /// here and can return false.
        /// </summary>
        public static bool Initialize(CefSettings settings) {
            Settings = settings;
            return true;
        }
    }

    public interface IWebBrowser { }

    public interface IBrowser { }

    public interface IFrame { }

    public enum WindowOpenDisposition { CurrentTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }

    public interface IRequestHandler {
        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
    }

    public class TitleChangedEventArgs : EventArgs {
        public TitleChangedEventArgs(string title) {
            this.Title = title;
        }

        public string Title { get; private set; }
    }

    public class BindingOptions { }

    public class JavascriptObjectRepository {
        public readonly Dictionary<string, object> Objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null) {
            this.Objects[name] = objectToBind;
        }
    }

    public class JavascriptResponse {
        public object Result { get; set; }
    }

    public class Frame : IFrame {
        private readonly ChromiumWebBrowser _browser;

        public Frame(ChromiumWebBrowser browser) {
            this._browser = browser;
        }

        public string Url { get; private set; }

        public readonly List<string> Scripts = new List<string>();

        public void LoadUrl(string url) {
            this.Url = url;
            var uri = new Uri(url);
            var title = url;
            if (uri.IsFile && File.Exists(uri.LocalPath)) {
                var m = Regex.Match(File.ReadAllText(uri.LocalPath), "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success) title = m.Groups[1].Value;
            }
            this._browser.OnLoaded(title);
        }

        public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1) {
            lock (this.Scripts) this.Scripts.Add(code);
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1) {
            lock (this.Scripts) this.Scripts.Add(script);
            return Task.FromResult(new JavascriptResponse());
        }
    }

    public static class WebBrowserExtensions {
        public static Frame GetMainFrame(this ChromiumWebBrowser browser) {
            return browser.MainFrame;
        }

        /// <summary>
        /// Only sets a flag for the tests to read, where CefSharp opens a DevTools window.
        /// </summary>
        public static void ShowDevTools(this ChromiumWebBrowser browser) {
            browser.DevToolsShown = true;
        }

        public static void CloseDevTools(this ChromiumWebBrowser browser) {
            browser.DevToolsShown = false;
        }
    }
}

namespace CefSharp.WinForms {
    public class ChromiumWebBrowser : Control, IWebBrowser {
        private readonly string _address;

        public ChromiumWebBrowser(string address) {
            this._address = address;
            this.MainFrame = new Frame(this);
            this.JavascriptObjectRepository = new JavascriptObjectRepository();
        }

        public IRequestHandler RequestHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; private set; }

        public Frame MainFrame { get; private set; }

        public bool DevToolsShown { get; set; }

        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        internal void OnLoaded(string title) {
            this.TitleChanged?.Invoke(this, new TitleChangedEventArgs(title));
            if (this.IsHandleCreated) this.BeginInvoke(new Action(this.Invalidate));
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            this.MainFrame.LoadUrl(this._address);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, this.MainFrame.Url, this.Font, this.ClientRectangle, this.ForeColor);
        }
    }
}
