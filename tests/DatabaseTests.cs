/*
 * Exercises the module's blacklist check and list comparison against the database and the stub
 * OptiServer, each time after a registered start and a sign-in. Dialogs are answered by handlers
 * registered with On before the command runs. Tests that change seeded rows put them back in a
 * finally block so that later steps see the seeded data again.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public partial class JobTests : HostTest
    {
        /// <summary>
        /// Holds "all/new" as read from the block dialog's CountAll and CountNew when it opened, so
        /// a test can check both counts after the command returns.
        /// </summary>
        private string counts;

        private void BlockForm(string button)
        {
            On("FormOSBlock", f => { counts = ((dynamic)f).CountAll + "/" + ((dynamic)f).CountNew; Click(f, button); });
        }

        [Fact]
        public void BlacklistPutsBlockedAddressesIntoQuery()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            // With the change table dropped, the first run finds the blocked ID 1002 new (1/1) and
            // records it with osc_check 1. The second run opens after that row exists and reports
            // 1/0.
            Sql("DROP TABLE IF EXISTS dbo.OptiServerChange");
            BlockForm("Alle");
            Module.ExecBlacklist();
            Assert.Equal("1/1", counts);
            Assert.True(Host.QueryOn);
            Assert.Equal(3, (int)Sql("select ID from QUERY_ADMIN"));
            Assert.Equal(1, (int)Sql("select osc_check from OptiServerChange where osc_osid = 1002"));

            BlockForm("Abbrechen");
            Module.ExecBlacklist();
            Assert.Equal("1/0", counts);
        }

        [Fact]
        public void BlacklistCountsEachBlockedIdOnceAndReportsNone()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            Sql("DROP TABLE IF EXISTS dbo.OptiServerChange");
            // A second address with the same OptiServer ID keeps the dialog at one blocked ID, yet
            // both addresses must land in QUERY_ADMIN.
            Sql("insert into ADDRESSES (COMPANY, OPTISERVERID) values ('Weber Filiale', 1002)");
            BlockForm("Nur neue");
            Module.ExecBlacklist();
            Assert.Equal("1/1", counts);
            Assert.Equal(2, (int)Sql("select count(*) from QUERY_ADMIN"));
            Sql("delete from ADDRESSES where COMPANY = 'Weber Filiale'");

            // Once ID 3 has no OptiServer ID, no address matches a blocked ID and the run must
            // report none. The finally block restores the ID for the next step.
            Sql("update ADDRESSES set OPTISERVERID = NULL where ID = 3");
            try
            {
                Module.ExecBlacklist();
                Assert.True(Saw("keinen Werbeverweigerer"));
            }
            finally
            {
                Sql("update ADDRESSES set OPTISERVERID = 1002 where ID = 3");
            }

            Seen.Clear();
            // Pointing CobraOSID at another column name must make the check fail with an error
            // message and not with the "none" message.
            Module.OSLib.CobraOSID = "OPTISERVER_ID";
            Module.ExecBlacklist();
            Assert.True(Saw("Fehler bei der Prüfung der Werbeverweigerer"));
            Assert.False(Saw("keinen Werbeverweigerer"));
        }

        [Fact]
        public void CompareUploadsQueryOrBlockingListOnce()
        {
            StartRegistered();
            SignIn("eva.berg@kunde.example", "Eva", "Berg");
            Sql("delete from QUERY_ADMIN");
            Sql("insert into QUERY_ADMIN (ID) values (1)");
            Host.QueryOn = true;
            Host.ResetCount();
            // A fresh GUID keeps the name new on every run. The stub remembers company/name pairs
            // for as long as it runs and answers a repeated pair with 409.
            string name = "Eigenliste " + Guid.NewGuid();
            On("FormOSDataExport", f =>
            {
                // The first click with an empty name must be refused with a prompt. The second
                // click, after the name is filled in, uploads the list.
                Click(f, "Abgleichen");
                f.Controls.OfType<TextBox>().Single().Text = name;
                Click(f, "Abgleichen");
            });
            Module.ExecDataCompare();
            Assert.True(Saw("Bitte geben Sie einen Namen für die Liste ein!"));
            Assert.True(Saw("Die cobra-Eigenliste wurde erfolgreich im OptiServer abgeglichen"));
            // Running again with the same name must be refused, which the test expects as "bereits
            // vergeben".
            Module.ExecDataCompare();
            Assert.True(Saw("bereits vergeben"));

            // Index 1 of the combo box selects the blocking list, and the prefix keeps its name
            // apart from the first list.
            On("FormOSDataExport", f => { f.Controls.OfType<TextBox>().Single().Text = "Sperrliste " + name; f.Controls.OfType<ComboBox>().Single().SelectedIndex = 1; Click(f, "Abgleichen"); });
            Module.ExecDataCompare();
            Assert.True(Saw("Die cobra-Sperrliste wurde erfolgreich"));

            // With the query off and BLOCKLIST empty there is nothing to upload. Row 2 is put back
            // afterwards.
            Host.QueryOn = false;
            Sql("delete from BLOCKLIST");
            try
            {
                Module.ExecDataCompare();
                Assert.True(Saw("keine Adressen in der Recherche bzw. in der cobra-Sperrliste"));
            }
            finally
            {
                Sql("insert into BLOCKLIST (ID) values (2)");
            }
        }
    }
}
