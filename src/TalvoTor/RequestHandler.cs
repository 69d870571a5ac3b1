/*
 * Sends each link a page tries to open in a tab or window to the host's external browser.
 */
using CefSharp;

namespace TalvoTor {
    public class RequestHandler : IRequestHandler {
        private HostBase _host;

        public RequestHandler(HostBase host) {
            this._host = host;
        }

        public bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture) {
            this._host.OpenExternalBrowser(targetUrl);
            // Returning true tells the browser the request is handled, so it opens nothing itself.
            return true;
        }
    }
}
