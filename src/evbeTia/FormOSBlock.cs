/*
 * Modal dialog that shows Header with the counts CountAll and CountNew and returns the user's
 * choice as Yes, No or Cancel. The caller must set all three properties before ShowDialog, because
 * the label text is built once in OnLoad and later changes are not shown.
 */
namespace evbeTia
{
    /// <summary>
    /// OptiServer Werbeverweigerer: alle (Yes) oder nur neue (No) in die Recherche übernehmen
    /// </summary>
    public class FormOSBlock : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.Label lblInfo = new System.Windows.Forms.Label { Left = 12, Top = 12, Width = 360, Height = 80 };
        public string Header { get; set; }
        public int CountAll { get; set; }
        public int CountNew { get; set; }

        public FormOSBlock()
        {
            Text = "OptiServer Werbeverweigerer";
            ClientSize = new System.Drawing.Size(384, 136);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            System.Windows.Forms.Button btnAll = new System.Windows.Forms.Button { Text = "Alle", Left = 12, Top = 100, Width = 112, DialogResult = System.Windows.Forms.DialogResult.Yes };
            System.Windows.Forms.Button btnNew = new System.Windows.Forms.Button { Text = "Nur neue", Left = 136, Top = 100, Width = 112, DialogResult = System.Windows.Forms.DialogResult.No };
            System.Windows.Forms.Button btnCancel = new System.Windows.Forms.Button { Text = "Abbrechen", Left = 260, Top = 100, Width = 112, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            Controls.AddRange(new System.Windows.Forms.Control[] { lblInfo, btnAll, btnNew, btnCancel });
            // Escape closes the dialog with Cancel. There is no AcceptButton, so Enter only
            // presses the focused button.
            CancelButton = btnCancel;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // CountAll and CountNew are shown as given; they are not checked against each other
            // here.
            lblInfo.Text = Header + "\n\nWerbeverweigerer in cobra: " + CountAll + "\ndavon neu: " + CountNew + "\n\nWelche Adressen sollen in die Recherche?";
        }
    }
}
