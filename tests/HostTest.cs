/*
 * Test base class that runs the host in-process and answers the modal dialogs its plug-in opens. A
 * static Windows Forms timer calls Answer on whichever test was constructed last; Answer records
 * each new modal form once in Seen and hands it to the newest matching On() handler, or closes it.
 * Start tears down any earlier run through Stop, then starts the host and takes its single module;
 * Dispose stops it again. Tests run one at a time, since current, handled and the timer are
 * static.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Cobra.Common.Commands.Extern.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using CobraHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the host as a user does (test.sh runs both stand-ins) and answers the modal dialogs the
    /// plug-in opens on any thread: each one is recorded in Seen and answered by the first matching On().
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static string LicenceFile { get { return AppDomain.CurrentDomain.BaseDirectory + "Users/ADMIN/OptiServer.lic"; } }
        /// <summary>
        /// Answer adds entries and Saw reads them, so both lock on the list itself.
        /// </summary>
        protected readonly List<string> Seen = new List<string>();
        private readonly List<KeyValuePair<string, Action<Form>>> answers = new List<KeyValuePair<string, Action<Form>>>();
        /// <summary>
        /// Static, so each form is answered at most once across all tests; HashSet.Add returns
        /// false for a form already seen, which filters it out in Answer.
        /// </summary>
        private static readonly HashSet<Form> handled = new HashSet<Form>();
        private static System.Windows.Forms.Timer timer;
        private static HostTest current;
        protected Host Host;
        protected dynamic Module;

        static HostTest()
        {
            // The program's base directory ends with a separator (the plug-in appends to it); the test host's does not.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            // Appends exactly one separator: "/app" and "/app/" both become "/app/".
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/') + "/";
            // Dialogs of the socket threads can outlive a test: they are answered by whichever test runs.
            timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            // This timer ticks only while the creating thread pumps messages, for example inside
            // WaitFor's DoEvents.
            timer.Tick += (s, e) => current.Answer();
        }

        protected HostTest()
        {
            current = this;
        }

        /// <summary>
        /// The key is matched as a substring of the recorded text. Inserting at index 0 makes a
        /// later On() win over an earlier one with an overlapping key.
        /// </summary>
        protected void On(string key, Action<Form> answer)
        {
            answers.Insert(0, new KeyValuePair<string, Action<Form>>(key, answer));
        }

        private void Answer()
        {
            List<Form> forms;
            // OpenForms can change while it is enumerated, which throws; that tick is skipped and
            // the next one retries. Only forms with a handle are taken, because BeginInvoke needs
            // one.
            try { forms = Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.IsHandleCreated).ToList(); }
            catch (InvalidOperationException) { return; }
            foreach (Form form in forms.Where(handled.Add))
            {
                // The field lookup yields null on form types without msgbox_text. A FormOSRegister
                // titled "X" therefore records "FormOSRegister: X: ".
                string text = form.GetType().Name + ": " + form.Text + ": " + form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                lock (Seen)
                    Seen.Add(text);
                // Runs the answer on the form's own thread. Without a matching key, the form is
                // closed.
                form.BeginInvoke(answers.Where(a => text.Contains(a.Key)).Select(a => a.Value).FirstOrDefault() ?? (f => f.Close()), form);
            }
        }

        protected bool Saw(string text)
        {
            lock (Seen)
                return Seen.Any(s => s.Contains(text));
        }

        protected static void Click(Control form, string text)
        {
            // Throws when no button has exactly this text.
            form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Waits at most 30 seconds, then fails the test with "timed out".
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>Starts the host, as after a restart of the program.</summary>
        protected dynamic Start()
        {
            // Ends the previous run first, so its socket, timers and log do not overlap the new
            // one.
            Stop();
            Host = Host.Start();
            Host.Window.Show();
            return Module = Host.Modules.Single();
        }

        /// <summary>A fresh start, then "OptiServer freischalten" with a company key.</summary>
        protected dynamic StartRegistered(string key = "TESTFIRMA")
        {
            File.Delete(LicenceFile);
            Start();
            // Registered before the call, so the register dialog finds its answer once the timer
            // sees it.
            On("FormOSRegister", f => { f.Controls.OfType<TextBox>().Single().Text = key; Click(f, "OK"); });
            Module.ExecOptiReg();
            return Module;
        }

        protected ExternalCommand Command(string name)
        {
            // Throws unless exactly one command with this name exists across all tabs and groups.
            return ((IExternalModule)Module).Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Commands).Single(c => c.Name == name);
        }

        /// <summary>"Firmendaten selektieren", then the sign-in form of the selection page as the page sends it.</summary>
        protected void SignIn(string email, string first, string last)
        {
            if (Module.cOS != null)
                Module.cOS.Close();
            Module.sOSopen = null;
            Module.ExecOptiFind();
            WaitFor(() => Module.sOSopen != null);
            // Cleared again so the final wait needs a fresh value that the sign-in sets.
            Module.sOSopen = null;
            // Only the email is escaped; first and last names are sent as given.
            Post("/login", "token=" + Module.OSLib.AuthToken + "&xid=" + Module.OSLib.XClientID + "&email=" + Uri.EscapeDataString(email) + "&firstName=" + first + "&lastName=" + last);
            WaitFor(() => Command("ActCommand").Caption == "Zugang aktiviert (" + first + " " + last + ")" && Module.sOSopen != null);
        }

        protected static string Post(string path, string form)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadString("http://127.0.0.1:8091" + path, form);
            }
        }

        protected static object Sql(string sql)
        {
            // Opens a new connection for each query and disposes it afterwards. ExecuteScalar
            // returns the first column of the first row.
            using (SqlConnection conn = Host.OpenDatabase())
                return new SqlCommand(sql, conn).ExecuteScalar();
        }

        protected static string ReadShared(string path)
        {
            // ReadWrite sharing allows reading a file the host still holds open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>Ends the running plug-in as the end of the program would: socket, timers, log, windows.</summary>
        private void Stop()
        {
            // Does nothing before the first Start or after an earlier Stop.
            if (Host == null)
                return;
            Module.OSLib.WSClose();
            Module.ExportTimer.Stop();
            Module.BlockTimer.Stop();
            ((IDisposable)Module.GetType().GetField("sw_log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Module)).Dispose();
            // The list is copied first, because disposing forms changes OpenForms.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            Host = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
