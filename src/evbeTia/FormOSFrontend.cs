/*
 * Window that shows the given URL in an embedded Chromium browser filling the form. StartPosition
 * is Manual, so placement is left to the caller.
 */
using CefSharp.WinForms;

namespace evbeTia
{
    /// <summary>
    /// OptiServer - Webselektion im Browser
    /// </summary>
    public class FormOSFrontend : System.Windows.Forms.Form
    {
        public FormOSFrontend(string url)
        {
            Text = "OptiServer - Firmendaten selektieren";
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Controls.Add(new ChromiumWebBrowser(url) { Dock = System.Windows.Forms.DockStyle.Fill });
        }
    }
}
