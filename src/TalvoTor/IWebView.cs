/*
 * Adds to the web view contract a way to watch a launch-arguments file.
 */
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace TalvoTor {
    public partial interface IWebView {
        void StartLaunchWatcher(string path);
    }
}
