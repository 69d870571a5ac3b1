/*
 * Bridges web pages to the native host. Subclasses supply paths, URLs, and file and browser
 * actions. Invoke lets a page call any method that takes one JObject and carries
 * HostApiPermission, after comparing the page's origin with that mark. Start arguments and page
 * navigations fill the shared Properties map, which GetProperty reads back to pages.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TalvoTor
{
	public abstract class HostBase
	{
		public HostBase(IWebView webView)
		{
			WebView = webView;
			Properties = new Dictionary<string, JObject>();
		}

		public IWebView WebView { get; private set; }

		/// <summary>
		/// Keyed by top-level name from start arguments; "activeapp" is also replaced on each
		/// Navigate call.
		/// </summary>
		public Dictionary<string, JObject> Properties { get; private set; }

		public abstract string GetAppDataPath(string relativePath = "");
		public abstract string GetAppDataUrl(string relativePath);
		public abstract string GetAppDataUrlRoot();
		public abstract string GetSystemPath(string relativePath = "");
		public abstract string GetSystemUrl(string relativePath = "");
		public abstract string GetSystemUrlRoot();
		public abstract void OpenExternalBrowser(string url);
		public abstract void OpenFile(string appName, string userName, string fileName);
		public abstract Task<string> SaveFile(MemoryStream input, string appName, string userName, string fileName);

		[HostApiPermission(PermissionLevel.External)]
		public abstract JObject GetVersion(JObject args);

		public void UpdateTitle(string title)
		{
			WebView.UpdateTitle(title);
		}

		public void ProcessStartArgs(JObject args, bool running)
		{
			foreach (var property in args.Properties())
			{
				// Only object values are kept. For {"activeapp": {...}, "count": 1}, only
				// activeapp is stored. Names already present are overwritten, and the others stay.
				if (property.Value is JObject value)
					Properties[property.Name] = value;
			}
			// When the host is already running, new arguments return the view to the start page.
			if (running)
				WebView.NavigateToStart();
		}

		public async Task<JObject> Invoke(string method, JObject args, string url)
		{
			// Looking up by a single JObject parameter selects the page-facing overloads, such as
			// OpenFile(JObject), not the same-named abstract ones taking strings.
			var info = GetType().GetMethod(method, new[] { typeof(JObject) });
			// A method without the attribute is reported as missing, the same as an unknown name,
			// so pages cannot reach it.
			var permission = info == null ? null : (HostApiPermission)Attribute.GetCustomAttribute(info, typeof(HostApiPermission));
			if (permission == null)
				throw new MissingMethodException(GetType().Name, method);
			// The system root is tested first, so a URL matching both roots gets Host. Any other
			// origin is External.
			var level = url.StartsWith(GetSystemUrlRoot()) ? PermissionLevel.Host
				: url.StartsWith(GetAppDataUrlRoot()) ? PermissionLevel.Cloud
				: PermissionLevel.External;
			// A larger level is less trusted here. A page under the app-data root gets Cloud, so
			// GetProperty (Host) is refused while SaveFile (Cloud) runs. The check comes before
			// the call, so arguments are never read for a refused call.
			if (level > permission.PermissionLevel)
				throw new UnauthorizedAccessException(method + " may not be called from " + url);
			var result = info.Invoke(this, new object[] { args });
			// Async methods such as SaveFile are awaited. The others return their JObject
			// directly, which is null for the action methods.
			return result is Task<JObject> task ? await task : (JObject)result;
		}

		[HostApiPermission(PermissionLevel.Host)]
		public JObject GetProperty(JObject args)
		{
			JObject value;
			// An unknown name leaves value null, so the page gets a null answer rather than an
			// error.
			Properties.TryGetValue((string)args["name"], out value);
			return value;
		}

		[HostApiPermission(PermissionLevel.Host)]
		public JObject Navigate(JObject args)
		{
			// The whole request is stored, extra fields included, so GetProperty("activeapp")
			// later returns exactly what the page sent.
			Properties["activeapp"] = args;
			WebView.Navigate((string)args["url"]);
			return null;
		}

		[HostApiPermission(PermissionLevel.Host)]
		public JObject ShowWebView(JObject args)
		{
			WebView.ShowWebView();
			return null;
		}

		[HostApiPermission(PermissionLevel.Host)]
		public JObject HideWebView(JObject args)
		{
			WebView.HideWebView();
			return null;
		}

		[HostApiPermission(PermissionLevel.Cloud)]
		public JObject OpenExternalBrowser(JObject args)
		{
			OpenExternalBrowser((string)args["url"]);
			return null;
		}

		[HostApiPermission(PermissionLevel.Cloud)]
		public JObject OpenFile(JObject args)
		{
			OpenFile((string)args["appName"], (string)args["userName"], (string)args["fileName"]);
			return null;
		}

		[HostApiPermission(PermissionLevel.Cloud)]
		public async Task<JObject> SaveFile(JObject args)
		{
			// The page sends file contents as base64 text. The reply carries the name the subclass
			// reports for the saved file.
			var input = new MemoryStream(Convert.FromBase64String((string)args["data"]));
			var fileName = await SaveFile(input, (string)args["appName"], (string)args["userName"], (string)args["fileName"]);
			return new JObject { ["fileName"] = fileName };
		}
	}
}
