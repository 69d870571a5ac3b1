using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace TalvoTor {
    public interface IWebView {
        string Url { get; }
        void NavigateToStart();
        void Navigate(string url);
        void ExecuteCallbackInWebView(string callBackId, JObject args);
        void ExecuteFunctionInWebView(string method, JObject args);
        Task<string> ReadArgumentsFromWebView(string callbackId);
        void StartLaunchWatcher(string path);
        void UpdateTitle(string title);
        void ShowWebView();
        void HideWebView();
    }
}
