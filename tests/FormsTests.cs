/*
 * Checks that product help goes to the viewer named in MONO_HELP_VIEWER, and that selection
 * reports no connection when the browser subprocess is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public partial class JobTests : HostTest
    {
        [Fact]
        public void HelpOpensInViewer()
        {
            // The viewer is a shell script that writes its arguments to a file, so the test can
            // wait for the help file path to appear there.
            string viewer = Path.GetTempFileName(), got = viewer + ".args";
            File.WriteAllText(viewer, "#!/bin/sh\necho \"$@\" > '" + got + "'\n");
            Process.Start("chmod", "+x " + viewer).WaitForExit();
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            File.Delete(LicenceFile);
            Start();
            Module.ExecProduktHelp();
            WaitFor(() => File.Exists(got) && File.ReadAllText(got).Contains("Module/Extension/AddIns/OptiServer - Firmendaten für cobra.chm"));
        }

        [Fact]
        public void SelectionWithoutBrowserReportsNoConnection()
        {
            string browser = AppDomain.CurrentDomain.BaseDirectory + "Module/Extension/AddIns/CefSharp.BrowserSubprocess.exe";
            StartRegistered();
            // Renaming the executable keeps the browser from starting, and the finally block
            // renames it back.
            File.Move(browser, browser + ".weg");
            try
            {
                Module.ExecOptiFind();
                Assert.True(Saw("Keine Verbindung zum OptiServer!"));
                Assert.Null(Module.cOS);
            }
            finally
            {
                File.Move(browser + ".weg", browser);
            }
        }
    
    }
}
