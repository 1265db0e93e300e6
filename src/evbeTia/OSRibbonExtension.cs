using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Cobra.Common;
using Cobra.Common.Commands.Classes;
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
using CefSharp;
using Newtonsoft.Json;
using OSUtilityLibraries;
using WebSocketSharp;

namespace evbeTia
{
    /// <summary>
    /// Exported through MEF as an IExternalModule so the host's composition can pick it up; the
    /// host reads Name and Tabs, and all other wiring happens in the constructor.
    /// </summary>
    [Export(typeof(IExternalModule))]
    public class OSRibbonExtension : IExternalModule
    {
        public FormOSFrontend cOS;                                      //OptiServer-Form (Datenselektion)
        public FormOSDataImport cOSDataImport;                          //OptiServer-Form (Datenübernahme)
        public FormOSDataExport cExp;                                   //OptiServer-Form (Eigenlistenabgleich)
        public OptiServerLib OSLib;                                     //OptiServer-Objekt                                      
        public string sOSerror;                                         //OptiServer-WebSocket-Error-String
        public string sOSopen;                                          //OptiServer-WebSocket-Open-String
        public string sOSclose;                                         //OptiServer-WebSocket-Close-String
        public IList<OSCompSimpleData> oscomp;                          //Übergabeobjekt - OptiServerLib-WebSelektion f. FormOptiServerDataImport
        public System.Timers.Timer ExportTimer;                         //Delay-Timer WSMessage export.available und export.configure
        public System.Timers.Timer BlockTimer;                          //Delay-Timer 
        private UserInfo OptiUserInfo;                                  //OptiServerUserInfo
        public RibbonTab tab;                                           //cobra-Ribbon-Tab
        public RibbonGroup OSGroup1;                                    //cobra-Ribbon-Group1
        public RibbonGroup OSGroup2;                                    //cobra-Ribbon-Group2
        private ExternalCommand RegCommand;                             //cobra-Command-Aktivierung Benutzer
        private ExternalCommand ActCommand;                             //cobra-Command-Aktivierung Benutzer ist erfolgt
        private ExternalCommand OSCommand;                              //cobra-Command-WebSelektion (FormOSFrontend)
        private ExternalCommand OSImport;                               //cobra-Command-OSImport (FormOSDataImport)
        private ExternalCommand OSExport;                               //cobra-Command-OSExport (FormOSDataExport)
        private ExternalCommand OSBlacklist;                            //cobra-Command-OSBlacklist (Werbeverweigerer)
        private readonly ExternalCommand OSProdInfo;                    //cobra-Command-Produktinformation OptiServer
        private readonly ExternalCommand OSProdHelp;                    //cobra-Command-Hilfe OptiServer
        /// <summary>
        /// Set when an 'export-available' message arrives and handed to the next new
        /// FormOSDataImport, after which ExecDataImport empties it again.
        /// </summary>
        public string sExportID = "";                                   //Customer-WS-Import/Export-ID
        private StreamWriter sw_log;                                    //Log-Datei
        public string Name { get { return "Exten1"; } }
        /// <summary>
        /// Holds the single tab built in the constructor; it is only assigned there.
        /// </summary>
        public List<RibbonTab> Tabs { get; private set; }               //cobra-Ribbons

        /// <summary>
        /// Konstruktor der Klasse
        /// </summary>
        public OSRibbonExtension()
        {            
            // One-shot 20 000 ms timer, created disabled. WebSocket handlers arm it by setting
            // Enabled, and because AutoReset is false, OnTimedEvent then reruns GetOSActivation
            // exactly once per arming.
            ExportTimer = new System.Timers.Timer(20000);
            // Hook up the Elapsed event for the timer. 
            ExportTimer.Elapsed += OnTimedEvent;
            ExportTimer.AutoReset = false;
            ExportTimer.Enabled = false;

            // Each host falls back to its built-in default only when the application config has no
            // matching appSettings key; the ?? covers a missing key, so an empty value in the
            // config is kept as is.
            OSLib = new OptiServerLib
            {
                //API-Server
                HttpHost = System.Configuration.ConfigurationManager.AppSettings["OSHttpHost"] ?? "https://deploy.optiserver.example",
                ApiHost = System.Configuration.ConfigurationManager.AppSettings["OSApiHost"] ?? "https://deploy.ws.optiserver.example",
                WSHost = System.Configuration.ConfigurationManager.AppSettings["OSWSHost"] ?? "wss://deploy.ws.optiserver.example",
                //Lizenzdatei
                LicDat = "OptiServer.lic",
                //OptiServer-Logdatei
                LogDat = "OptiServer.log",
            };
            // Every handler except WS_OnClose writes to sw_log, which is assigned further down.
            // The first WSConnect in the constructor comes after that assignment, and that order
            // must be kept.
            OSLib.WS_OnOpen += (ss, ee) =>
            {
                sOSopen = "Erfolgreich mit " + OSLib.WSHost + " verbunden";
                sw_log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ": " + sOSopen);
                sw_log.Flush();
            };
            // A socket error blocks this handler with a message box until the user confirms, and
            // only then logs the same text.
            OSLib.WS_OnError += (ss, ee) =>
            {
                sOSerror = "WebSocket-Error: " + ee.Message;
                System.Windows.Forms.MessageBox.Show(sOSerror, "OptiServer", System.Windows.Forms.MessageBoxButtons.OK);
                sw_log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ": " + sOSerror);
                sw_log.Flush();
            };
            // Logs every message by destination, then dispatches on it: the two export events go
            // to the export branch, and 'user-login' is split by whether the payload's ExternalID
            // equals this client's XClientID. Any other destination is only logged.
            OSLib.WS_OnMessage += (ss, ee, ws_mes) =>
            {
                sw_log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ": Websocket-Message: " + ws_mes.Destination);
                sw_log.Flush();
                //meldet dem anderen offenen Client auch, ob ein Export bereitsteht:
                if ((ws_mes.Destination == "export-available") || (ws_mes.Destination == "export-configure"))
                {
                    //ExportID muss hier gestasht werden, weil sie anschl. überschrieben wird!
                    if (ws_mes.Destination == "export-configure")
                    {
                        //Websocketmeldung 'export.configure' an andere Clients senden!
                        OSLib.BuildExport(ws_mes.Payload.ExportId);
                    }
                    else
                    {
                        // The id stays in sExportID until ExecDataImport creates its next form and
                        // passes it on.
                        sExportID = ws_mes.Payload.ExportId;
                        // The export's metadata is fetched only to show its Name in the prompt.
                        OSExports exp = OSLib.GetExport(sExportID);
                        System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show("'" + exp.Name + "' steht zum Download bereit!", "OptiServer-Export", System.Windows.Forms.MessageBoxButtons.OK);
                        // Once the user confirms, the selection form is closed through Invoke so
                        // the close runs on the thread that owns the form. ExportTimer is then
                        // armed to refresh the activation 20 seconds later.
                        if (dr == System.Windows.Forms.DialogResult.OK)
                        {
                            //Export nur vom OSclient holen lassen, der die Websocketmeldung 'export.available' empfängt und bestätigt!
                            cOS.Invoke(new CloseDelegate(cOS.Close));
                            ExportTimer.Enabled = true;
                        }
                    }
                }
                else if ((ws_mes.Destination == "user-login") && (ws_mes.Payload.ExternalID == OSLib.XClientID))
                {
                    // The login token becomes AuthToken first, so currJWTUser identifies the user
                    // who has just logged in for this client.
                    OSLib.AuthToken = ws_mes.Payload.Token;
                    //Prüfung das JWT vom aktuell in cobra eingestellt Benutzer und vom Benutzer der in OptiServer eingeloggt ist identisch ist
                    //ist dies nicht der Fall, wird aktuell angemeldete Nutzer am OptiServer abgemeldet und es wird kein
                    //OptiServer-Export mit evt. fremden Zugangsdaten erstellt 
                    string currJWTUser = GetJWTUser(OSLib.AuthToken);
                    //1. Backup des ApiTokens
                    string sApiTokenBackUp = OSLib.ApiToken;
                    //2. einzelne Api-Tokens in der List überprüfen / ertsmal die ungültigen Tokens entfernen
                    List<string> removeListApiToken = new List<string>();
                    // Each stored token is probed by making it the current ApiToken and asking for
                    // user info; a null answer marks it stale. Stale tokens are collected first
                    // and removed in a second loop, because removing entries inside the foreach
                    // would invalidate the enumeration.
                    foreach (string sApiToken in OSLib.ListApiToken)
                    {
                        OSLib.ApiToken = sApiToken;
                        //Benutzerinfos ziehen, wenn hier NULL kommt, ist der ApiToken nicht mehr gültig z.B. löschen aus der List, wegen OS-AbrufToken ...
                        if (OSLib.GetUserInfo() == null)
                            removeListApiToken.Add(sApiToken);
                    }
                    //3. alle Tokens entfernen die nicht gültig sind
                    foreach (string sStaleApiToken in removeListApiToken)
                    {
                        OSLib.ListApiToken.Remove(sStaleApiToken);
                    }
                    // If any token survived, the token that was current before probing is
                    // restored. If every token was stale, ApiToken is emptied, so step 4 is
                    // skipped and a new token is requested below.
                    if (OSLib.ListApiToken.Count != 0)
                        OSLib.ApiToken = sApiTokenBackUp;
                    else
                        OSLib.ApiToken = "";
                    //4. mit gültiger Liste, diese durchsuchen nach Api-Tokens deren JWT gleich dem aktuellen JWT von 'user/login' ist, nimm den ersten der gefunden wird!
                    if ((!String.IsNullOrEmpty(OSLib.ApiToken)) && (GetJWTUser(OSLib.ApiToken) != currJWTUser))
                    {
                        // The current token belongs to a different JWT user than the login, so it
                        // is dropped and the first stored token for the login user takes its
                        // place. For example, with list [A for user 7, B for user 9], login user 9
                        // and current A, ApiToken becomes B. With no match, ApiToken stays empty.
                        OSLib.ApiToken = "";
                        foreach (string apiToken in OSLib.ListApiToken)
                        {
                            if (GetJWTUser(apiToken) == currJWTUser)
                            {
                                OSLib.ApiToken = apiToken;
                                break;
                            }
                        }
                    }
                    // The login token is made ApiToken just before GetApiToken is called.
                    // GetApiToken's result then replaces it and is appended to the list, so a
                    // later login by the same user finds it in step 4.
                    if (String.IsNullOrEmpty(OSLib.ApiToken))
                    {
                        OSLib.ApiToken = ws_mes.Payload.Token;
                        OSLib.ApiToken = OSLib.GetApiToken();
                        OSLib.ListApiToken.Add(OSLib.ApiToken);
                    }
                    // Persists company key, current token and the pruned list, then re-reads the
                    // file, which also reloads OptiUserInfo and the command states. The socket is
                    // then reopened, and ExportTimer repeats the refresh after 20 seconds.
                    this.SetOSActivation(0);
                    GetOSActivation();
                    OSLib.WSClose();
                    OSLib.WSConnect();
                    // The ?. operators let the log line be written with empty names when
                    // GetUserInfo returned null during the re-read.
                    sw_log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ": Websocket-Message: Der OptiServer - User '" + OptiUserInfo?.Firstname + " " + OptiUserInfo?.Lastname + "' hat sich angemeldet!");
                    sw_log.Flush();
                    ExportTimer.Enabled = true;
                }
                else if ((ws_mes.Destination == "user-login") && (ws_mes.Payload.ExternalID != OSLib.XClientID))
                {
                    //der in cobra eingestellten OS-User wurde assinchron an andere Client eingeloggt!
                    //nur User-Info wenn JWT's unterschiedlich zw. alten und neuen Token!
                    if (GetJWTUser(OSLib.ApiToken) == GetJWTUser(ws_mes.Payload.Token))
                    {
                        //andere Nutzer               
                        System.Windows.Forms.MessageBox.Show("Der OptiServer-User '" + OptiUserInfo?.Firstname + " " + OptiUserInfo?.Lastname + "' hat sich an einem anderen Client eingeloggt!\n\nSie werden jetzt vom OptiServer abgemeldet!", "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        // Reached only when the other client's token names the same JWT user as
                        // this client's ApiToken. Each form is closed through Invoke, and only if
                        // it exists and still has a handle, because Invoke needs one.
                        if ((cOS != null) && cOS.IsHandleCreated)
                            cOS.Invoke(new CloseDelegate(cOS.Close));
                        if ((cOSDataImport != null) && cOSDataImport.IsHandleCreated)
                            cOSDataImport.Invoke(new CloseDelegate(cOSDataImport.Close));
                        if ((cExp != null) && cExp.IsHandleCreated)
                            cExp.Invoke(new CloseDelegate(cExp.Close));
                        // Clearing ApiToken and writing with type 1 leaves only the company key in
                        // the file. The following GetOSActivation therefore reads one line, shows
                        // the selection command and captions the access as not personalised.
                        OSLib.ApiToken = null;
                        OSLib.WSClose();
                        this.SetOSActivation(1);
                        GetOSActivation();
                    }
                }
            };
            // Only records the close text; unlike the other handlers it writes nothing to the log.
            OSLib.WS_OnClose += (ss, ee) =>
            {
                sOSclose = "Verbindung zu " + OSLib.WSHost + " getrennt";
            };

            // The host's major version chooses the export command's captions below and, in
            // ExecDataCompare, decides whether the blocked-list count is fetched; 19 is the
            // threshold in both places.
            var VInfo = CobraMain.Container.ResolveType<ICobraSystemInfo>();
            OSLib.CobraVersion = VInfo.VersionMajor;

            tab = new RibbonTab("OptiServer");
            OSGroup1 = new RibbonGroup("OptiServer - Firmendaten für cobra");
            OSGroup2 = new RibbonGroup("Informationen");
            //OPTI-REG
            RegCommand = new ExternalCommand
                (
                    "RegCommand",
                    "OptiServer freischalten",
                    null,
                    null,
                    Properties.Resources.os_unregister32,
                    ExecOptiReg
                );
            ActCommand = new ExternalCommand
                (
                    "ActCommand",
                    "OptiServer ist aktiviert",
                    null,
                    null,
                    Properties.Resources.os_register32,
                    ExecOptiUser
                );
            //OPTICOM
            OSCommand = new ExternalCommand
                (
                    "OSCommand",
                    "Firmendaten selektieren",
                    "Startet den OptiServer - Firmendaten für cobra",
                    null,
                    Properties.Resources.os_select32,
                    ExecOptiFind
                );
            OSImport = new ExternalCommand
                (
                    "OSImport",
                    "Firmendaten importieren",
                    "Startet den Import-Assistenten",
                    null,
                    Properties.Resources.os_download32,
                    ExecDataImport
                );
            // From version 19 on, the export command also covers the blocked list, matching the
            // count ExecDataCompare fetches for those versions.
            OSExport = new ExternalCommand
                (
                    "OSExport",
                    OSLib.CobraVersion >= 19 ? "Eigenliste/Sperrliste abgleichen" : "Eigenliste abgleichen",
                    OSLib.CobraVersion >= 19 ? "Startet den Eigenlisten/Sperrlisten-Abgleich" : "Startet den Eigenlisten-Abgleich",
                    null,
                    Properties.Resources.os_upload32,
                    ExecDataCompare
                );
            OSBlacklist = new ExternalCommand
                (
                    "OSBlacklist",
                    "OptiServer Werbeverweigerer",
                    "OptiServer-Werbeverweigerer in cobra recherchieren",
                    null,
                    Properties.Resources.stornieren32,
                    ExecBlacklist
                );
            //OPTIINFO
            OSProdInfo = new ExternalCommand
                (
                    "OSProdInfo",
                    "Produktinfo",
                    "Produktinformation zum OptiServer - Firmendaten für cobra",
                    null,
                    Properties.Resources.info32,
                    ExecProduktInfo
                );
            OSProdHelp = new ExternalCommand
                (
                    "OSProdHelp",
                    "Hilfe",
                    "Hilfe OptiServer - Firmendaten für cobra",
                    null,
                    Properties.Resources.help32,
                    ExecProduktHelp
                );
            // After each GetOSActivation call, exactly one of RegCommand and ActCommand is
            // visible: RegCommand when the file has no lines, ActCommand otherwise.
            OSGroup1.Commands.Add(RegCommand);
            OSGroup1.Commands.Add(ActCommand);
            OSGroup1.Commands.Add(OSCommand);
            OSGroup1.Commands.Add(OSImport);
            OSGroup1.Commands.Add(OSExport);
            OSGroup1.Commands.Add(OSBlacklist);
            OSGroup2.Commands.Add(OSProdInfo);
            OSGroup2.Commands.Add(OSProdHelp);
            tab.Groups.Add(OSGroup1);
            tab.Groups.Add(OSGroup2);
            Tabs = new List<RibbonTab>
            {
                tab
            };

            //Firmen-ID und ApiToken auslesen + OSWebsocket starten
            var setting = CobraMain.Container.ResolveType<ISettings>();
            var user = CobraMain.Container.ResolveType<IUserManagement>();

            // The log file is opened for appending at UserDirctory + Shortname + '\' + LogDat. It
            // stays open for the module's life, and every write to it is followed by Flush.
            sw_log = new StreamWriter(setting.UserDirctory + user.CurrentUser.Shortname + "\\" + OSLib.LogDat, true);
            // Reading the licence file here also sets the initial command states and, with two or
            // more lines, ApiToken and OptiUserInfo.
            List<string> inputDat = GetOSActivation();
            if (inputDat.Count > 0)
                OSLib.CompanyKey = inputDat[0];

            //Default-CHId prüfen und ggf. umstellen auf DEV-Server
            if (OSLib.CompanyKey == "DEV_COMPANY_KEY_PLACEHOLDER")
           {
                // One particular company key offers to switch all three hosts to the development
                // endpoints; answering No keeps the hosts set above.
                if (System.Windows.Forms.MessageBox.Show("Soll die Dev-Umgebung gestartet werden?", "Auswahl OptiServer", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
                {
                    OSLib.HttpHost = "https://dev.optiserver.example";
                    OSLib.ApiHost = "https://dev.ws.optiserver.example";
                    OSLib.WSHost = "wss://dev.ws.optiserver.example";
                }
            }

            if (inputDat.Count > 1)
            {
                OSLib.ApiToken = OSLib.AuthToken = inputDat[1];
                OSLib.WSConnect();
            }
            //gespeicherte ApiTokens in die List zum abrufen übergeben (0- Firmenkey, 1- verwendeter AbrufToken)
            for (var i = 2; i < inputDat.Count; i++)
                OSLib.ListApiToken.Add(inputDat[i]);
            OSLib.ClientKey = "";                           // damit wird immer eine Authentifizierung notwendig
            // One-second repeating timer that keeps polling in OnBlockTimedEvent until the address
            // data source is available, then switches itself off.
            BlockTimer = new System.Timers.Timer(1000);
            // Hook up the Elapsed event for the timer.
            BlockTimer.Elapsed += OnBlockTimedEvent;
            BlockTimer.AutoReset = true;
            BlockTimer.Enabled = true;

            //prüfen ob Update der extension.modul.vendor.api vorhanden ist
            OSLib.OptiUpdateCheck();
        }

        /// <summary>
        /// Returns the user id from a JWT's payload, or the text "-1" for a null or empty token, so
        /// two empty tokens compare as the same user. The middle segment is base64url: '_' and '-'
        /// are mapped back to '/' and '+', and '=' padding is added up to a multiple of four. For
        /// example, a 10-character segment gets (4 - 10 % 4) % 4 = 2 characters and a 12-character
        /// one gets 0.
        /// </summary>
        private string GetJWTUser(String token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                //JWT zerlegen, damit userid aus Payload entnommen werden kann
                var JWT = token.Split('.');
                // A token without a dot makes JWT[1] throw IndexOutOfRangeException, and a segment
                // that is not valid base64 makes Convert throw FormatException; neither is caught
                // here.
                var base64JWTPayload = JWT[1];
                var sJWTPayload = Encoding.UTF8.GetString(Convert.FromBase64String(base64JWTPayload
                      .Replace("_", "/")
                      .Replace("-", "+") +
                      new string('=', (4 - base64JWTPayload.Length % 4) % 4)));
                // Parsing the decoded JSON is left to OSLib.GetJWTInfo, and only its UserID is
                // used.
                JWTInfo jwt = OSLib.GetJWTInfo(sJWTPayload);
                return (jwt.UserID);
            }
            else 
                return ("-1");
        }

        /// <summary>
        /// SQL-Bezeichner (Tabelle/Spalte) maskiert in eckige Klammern setzen
        /// </summary>
        private static string QuoteName(string name)
        {
            // Doubling every ']' stops a name from ending the brackets early; for example, "a]b"
            // becomes "[a]]b]". Null is treated as empty and yields "[]".
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Enables the sender command unless its new state carries the StartupDisabled flag;
        /// senders that are not a CobraCommand are ignored.
        /// </summary>
        private void StateChangedHandler(object sender, CobraCommand.CobraChangedEvent e)
        {
            var cobraCommand = sender as CobraCommand;
            if (cobraCommand != null)
            {
                cobraCommand.Enabled = !e.NewState.HasFlag(CommandStates.StartupDisabled);
            }
        }

        /// <summary>
        /// OptiServer - WebSelektion für den Import von Firmendaten über das FormOSFrontend
        /// </summary>
        public void ExecOptiFind()
        {
            // Any exception in this block, including a failed dependency check, ends in the same
            // connection-error message, and the cursor is reset only on that path.
            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                string[] sToken;
                // A new form is built only when none exists or its handle is gone; otherwise the
                // existing form is brought to the front.
                if ((this.cOS == null) || !this.cOS.IsHandleCreated)
                {
                    // Element 1 of the returned array becomes AuthToken, and the socket is
                    // reconnected after the new token is set.
                    sToken = OSLib.GetAuthToken();
                    OSLib.AuthToken = sToken[1];
                    OSLib.WSClose();
                    OSLib.WSConnect();

                    // The browser runtime files are expected in Module\Extension\AddIns below the
                    // application base directory. DependencyChecker returns the names of any
                    // missing files, and a non-empty result throws, which the catch turns into the
                    // error message.
                    string cefPath = AppDomain.CurrentDomain.BaseDirectory + @"Module\Extension\AddIns";
                    var CEFresult = DependencyChecker.CheckDependencies(true, false, cefPath, cefPath, System.IO.Path.Combine(cefPath, "CefSharp.BrowserSubprocess.exe"), @"locales\en-US.pak");
                    if (CEFresult?.Count > 0)
                        throw new InvalidOperationException("Missing components:\r\n  " + string.Join("\r\n  ", CEFresult));

                    // The page URL carries the auth token and the client's XClientID as query
                    // parameters. The form matches the main window's width and left edge, starts
                    // 154 pixels below its top and is 180 pixels shorter.
                    this.cOS = new FormOSFrontend(OSLib.HttpHost + "/?authentication-token=" + OSLib.AuthToken + "&X-CLIENT-XID=" + OSLib.XClientID)
                    {
                        WindowState = System.Windows.Forms.FormWindowState.Normal,
                        Width = CobraMain.MainForm.Width,
                        Height = CobraMain.MainForm.Height - 180,
                        Top = CobraMain.MainForm.Top + 154,
                        Left = CobraMain.MainForm.Left,
                    };
                    cOS.Show();

                }
                else
                    cOS.BringToFront();
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Keine Verbindung zum OptiServer!\nBitte prüfen sie ihre Internetverbindung bzw. wenden Sie sich an den cobra-Support!", "OptiServer - Firmendaten selektieren");
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        private void SetOSActivation(int type)
        {
            var setting = CobraMain.Container.ResolveType<ISettings>();
            var user = CobraMain.Container.ResolveType<IUserManagement>();
            var userPath = setting.UserDirctory + user.CurrentUser.Shortname;
            try
            {
                StreamWriter sw = new StreamWriter(userPath + "\\" + OSLib.LicDat );
                sw.WriteLine(Encrypt.EncryptString(OSLib.CompanyKey, "LICENCE_KEY_PLACEHOLDER"));
                if (type == 0)  //schreiben bei Personalisierung, bei Deaktivierung wird nur der CompanyKey geschrieben
                {
                    if (!String.IsNullOrEmpty(OSLib.ApiToken))
                        sw.WriteLine(Encrypt.EncryptString(OSLib.ApiToken, "LICENCE_KEY_PLACEHOLDER"));
                    foreach (string str in OSLib.ListApiToken)
                    {
                        sw.WriteLine(Encrypt.EncryptString(str, "LICENCE_KEY_PLACEHOLDER"));
                    }
                }
                sw.Close();
            }
            catch (Exception e)
            {
                // A write failure is only reported; the caller carries on, and GetOSActivation
                // then reads whatever file exists.
                System.Windows.Forms.MessageBox.Show("Firmendaten-Zugang-Lizenzdsatei kann nicht geschrieben werden! (" + e.Message + ")");
            }
        }
        /// <summary>
        /// Reads the licence file, preferring the user directory and falling back to the system
        /// directory, decrypts each line, sets Visible, Enabled and Active on the ribbon commands
        /// from what it found, and returns the decrypted lines. Any read or decrypt error is
        /// swallowed and keeps the lines read so far, so a file missing in both places counts as
        /// zero lines.
        /// </summary>
        public List<string> GetOSActivation()
        {
            var setting = CobraMain.Container.ResolveType<ISettings>();
            var user = CobraMain.Container.ResolveType<IUserManagement>();
            var sysPath = setting.SystemDirectory;
            var userPath = setting.UserDirctory + user.CurrentUser.Shortname;
            string line;
            List<string> input = new List<string>();
            StreamReader sr;
            try
            {
                if (System.IO.File.Exists(userPath + "\\" + OSLib.LicDat))
                    sr = new StreamReader(userPath + "\\" + OSLib.LicDat);
                else
                    sr = new StreamReader(sysPath + "\\" + OSLib.LicDat);
                while ((line = sr.ReadLine()) != null)
                {
                    // Each line holds one value, decrypted with the same key SetOSActivation
                    // encrypts with.
                    input.Add(Encrypt.DecryptString(line, "LICENCE_KEY_PLACEHOLDER"));
                }

                sr.Close();
            }
            catch (Exception)
            {
            }

            // With no lines, only the registration command is visible.
            if (input.Count == 0)   //keine Personalisierung vorhanden, diese nicht möglich, wenn keine OS-Lizenz in cobra hinterlegt (OS-Activation)
            {
                RegCommand.Visible = RegCommand.OptiReg = RegCommand.Active = true;
                ActCommand.Visible = ActCommand.OptiReg = ActCommand.Active = false;
                OSCommand.Visible = OSCommand.OptiReg = OSCommand.Enabled = OSCommand.Active = false;
                OSImport.Visible = OSImport.OptiReg = OSImport.Active = false;
                OSExport.Visible = OSExport.OptiReg = OSExport.Active = false;
                OSBlacklist.Visible = OSBlacklist.OptiReg = OSBlacklist.Active = false;
            }
            else        //Personalisierung in cobra vorhanden, Zugriff sofort möglich & Personalisierung ist erfolgt
            {
                // A company key alone shows the selection command; the import, export and
                // blocked-list commands stay hidden until a token is present.
                RegCommand.Visible = RegCommand.OptiReg = RegCommand.Active = false;
                ActCommand.Visible = ActCommand.OptiReg = ActCommand.Active = false;

                OSCommand.Visible = OSCommand.OptiReg = OSCommand.Enabled = OSCommand.Active = true;
                OSImport.Visible = OSImport.OptiReg = OSImport.Active = false;
                OSExport.Visible = OSExport.OptiReg = OSExport.Active = false;
                OSBlacklist.Visible = OSBlacklist.OptiReg = OSBlacklist.Active = false;
                if (input.Count > 1)
                {
                    OSImport.Visible = OSImport.OptiReg = true;
                    OSImport.Enabled = OSImport.Active = false;
                    OSExport.Visible = OSExport.OptiReg = true;
                    OSExport.Enabled = OSExport.Active = false;
                    OSBlacklist.Visible = OSBlacklist.OptiReg = true;
                    OSBlacklist.Enabled = OSBlacklist.Active = false;
                    OSLib.ApiToken = input[1];
                    OptiUserInfo = OSLib.GetUserInfo();
                    OSLib.LicType = "Test";
                    if (OptiUserInfo != null)
                    {
                        // Only the first active licence is evaluated, because of the break after
                        // it. Any active licence enables export; a non-test licence also enables
                        // the blocked-list command and sets LicType to "Standard", while a test
                        // licence enables import.
                        foreach (License l in OptiUserInfo.Licenses)
                        {
                            if (l.Active)
                            {
                                //es kann immer exportiert werden, unabhängig ob Standard/Test
                                OSExport.Enabled = OSExport.Active = true;
                                if (l.Test == false)
                                {
                                    OSBlacklist.Enabled = OSBlacklist.Active = true;
                                    OSLib.LicType = "Standard";
                                }
                                else
                                    OSImport.Enabled = OSImport.Active = true;
                                // Roles are scanned in order and the first decisive one wins:
                                // ADMIN or DOWNLOADER enables import, and LOCKED disables all
                                // three data commands. For example, roles [DOWNLOADER, LOCKED]
                                // leave import enabled, while [LOCKED, ADMIN] disable all three.
                                // Other roles are skipped.
                                foreach (string role in OptiUserInfo.Roles)
                                {
                                    if ((role == "COMPANY_ROLE.ADMIN") || (role == "COMPANY_ROLE.DOWNLOADER"))
                                    {
                                        OSImport.Enabled = OSImport.Active = true;
                                        break;
                                    }
                                    else
                                    {
                                        //OptiServer-FirmendatenZugang gesperrt - keine Datennselektion möglich
                                        if (role == "COMPANY_ROLE.LOCKED")
                                        {
                                            OSExport.Enabled = OSExport.Active = false;
                                            OSBlacklist.Enabled = OSBlacklist.Active = false;
                                            OSImport.Enabled = OSImport.Active = false;
                                            break;
                                        }
                                    }
                                }
                                break;
                            }
                        }
                        // The caption names the user whenever user info came back, whether or not
                        // any licence was active.
                        ActCommand.Caption = "Zugang aktiviert (" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + ")";
                    }
                    else
                        ActCommand.Caption = "Zugang aktiviert (nicht personalisiert)";
                }
                else
                    ActCommand.Caption = "Zugang aktiviert (nicht personalisiert)";
                // Whenever the file had at least one line, the activation command ends up visible
                // and enabled.
                ActCommand.Visible = ActCommand.OptiReg = ActCommand.Enabled = ActCommand.Active = true;
            }
            return input;
        }

        /// <summary>
        /// Recherche in cobra von Werbeverweigerern - Auswertung nach aktuellen OptiServer-Sperrliste
        /// </summary>
        public void ExecBlacklist()
        {
            // The id-column mapping is set up here on first use if the block timer has not already
            // done it.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            if (String.IsNullOrEmpty(OSLib.CobraOSID))
                OSLib.SetCobraOSIDMapping();
            DataTable dtALL = new DataTable();
            DataTable dtNEW = new DataTable();
            int CountALL = 0;
            int CountNEW = 0;
            // InsertOptiBlocks fills both tables and both counts. A CountALL of -1 marks a failed
            // check that has already shown its own message, so neither branch below reacts to it.
            InsertOptiBlocks(OSLib.GetBlock(), ref dtALL, ref dtNEW, ref CountALL, ref CountNEW);
            if (CountALL > 0)
            {
                FormOSBlock form = new FormOSBlock()
                {
                    Header = "Sie haben Werbeverweigerer in ihrem Bestand!",
                    CountAll = CountALL,
                    CountNew = CountNEW
                };
                // Cancel does nothing; Yes loads every matching address, and any other result
                // loads only the new ones.
                System.Windows.Forms.DialogResult dr = form.ShowDialog();
                if (dr != System.Windows.Forms.DialogResult.Cancel)
                {
                    var QI = CobraMain.Container.ResolveType<IQueryInfo>();
                    string connectionString = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString;
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        conn.Open();

                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                        {
                            // The host's current query table is emptied and refilled by bulk copy.
                            // With no column mappings, SqlBulkCopy maps by ordinal, so the single
                            // ID column goes into the table's first column.
                            SqlCommand command = new SqlCommand("truncate table dbo." + QuoteName(QI.QueryTableName), conn);
                            command.ExecuteNonQuery();

                            bulkCopy.DestinationTableName =
                                "dbo." + QuoteName(QI.QueryTableName);
                            try
                            {
                                if (dr == System.Windows.Forms.DialogResult.Yes)
                                    bulkCopy.WriteToServer(dtALL);
                                else
                                    bulkCopy.WriteToServer(dtNEW);
                                // Every change row is marked as checked, so the next run counts as
                                // new only rows added later with osc_check 0.
                                command.CommandText = "update dbo.OptiServerChange set osc_check = 1";
                                command.ExecuteNonQuery();
                            }
                            catch (Exception) 
                            {
                                System.Windows.Forms.MessageBox.Show("Fehler bei der Recherche der Werbeverweigerer!", "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            }
                        }
                        conn.Close();
                        try
                        {
                            // After the copy, the query manager's count is reset and the query
                            // view is switched on with DefaultNoQuery; a failure here is reported
                            // separately from a copy failure.
                            var qryInfo = CobraMain.Container.ResolveType<IQueryInfo>();
                            qryInfo.QueryManager.ResetCount();
                            qryInfo.QueryManager.TurnQueryOn(QueryViewFlags.DefaultNoQuery);
                        }
                        catch (Exception e)
                        {
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            System.Windows.Forms.MessageBox.Show("Fehler beim Einschalten der Recherche\n" + e.Message, "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }
                }
            }
            else if (CountALL == 0)
                System.Windows.Forms.MessageBox.Show("Sie haben aktuell keinen Werbeverweigerer in ihrem Bestand!", "OptiServer - Recherche Werbeverweigerer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        public void ExecProduktInfo()
        {
            FormProduktInfo form = new FormProduktInfo()
            {
                CompanyKey = OSLib.CompanyKey,
            };
            form.OSLib = OSLib;
            System.Windows.Forms.DialogResult dr = form.ShowDialog();
            if (dr == System.Windows.Forms.DialogResult.Yes)
                ExecOptiReg();
            else if ((bool)form.Tag)
            {
                OSLib.ApiToken = "";
                List<string> inputDat = GetOSActivation();
                OSLib.ListApiToken.Clear();
                for (var i = 2; i < inputDat.Count; i++)
                    OSLib.ListApiToken.Add(inputDat[i]);
            }
        }

        public void ExecProduktHelp()
        {
            // Opens a compiled help file from the AddIns folder under the application base
            // directory, with the main window as owner.
            System.Windows.Forms.Help.ShowHelp(CobraMain.MainForm, AppDomain.CurrentDomain.BaseDirectory + "Module\\Extension\\AddIns\\OptiServer - Firmendaten für cobra.chm");
        }

        /// <summary>
        /// OptiServer - Zugangsinfo
        /// </summary>
        public void ExecOptiUser()
        {
            // OptiUserInfo is filled only by GetOSActivation, so it stays null until a file with a
            // token has been read and the user-info call has returned data.
            if (OptiUserInfo == null)
                System.Windows.Forms.MessageBox.Show("Der OptiServer-Zugang ist noch nicht personalisiert!");
            else
                System.Windows.Forms.MessageBox.Show("Der OptiServer-Zugang ist auf '" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + "' personalisiert!", "OptiServer - Firmendaten für cobra - User-Information", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// OptiServer - Maske zur Personalisierung von cobra
        /// </summary>
        public void ExecOptiReg()
        {
            // An empty ReturnUserID leaves everything unchanged. Otherwise the key becomes
            // CompanyKey, ClientKey is cleared as in the constructor, and element 1 of
            // GetAuthToken's result becomes AuthToken before the file is rewritten with type 0 and
            // read again.
            FormOSRegister form = new FormOSRegister();
            form.ShowDialog();
            if (form.ReturnUserID != "")
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                OSLib.CompanyKey = form.ReturnUserID;
                OSLib.ClientKey = "";
                string[] sToken = OSLib.GetAuthToken();
                OSLib.AuthToken = sToken[1];
                this.SetOSActivation(0);
                GetOSActivation();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// OptiServer - Eigen-/Sperrlistenabgleich cobra
        /// </summary>
        public void ExecDataCompare()
        {
            // The export dialog opens only when the current query has addresses or, from version
            // 19 on, the blocked list has entries; otherwise a message fitting the version is
            // shown.
            var qryCont = CobraMain.Container.ResolveType<IQueryController>();
            int cntQueryADRID = qryCont.GetQueryAddressCount();
            int cntBlacklistADRID = 0;
            if (OSLib.CobraVersion >= 19)
                cntBlacklistADRID = OSLib.GetAnzBlacklist();
            if ((cntQueryADRID > 0) || (cntBlacklistADRID > 0))
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // The form is kept in cExp so the login handler can close it when another client
                // logs in as the same user.
                cExp = new FormOSDataExport() { OSLib = this.OSLib };
                System.Windows.Forms.DialogResult dialogResult = cExp.ShowDialog();
                // OK and Yes both start the upload. A return value of 1 from SetUpload means the
                // list name is already taken; any other value is reported as success, worded by
                // whether ListType is "Eigen".
                if (dialogResult == System.Windows.Forms.DialogResult.OK || dialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    int i = OSLib.SetUpload(cExp.ListName, cExp.GetOSSettings, cExp.ListType);      //1.OsSettings 2.OS-Liste
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    if (i == 1)
                        System.Windows.Forms.MessageBox.Show("Der Name der Eigenliste ist im OptiServer bereits vergeben!\nBitte führen sie den Abgleich mit einem anderen Namen erneut durch!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    else if (cExp.ListType == "Eigen")
                        System.Windows.Forms.MessageBox.Show("Die cobra-Eigenliste wurde erfolgreich im OptiServer abgeglichen und steht nun dort zur Verfügung!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    else
                        System.Windows.Forms.MessageBox.Show("Die cobra-Sperrliste wurde erfolgreich im OptiServer abgeglichen und steht nun dort zur Verfügung!", "OptiServer - Firmendaten für cobra - Sperrliste abgleichen", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            else
            {
                if (OSLib.CobraVersion >= 19)
                    System.Windows.Forms.MessageBox.Show("Es befinden sich aktuell keine Adressen in der Recherche bzw. in der cobra-Sperrliste!", "OptiServer - Firmendaten für cobra - Eigenliste/Sperrliste abgleichen");
                else
                    System.Windows.Forms.MessageBox.Show("Es befinden sich aktuell keine Adressen in der Recherche!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen");
            }
        }

        /// <summary>
        /// OptiServer - FormOSDataImport-Form aufrufen
        /// </summary>
        public void ExecDataImport()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // An existing import form with a live handle is reused and brought forward. A new form
            // takes the pending export id, which is then cleared so the next new form starts
            // without it.
            if ((this.cOSDataImport == null) || !this.cOSDataImport.IsHandleCreated)
            {
                this.cOSDataImport = new FormOSDataImport()
                {
                    OSLib = this.OSLib,
                    ExportID = sExportID,
                    WindowState = System.Windows.Forms.FormWindowState.Normal,
                    Width = CobraMain.MainForm.Width,
                    Height = CobraMain.MainForm.Height - 180,
                    Top = CobraMain.MainForm.Top + 154,
                    Left = CobraMain.MainForm.Left,
                };
                cOSDataImport.Show();
                sExportID = "";
            }
            else
            {
                this.cOSDataImport.BringToFront();
            }
        }

        /// <summary>
        /// Prüfung ob es neue Werbeverweigerer gibt
        /// </summary>
        /// <param name="dtOSB"></param>
        /// <param name="dtNEW"></param>
        /// <param name="CountNEW"></param>
        private void InsertOptiBlocks(DataTable dtOSB, ref DataTable dtALL, ref DataTable dtNEW, ref int CountALL, ref int CountNEW)
        {
            //neue Sperren in Bestanändige Tabelle Insert
            string connectionString = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString;
            // Merges the incoming change rows in dtOSB into dbo.OptiServerChange and reports
            // matches against ADDRESSES, joined on the column named by OSLib.CobraOSID. The
            // permanent table is created on first use, and a staging table is dropped and
            // recreated on every call so each bulk copy lands in an empty table.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                {
                    SqlCommand command = new SqlCommand(@"if not exists(select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'OptiServerChange' AND TABLE_SCHEMA = 'dbo') 
                           CREATE TABLE[dbo].[OptiServerChange] ( 
                           [osc_osid][int] NOT NULL PRIMARY KEY, 
                           [osc_change][nvarchar](255) NOT NULL,
                           [osc_check][int] NOT NULL,
                           [osc_create_date][date] NOT NULL
                           ) ON[PRIMARY]", conn);
                    command.ExecuteNonQuery();
                    
                    command.CommandText = @"if exists(select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'OptiServerChangeTemp' AND TABLE_SCHEMA = 'dbo') drop table dbo.OptiServerChangeTemp";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE TABLE[dbo].[OptiServerChangeTemp] ( 
                                        [osc_osid][int] NULL, 
                                        [osc_change][nvarchar](255) NULL,
                                        [osc_check][int] NULL,
                                        [osc_create_date][date] NULL) ON[PRIMARY]";
                    command.ExecuteNonQuery();

                    bulkCopy.DestinationTableName = "dbo.OptiServerChangeTemp";

                    try
                    {
                        bulkCopy.WriteToServer(dtOSB);
                        // The anti-join copies only ids not yet in the permanent table, so
                        // existing rows keep their osc_check. For example, staging ids 5 and 7
                        // with 5 already present inserts only 7, with the osc_check its incoming
                        // row carries.
                        command.CommandText = @"INSERT INTO [dbo].[OptiServerChange]
                                            SELECT a.* from [dbo].[OptiServerChangeTemp] a
                                            LEFT OUTER JOIN [dbo].[OptiServerChange] b on a.osc_osid = b.osc_osid
                                            where b.osc_osid is null";
                        command.ExecuteNonQuery();

                        // Counts distinct change ids that match at least one address; CountNEW
                        // applies the same count to rows whose osc_check is 0.
                        command.CommandText = @"select count(*) from (SELECT distinct a.osc_osid from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteName(OSLib.CobraOSID) + ") x";
                        CountALL = (int)command.ExecuteScalar();

                        command.CommandText = @"select count(*) from (SELECT distinct a.osc_osid from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteName(OSLib.CobraOSID) + " where a.osc_check = 0) x";
                        CountNEW = (int)command.ExecuteScalar();
                                                              
                        // Because osc_osid is the primary key, each address joins at most one
                        // change row, so each address ID appears once. dtNEW gets the addresses
                        // whose row is unchecked, and dtALL gets every match.
                        command.CommandText = @"SELECT b.ID from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteName(OSLib.CobraOSID) + " where a.osc_check = 0";
                        SqlDataAdapter da = new SqlDataAdapter(command);
                        da.Fill(dtNEW);

                        command.CommandText = @"SELECT b.ID from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteName(OSLib.CobraOSID);
                        da = new SqlDataAdapter(command);
                        da.Fill(dtALL);
                    }
                    catch (Exception e)
                    {
                        // A value of -1 tells ExecBlacklist the check failed; the tables and the
                        // new count may be partly filled at this point.
                        CountALL = -1;
                        System.Windows.Forms.MessageBox.Show("Fehler bei der Prüfung der Werbeverweigerer!\n" + e.Message, "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
            }
        }
        /// <summary>
        /// OptiServer-Aktivierung aktualisieren
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // With no SynchronizingObject set, System.Timers raises this on a thread-pool thread,
            // once per arming of ExportTimer.
            GetOSActivation();
        }
        /// <summary>
        /// Werbeverweigerer-Info aktualisieren
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnBlockTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Returns without action until a database is open, a ribbon context exists and the
            // grid controller has a default data source for ADDRESSES. Only then is the timer
            // stopped and the id-column mapping set up if it is still missing.
            if (CobraMain.CobraStatusInfo.DatabaseOpen)
            {
                var Ctrl = CobraMain.Container.ResolveType<IRibbonContextController>();
                if (Ctrl.Current != null)
                {
                    var gridCtrl = CobraMain.Container.ResolveType<IGridController>();
                    DataSourceInfo defaultDataSourceInfo = gridCtrl.GetDefaultDataSourceInfo("ADDRESSES");
                    if (defaultDataSourceInfo != null)
                    {
                        BlockTimer.Enabled = false;
                        if (String.IsNullOrEmpty(OSLib.CobraOSID))
                            OSLib.SetCobraOSIDMapping();
                    }
                }
            }
        }
    }
}
