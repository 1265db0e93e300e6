/*
 * Dialog that collects a list name, a list type and the fields to send for an OptiServer list
 * upload. After OK the caller reads ListName, ListType and GetOSSettings, which match the name,
 * type and settings arguments of SetUpload. OSLib must be set before the dialog is shown, because
 * OnLoad reads its CobraVersion to decide whether the block-list choice is offered.
 */
using System.Collections.Generic;
using System.Linq;
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// OptiServer - Eigenliste/Sperrliste abgleichen: Name, Art und Felder der Liste
    /// </summary>
    public class FormOSDataExport : System.Windows.Forms.Form
    {
        /// <summary>
        /// The order must match the checkbox items added in the constructor, because GetOSSettings
        /// maps checked indices into this array. For example, checking Straße and Ort gives street
        /// and place. Every entry must also be a key of OptiServerLib.UploadFields, or SetUpload
        /// throws.
        /// </summary>
        private static readonly string[] Fields = { "company-name", "street", "postcode", "place" };
        private readonly System.Windows.Forms.TextBox txtName = new System.Windows.Forms.TextBox { Left = 100, Top = 12, Width = 272 };
        private readonly System.Windows.Forms.ComboBox cmbType = new System.Windows.Forms.ComboBox { Left = 100, Top = 40, Width = 272, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        private readonly System.Windows.Forms.CheckedListBox lstFields = new System.Windows.Forms.CheckedListBox { Left = 100, Top = 68, Width = 272, Height = 72, CheckOnClick = true };
        public OptiServerLib OSLib { get; set; }
        public string ListName { get { return txtName.Text.Trim(); } }
        /// <summary>
        /// Index 1 is the Sperrliste entry, which exists only from version 19; every other index
        /// gives Eigen.
        /// </summary>
        public string ListType { get { return cmbType.SelectedIndex == 1 ? "Sperr" : "Eigen"; } }
        public List<string> GetOSSettings { get { return lstFields.CheckedIndices.Cast<int>().Select(i => Fields[i]).ToList(); } }

        public FormOSDataExport()
        {
            Text = "OptiServer - Liste abgleichen";
            ClientSize = new System.Drawing.Size(384, 184);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            foreach (string field in new[] { "Firmenname", "Straße", "PLZ", "Ort" })
                lstFields.Items.Add(field, true);
            // The OK button has no DialogResult of its own. Its Click handler decides, so an empty
            // name keeps the dialog open.
            System.Windows.Forms.Button btnOK = new System.Windows.Forms.Button { Text = "Abgleichen", Left = 216, Top = 150 };
            System.Windows.Forms.Button btnCancel = new System.Windows.Forms.Button { Text = "Abbrechen", Left = 297, Top = 150, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            btnOK.Click += (s, e) =>
            {
                // ListName is trimmed, so a name of only spaces also counts as empty.
                if (ListName == "")
                    System.Windows.Forms.MessageBox.Show("Bitte geben Sie einen Namen für die Liste ein!", Text);
                else
                    DialogResult = System.Windows.Forms.DialogResult.OK;
            };
            Controls.Add(new System.Windows.Forms.Label { Text = "Name:", Left = 12, Top = 15, AutoSize = true });
            Controls.Add(new System.Windows.Forms.Label { Text = "Liste:", Left = 12, Top = 43, AutoSize = true });
            Controls.Add(new System.Windows.Forms.Label { Text = "Felder:", Left = 12, Top = 71, AutoSize = true });
            Controls.AddRange(new System.Windows.Forms.Control[] { txtName, cmbType, lstFields, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            //die cobra-Sperrliste gibt es ab Version 19
            cmbType.Items.Add("Eigenliste (Recherche)");
            if (OSLib.CobraVersion >= 19)
                cmbType.Items.Add("Sperrliste");
            // Selecting the first entry makes Eigen the default when the user changes nothing.
            cmbType.SelectedIndex = 0;
        }
    }
}
