// Stand-in for the CRM host program: reads App.config, registers the services that plug-ins
// resolve, composes the modules with MEF from Module/Extension/AddIns and shows one main window
// with the ribbon and the address grid.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Commands.Extern.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using Cobra.Common.Commands.Interfaces;
using Cobra.Common.Database.Interfaces;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.GridControls.Classes;
using Cobra.Common.GridControls.Interfaces;
using Cobra.Common.ParkedQueries.Interfaces;
using Cobra.Common.Settings.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.UserManagement;

namespace CobraHost
{
    public class Host : ISettings, IUserManagement, ICobraSystemInfo, IQueryInfo, IQueryManager, IQueryController, IRibbonContextController, IGridController
    {
        private static readonly string AddIns = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Module", "Extension", "AddIns");
        private int queryCount = -1;

        static Host()
        {
            // Plug-ins' dependencies that are asked for by name (such as their resource reader) come from the AddIns folder.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string file = Path.Combine(AddIns, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
        }

        public string UserDirctory { get; } = FullDirectory("UserDirectory");
        public string SystemDirectory { get; } = FullDirectory("SystemDirectory");
        public CobraUser CurrentUser { get; } = new CobraUser { Shortname = ConfigurationManager.AppSettings["User"] };
        public int VersionMajor { get; } = int.Parse(ConfigurationManager.AppSettings["VersionMajor"]);
        public string QueryTableName { get { return "QUERY_" + CurrentUser.Shortname; } }
        public IQueryManager QueryManager { get { return this; } }
        public bool QueryOn { get; set; }
        public object Current { get { return Window.Ribbon.SelectedTab; } }
        public MainWindow Window { get; private set; }
        public List<IExternalModule> Modules { get; private set; }

        private static string FullDirectory(string key)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[key])) + Path.DirectorySeparatorChar;
        }

        public static SqlConnection OpenDatabase()
        {
            SqlConnection conn = new SqlConnection(CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Registers the services, composes the plug-ins and builds the main window.
        /// </summary>
        public static Host Start()
        {
            // Mono continues its own socket I/O on the synchronization context current on a pool thread; a
            // dialog shown on a socket thread would leave the WinForms one there, which no thread pumps.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Host host = new Host();
            CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString = ConfigurationManager.ConnectionStrings["cobra"].ConnectionString;
            CobraMain.CobraStatusInfo.DatabaseOpen = false;
            Directory.CreateDirectory(host.UserDirctory + host.CurrentUser.Shortname);
            Directory.CreateDirectory(host.SystemDirectory);
            CobraMain.Container.Register<ISettings>(host);
            CobraMain.Container.Register<IUserManagement>(host);
            CobraMain.Container.Register<ICobraSystemInfo>(host);
            CobraMain.Container.Register<IQueryInfo>(host);
            CobraMain.Container.Register<IQueryController>(host);
            CobraMain.Container.Register<IRibbonContextController>(host);
            CobraMain.Container.Register<IGridController>(host);
            CobraMain.MainForm = host.Window = new MainWindow(host);
            host.Modules = new CompositionContainer(new DirectoryCatalog(AddIns)).GetExportedValues<IExternalModule>().ToList();
            foreach (IExternalModule module in host.Modules)
                host.Window.AddModule(module);
            return host;
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(Start().Window);
        }

        public void ResetCount()
        {
            queryCount = -1;
        }

        public void TurnQueryOn(QueryViewFlags flags)
        {
            QueryOn = true;
            Window.LoadAddresses();
        }

        public int GetQueryAddressCount()
        {
            if (!QueryOn)
                return 0;
            if (queryCount < 0)
                using (SqlConnection conn = OpenDatabase())
                    queryCount = (int)new SqlCommand("select count(*) from [" + QueryTableName + "]", conn).ExecuteScalar();
            return queryCount;
        }

        public DataSourceInfo GetDefaultDataSourceInfo(string name)
        {
            return CobraMain.CobraStatusInfo.DatabaseOpen && name == "ADDRESSES" ? new DataSourceInfo { Name = name } : null;
        }
    }

    public class MainWindow : Form
    {
        private readonly Host host;
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        private readonly ToolStripLabel status = new ToolStripLabel();
        private readonly Dictionary<ToolStripButton, ExternalCommand> buttons = new Dictionary<ToolStripButton, ExternalCommand>();
        public readonly TabControl Ribbon = new TabControl { Dock = DockStyle.Top, Height = 100 };

        public MainWindow(Host host)
        {
            this.host = host;
            Text = "cobra - Adressen";
            Size = new System.Drawing.Size(1100, 700);
            ToolStrip query = new ToolStrip { Dock = DockStyle.Bottom };
            query.Items.Add("Markierte in die Recherche", null, (s, e) => SetQuery());
            query.Items.Add("Recherche aus", null, (s, e) => { host.QueryOn = false; LoadAddresses(); });
            query.Items.Add(status);
            Controls.Add(grid);
            Controls.Add(Ribbon);
            Controls.Add(query);
            // Commands change Visible, Enabled and Caption from timer and socket threads too.
            Timer sync = new Timer { Interval = 250, Enabled = true };
            sync.Tick += (s, e) => SyncButtons();
        }

        public void AddModule(IExternalModule module)
        {
            foreach (RibbonTab tab in module.Tabs)
            {
                ToolStrip strip = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new System.Drawing.Size(32, 32) };
                foreach (RibbonGroup group in tab.Groups)
                {
                    strip.Items.Add(new ToolStripLabel(group.Caption + ":"));
                    foreach (ExternalCommand command in group.Commands)
                    {
                        ToolStripButton button = new ToolStripButton(command.Caption, command.LargeImage, (s, e) => command.Action()) { TextImageRelation = TextImageRelation.ImageAboveText, ToolTipText = command.Tooltip };
                        buttons[button] = command;
                        strip.Items.Add(button);
                    }
                    strip.Items.Add(new ToolStripSeparator());
                }
                TabPage page = new TabPage(tab.Caption);
                page.Controls.Add(strip);
                Ribbon.TabPages.Add(page);
            }
            SyncButtons();
        }

        private void SyncButtons()
        {
            foreach (KeyValuePair<ToolStripButton, ExternalCommand> pair in buttons)
            {
                pair.Key.Visible = pair.Value.Visible;
                pair.Key.Enabled = pair.Value.Enabled;
                pair.Key.Text = pair.Value.Caption;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                LoadAddresses();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Die Datenbank ist nicht erreichbar: " + ex.Message, "cobra");
            }
        }

        /// <summary>
        /// Shows ADDRESSES, or only the rows of the query table while the query is on.
        /// </summary>
        public void LoadAddresses()
        {
            DataTable table = new DataTable();
            using (SqlConnection conn = Host.OpenDatabase())
                new SqlDataAdapter("select * from ADDRESSES" + (host.QueryOn ? " where ID in (select ID from [" + host.QueryTableName + "])" : ""), conn).Fill(table);
            grid.DataSource = table;
            CobraMain.CobraStatusInfo.DatabaseOpen = true;
            status.Text = host.QueryOn ? "Recherche: " + host.GetQueryAddressCount() + " Adressen" : table.Rows.Count + " Adressen";
        }

        private void SetQuery()
        {
            using (SqlConnection conn = Host.OpenDatabase())
            {
                new SqlCommand("delete from [" + host.QueryTableName + "]", conn).ExecuteNonQuery();
                foreach (DataGridViewRow row in grid.SelectedRows)
                {
                    SqlCommand insert = new SqlCommand("insert into [" + host.QueryTableName + "] (ID) values (@id)", conn);
                    insert.Parameters.AddWithValue("@id", row.Cells["ID"].Value);
                    insert.ExecuteNonQuery();
                }
            }
            host.QueryOn = true;
            host.ResetCount();
            LoadAddresses();
        }
    }
}
