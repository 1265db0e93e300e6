/*
 * Modal dialog for entering a company key. After OK the trimmed text is in ReturnUserID; on Cancel
 * it keeps its initial value.
 */
namespace evbeTia
{
    /// <summary>
    /// OptiServer freischalten - Eingabe des Firmenschlüssels
    /// </summary>
    public class FormOSRegister : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.TextBox txtKey = new System.Windows.Forms.TextBox { Left = 12, Top = 32, Width = 360 };
        public string ReturnUserID { get; private set; } = "";

        public FormOSRegister()
        {
            Text = "OptiServer freischalten";
            ClientSize = new System.Drawing.Size(384, 100);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            System.Windows.Forms.Button btnOK = new System.Windows.Forms.Button { Text = "OK", Left = 216, Top = 64, DialogResult = System.Windows.Forms.DialogResult.OK };
            System.Windows.Forms.Button btnCancel = new System.Windows.Forms.Button { Text = "Abbrechen", Left = 297, Top = 64, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            // Click runs before the dialog closes with OK, so ReturnUserID is set by the time
            // ShowDialog returns. Enter reaches the same handler through AcceptButton.
            btnOK.Click += (s, e) => ReturnUserID = txtKey.Text.Trim();
            Controls.Add(new System.Windows.Forms.Label { Text = "Firmenschlüssel:", Left = 12, Top = 12, AutoSize = true });
            Controls.AddRange(new System.Windows.Forms.Control[] { txtKey, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }
    }
}
