/*
 * Lists the OptiServer exports in a grid and imports the selected one into the cobra addresses.
 * OSLib must be set before the form is shown. OnLoad binds the grid to GetExports, and OnShown
 * preselects the row whose ID equals ExportID. The Import button calls ImportExport and reports
 * how many companies were added.
 */
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// OptiServer - Übernahme eines Exports in die cobra-Adressen
    /// </summary>
    public class FormOSDataImport : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.DataGridView grid = new System.Windows.Forms.DataGridView
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            MultiSelect = false,
            SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,
        };
        public OptiServerLib OSLib { get; set; }
        public string ExportID { get; set; }

        public FormOSDataImport()
        {
            Text = "OptiServer - Firmendaten importieren";
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            System.Windows.Forms.Button btnImport = new System.Windows.Forms.Button { Text = "Importieren", Dock = System.Windows.Forms.DockStyle.Bottom };
            btnImport.Click += (s, e) => Import();
            Controls.Add(grid);
            Controls.Add(btnImport);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            grid.DataSource = OSLib.GetExports();
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            //den zuletzt bereitgestellten Export vorauswählen
            grid.ClearSelection();
            foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows)
                row.Selected = ((OSExports)row.DataBoundItem).ID.ToString() == ExportID;
        }

        private void Import()
        {
            // MultiSelect is off, so there is at most one selected row.
            if (grid.SelectedRows.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Bitte wählen Sie einen Export aus!", Text);
                return;
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // Runs synchronously on the UI thread, so the window is blocked until every company
            // has been checked and inserted.
            int count = OSLib.ImportExport(((OSExports)grid.SelectedRows[0].DataBoundItem).ID.ToString());
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            System.Windows.Forms.MessageBox.Show(count + " Firmen wurden in cobra übernommen.", Text);
        }
    }
}
