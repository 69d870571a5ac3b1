/*
 * Starts the application. It exits in favour of a running instance unless a debugger is attached.
 * It then reads command-line switches into the main form, checks for a newer release, and runs the
 * form's message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;


namespace TalvoTor {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // Makes the user's temp folder the working directory, so relative paths resolve there.
            Environment.CurrentDirectory = Path.GetTempPath();

            // We want to disable multiple instance of TalvoTor running. 
            // If debugging, we'll skip the check and launch these instances
            if (!Debugger.IsAttached) {        
                // Any process with the same name counts; when more than one is found, the first is
                // brought to the foreground and this launch returns.
                var appName = Process.GetCurrentProcess().ProcessName;

                Process[] p = Process.GetProcessesByName(appName);

                // If there is more than one instance,
                if (p.Length > 1) {
                    // Switch to other instance of the application.
                    SetForegroundWindow(p[0].MainWindowHandle);

                    return;
                }
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            var form = new Form1();
            // A debugger turns on DebugMode, which adds the DevTools menu entry once the window
            // handle exists.
            if (Debugger.IsAttached) form.DebugMode = true;

            foreach (var a in args) {
                // Accepts an optional -, / or \ prefix and an optional :value.
                // "/start:C:\launch.json" gives Name start and Val C:\launch.json, and "-chromium"
                // gives Name chromium; any other name is ignored.
                var m = Regex.Match(a, @"(-|/|\\)?(?'Name'\w+)(:(?'Val'.+))?");
                if (m.Success) {
                    var prop = m.Groups["Name"].Value;
                    var val = m.Groups["Val"].Value;
                    if (prop == "start" && !String.IsNullOrEmpty(val)) form.StartLaunchWatcher(val);
                    else if (prop == "chromium") form.DebugMode = true;
                }
            }

            // Runs before the window appears and can end the process if the user accepts an
            // update.
            CheckUpdate();

            System.Windows.Forms.Application.Run(form);
        }

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        private static string ExpandVersionSegment(Match m) {
            // Pads each number to three digits, for example "7" to "007", so that versions compare
            // correctly as text.
            return String.Format("{0:D3}", Convert.ToInt32(m.Value));
        }

        private static void CheckUpdate() {
            try {
                string currentVersion = typeof(Program).Assembly.GetName().Version.ToString();
                HttpWebRequest request = WebRequest.CreateHttp("https://downloads.example/download/talvotorforwindows7/" + currentVersion);
                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream())) {
                    var xml = reader.ReadToEnd();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);
                    XmlNodeList nodes = doc.SelectNodes("/status/newRelease");
                    foreach (XmlNode node in nodes) {
                        var latestVersion = node.Attributes["version"]?.Value;
                        if (!string.IsNullOrEmpty(latestVersion) && latestVersion != currentVersion) {
                            var latest = Regex.Replace(latestVersion, @"\d+", ExpandVersionSegment);
                            var current = Regex.Replace(currentVersion, @"\d+", ExpandVersionSegment);
                            if (latest.CompareTo(current) == 1 &&
System.Windows.Forms.MessageBox.Show(
  "Update " + latestVersion +
  " is available. Proceed to update?",
  "Update Available",
  System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes) {
  // On Yes, msiexec installs that release's package from the download site in passive mode, and
  // the current process is then killed.
  IntPtr handle = Process.Start("msiexec.exe", String.Format(" /i \"https://downloads.example/download/talvotorforwindows7/{0}/UMA_W7_Installer.msi\" /passive", latestVersion)).MainWindowHandle;
  SetForegroundWindow(handle);
  Process.GetCurrentProcess().Kill();
}
                        }
                    }
                }
            } catch (Exception) { }
        }
    }
}
