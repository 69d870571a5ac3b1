/*
 * Declares what a host needs from an embedded web view: exchanging callback data by id and JSON,
 * running page functions, navigating, titling and showing or hiding.
 */
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace TalvoTor
{
	public partial interface IWebView
	{
		HostBase Host { get; set; }

		Task<string> ReadArgumentsFromWebView(string callbackId);
		void ExecuteCallbackInWebView(string callbackId, JObject result);
		void ExecuteFunctionInWebView(string method, JObject result);
		void NavigateToStart();
		void Navigate(string url);
		void UpdateTitle(string title);

		void ShowWebView();
		void HideWebView();

		string Url { get; }
	}
}
