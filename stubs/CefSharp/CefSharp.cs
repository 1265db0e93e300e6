// Stand-in for the CefSharp browser (Chromium, Windows only): the dependency check and a browser
// control that loads its address over HTTP and shows the address and the page's text.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CefSharp
{
    public static class DependencyChecker
    {
        public static List<string> CheckDependencies(bool checkOptional, bool packLoadingDisabled, string path, string resourcesDirPath, string browserSubProcessPath, string localePackFile)
        {
            return new[] { browserSubProcessPath, Path.Combine(path, localePackFile) }.Where(f => !File.Exists(f)).ToList();
        }
    }
}

namespace CefSharp.WinForms
{
    /// <summary>
    /// Unlike the CefSharp control, which renders the page in Chromium, this stub downloads the
    /// address with WebClient and shows the address and the page text with tags stripped.
    /// </summary>
    public class ChromiumWebBrowser : System.Windows.Forms.TextBox
    {
        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Multiline = true;
            ReadOnly = true;
            ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            Text = address;
        }

        public string Address { get; }

        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.DownloadStringCompleted += (s, ev) =>
            {
                string page = ev.Error != null ? ev.Error.Message : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(ev.Result, "<[^>]*>", "\n"), @"\s*\n\s*", "\r\n"));
                if (IsHandleCreated)
                    BeginInvoke((System.Action)(() => Text = Address + "\r\n" + page));
            };
            client.DownloadStringAsync(new System.Uri(Address));
        }
    }
}
