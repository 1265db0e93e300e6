/*
 * Drives the module's unlock, sign-in, export and product-info commands against the stub
 * OptiServer. Each test checks command captions, visible commands, messages, the licence file and
 * the log. Forms posted to /login and /export reach the stub's selection-page handling. That
 * handling issues a user token or records an export, then notifies the company's open sockets, and
 * the module must react to those messages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public partial class JobTests : HostTest
    {
        [Fact]
        public void StartOffersUnlockThenSelectionWithCompanyKey()
        {
            // Without a licence file, the start must show the update notice for the version the
            // stub reports from its data, and offer only registration, product info and help.
            File.Delete(LicenceFile);
            Start();
            Assert.True(Saw("Eine neue Version (1.1.0)"));
            Assert.Equal(new[] { "RegCommand", "OSProdInfo", "OSProdHelp" }, ((Cobra.Common.Commands.Extern.Interfaces.IExternalModule)Module).Tabs[0].Groups.SelectMany(g => g.Commands).Where(c => c.Visible).Select(c => c.Name));
            Assert.True(File.Exists(Path.GetDirectoryName(LicenceFile) + "/OptiServer.log"));

            // Confirming the register dialog with no company key gets 401 from the stub's /auth,
            // so no licence file may be written.
            On("FormOSRegister", f => Click(f, "OK"));
            Module.ExecOptiReg();
            Assert.False(File.Exists(LicenceFile));

            StartRegistered();
            // Registering with a company key stores a single licence line. A fresh start then
            // enables selection but shows access as not personalised.
            Assert.Single(File.ReadAllLines(LicenceFile));
            Start();
            Assert.True(Command("OSCommand").Visible && Command("OSCommand").Enabled);
            Assert.Equal("Zugang aktiviert (nicht personalisiert)", Command("ActCommand").Caption);
            Module.ExecOptiUser();
            Assert.True(Saw("noch nicht personalisiert"));
        }

        [Fact]
        public void SignInOnSelectionPagePersonalisesAccess()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            Form browser = Module.cOS;
            WaitFor(() => browser.Controls[0].Text.Contains("Angemeldet") || browser.Controls[0].Text.Contains("Anmeldung"));
            // Opening selection again must reuse the browser form that is already open.
            Module.ExecOptiFind();
            Assert.Same(browser, Module.cOS);
            // A personalised sign-in adds lines to the licence file, so it must hold at least
            // three.
            Assert.True(File.ReadAllLines(LicenceFile).Length >= 3);
            Assert.Contains("User 'Eva Berg' hat sich angemeldet", ReadShared(Path.GetDirectoryName(LicenceFile) + "/OptiServer.log"));
            Module.ExecOptiUser();
            Assert.True(Saw("auf 'Eva Berg' personalisiert"));
        }

        [Fact]
        public void SignInDropsRefusedTokensAndReusesOnlyOwnToken()
        {
            StartRegistered();
            SignIn("anna.alt@kunde.example", "Anna", "Alt");
            string tokenOfAnna = Module.OSLib.ApiToken;
            List<string> listed = Module.OSLib.ListApiToken;
            // The stub never issued this token, so its lookup fails with 401. The next sign-in
            // must drop it, keep Anna's token and add Bernd's new one.
            listed.Add("e30.e30.bm90LWlzc3VlZA");
            SignIn("bernd.neu@kunde.example", "Bernd", "Neu");
            Assert.DoesNotContain("e30.e30.bm90LWlzc3VlZA", listed);
            Assert.Contains(tokenOfAnna, listed);
            Assert.NotEqual(tokenOfAnna, (string)Module.OSLib.ApiToken);
            Assert.Contains((string)Module.OSLib.ApiToken, listed);
        }

        [Fact]
        public void SignInOfSameUserOnOtherClientSignsOff()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            Form browser = Module.cOS;
            // The same user signs in with another client ID, and the stub sends user-login
            // carrying that ID. The module must then close its browser, fall back to
            // unpersonalised access and cut the licence file back to one line.
            Post("/login", "token=" + Module.OSLib.AuthToken + "&xid=anderer-client&email=eva.berg%40kunde.example&firstName=Eva&lastName=Berg");
            WaitFor(() => Command("ActCommand").Caption == "Zugang aktiviert (nicht personalisiert)");
            Assert.True(Saw("an einem anderen Client eingeloggt"));
            Assert.True(browser.IsDisposed);
            Assert.Single(File.ReadAllLines(LicenceFile));
        }

        [Fact]
        public void OrderedExportIsReportedAndImported()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            Form browser = Module.cOS;
            On("steht zum Download bereit", f => Click(f, "OK"));
            // The stub picks the companies whose city matches the place, ignoring case, and
            // records an export. The test expects three firms and waits for the download notice
            // and the browser to close.
            Post("/export", "token=" + Module.OSLib.AuthToken + "&name=Berlin&place=Berlin");
            WaitFor(() => Saw("'Berlin' steht zum Download bereit!") && browser.IsDisposed);
            int before = (int)Sql("select count(*) from ADDRESSES");

            Module.ExecDataImport();
            Form import = Module.cOSDataImport;
            Click(import, "Importieren");
            Assert.True(Saw("3 Firmen wurden in cobra übernommen."));
            Assert.Equal(before + 3, (int)Sql("select count(*) from ADDRESSES"));
            Assert.Equal("Neumann Steuerberatung|Greifswalder Straße 12a", Sql("select COMPANY || '|' || STREET from ADDRESSES where OPTISERVERID = 1003"));
            // Importing the same export a second time must add no firms. A freshly opened import
            // form has no export chosen and must ask for one.
            Click(import, "Importieren");
            Assert.True(Saw("0 Firmen wurden in cobra übernommen."));
            import.Close();
            Module.ExecDataImport();
            Click((Form)Module.cOSDataImport, "Importieren");
            Assert.True(Saw("Bitte wählen Sie einen Export aus!"));
        }

        [Fact]
        public void StartWithStoredTokenReadsUserAndOpensSocket()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            Start();
            Assert.Equal("Zugang aktiviert (Eva Berg)", Command("ActCommand").Caption);
            Assert.True(Command("OSImport").Visible && !Command("OSImport").Enabled);
            WaitFor(() => Module.sOSopen != null);

            Seen.Clear();
            // Loopback port 9 serves as an API host the update request cannot reach, and the
            // update check must then show nothing.
            Module.OSLib.ApiHost = "http://127.0.0.1:9";
            Module.OSLib.OptiUpdateCheck();
            Assert.Empty(Seen);
        }

        [Fact]
        public void ProduktInfoRefreshesAndUnlocksAgain()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            List<string> listed = Module.OSLib.ListApiToken;
            // Refreshing product info must drop the token the stub never issued and keep the
            // personalised caption. Unlocking again must store the new company key.
            listed.Add("e30.e30.bm90LWlzc3VlZA");
            On("FormProduktInfo", f => Click(f, "Aktualisieren"));
            Module.ExecProduktInfo();
            Assert.DoesNotContain("e30.e30.bm90LWlzc3VlZA", (List<string>)Module.OSLib.ListApiToken);
            Assert.Equal("Zugang aktiviert (Eva Berg)", Command("ActCommand").Caption);

            On("FormProduktInfo", f => Click(f, "Neu freischalten"));
            On("FormOSRegister", f => { f.Controls.OfType<TextBox>().Single().Text = "NEUEFIRMA"; Click(f, "OK"); });
            Module.ExecProduktInfo();
            Assert.Equal("NEUEFIRMA", (string)Module.OSLib.CompanyKey);
        }
    }
}
