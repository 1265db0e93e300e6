/*
 * Shows the product version, CompanyKey and OSLib.LicType. It returns Yes for a new activation, OK
 * for refresh and Cancel for close. CompanyKey and OSLib must be set before showing, because
 * OnLoad reads them.
 */
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// Produktinformation OptiServer - Firmendaten für cobra; Tag = true, wenn die Aktivierung neu gelesen werden soll
    /// </summary>
    public class FormProduktInfo : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.Label lblInfo = new System.Windows.Forms.Label { Left = 12, Top = 12, Width = 400, Height = 80 };
        public string CompanyKey { get; set; }
        public OptiServerLib OSLib { get; set; }

        public FormProduktInfo()
        {
            Text = "Produktinfo";
            // Tag holds a bool: false unless the refresh button was clicked, so the caller can
            // check whether the activation should be read again.
            Tag = false;
            ClientSize = new System.Drawing.Size(424, 136);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            System.Windows.Forms.Button btnReg = new System.Windows.Forms.Button { Text = "Neu freischalten", Left = 12, Top = 100, Width = 128, DialogResult = System.Windows.Forms.DialogResult.Yes };
            System.Windows.Forms.Button btnRefresh = new System.Windows.Forms.Button { Text = "Aktualisieren", Left = 148, Top = 100, Width = 128, DialogResult = System.Windows.Forms.DialogResult.OK };
            System.Windows.Forms.Button btnClose = new System.Windows.Forms.Button { Text = "Schließen", Left = 284, Top = 100, Width = 128, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            btnRefresh.Click += (s, e) => Tag = true;
            Controls.AddRange(new System.Windows.Forms.Control[] { lblInfo, btnReg, btnRefresh, btnClose });
            CancelButton = btnClose;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // The version shown is that of the assembly containing this form.
            lblInfo.Text = "OptiServer - Firmendaten für cobra\nVersion " + GetType().Assembly.GetName().Version + "\nFirmenschlüssel: " + CompanyKey + "\nLizenz: " + OSLib.LicType;
        }
    }
}
