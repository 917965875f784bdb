/*
 * Runs the built AquiWMReader.exe as a child process against a fresh folder tree, then checks its
 * exit code and the files it left in the device and target folders. Each test builds the fake
 * device with MakeDevice, starts the program with Start and collects the exit code with Finish.
 * Answer and Window poll xdotool until a dialog appears and then drive it. Start records every
 * process, so Dispose can kill any that are still running before it deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AquiWMReader.Tests
{
    /// <summary>
    /// Startet AquiWMReader.exe wie das aufrufende Skript unter mono; ein Ordner spielt das
    /// Handgerät (RAPI_DEVICE_ROOT), Dialoge werden mit xdotool beantwortet (DISPLAY nötig).
    /// </summary>
    public class AquiWMReaderTests : IDisposable
    {
        /// <summary>
        /// One limit shared by Finish and WaitFor, so any single wait fails the test after 60
        /// seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private static readonly string sBin = AppContext.BaseDirectory;
        /// <summary>
        /// Goes five levels up from the test output folder and takes the name of that folder's
        /// parent as the configuration: from .../tests/AquiWMReader.Tests/bin/Debug/&lt;tfm&gt;/
        /// this gives .../src/bin/Debug/net48/AquiWMReader.exe.
        /// </summary>
        private static readonly string sExe = Path.GetFullPath(Path.Combine(sBin, "../../../../../src/bin",
            new DirectoryInfo(sBin).Parent.Name, "net48/AquiWMReader.exe"));

        private readonly string sDevice;
        private readonly string sTarget;
        private readonly List<Process> started = new List<Process>();

        public AquiWMReaderTests()
        {
            // A new GUID folder for each test instance keeps the device and target files of
            // different tests apart.
            string sTemp = Path.Combine(Path.GetTempPath(), "AquiWMReaderTests", Guid.NewGuid().ToString("N"));
            sDevice = Path.Combine(sTemp, "device");
            // The trailing slash matters because the tests build file paths by plain
            // concatenation, as in sTarget + "a.dat".
            sTarget = Path.Combine(sTemp, "target") + "/";
            // Only the target is created here, so until MakeDevice runs, RAPI_DEVICE_ROOT names a
            // missing folder and the stub reports no device.
            Directory.CreateDirectory(sTarget);
        }

        public void Dispose()
        {
            // ein fehlgeschlagener Test lässt keinen Dialog für den nächsten stehen
            foreach (Process p in started)
            {
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            // Deletes the GUID folder, which holds both the device and the target folders.
            Directory.Delete(Path.GetDirectoryName(sDevice), true);
        }

        [Fact]
        public void ReadOutKeepsFilesOnDevice()
        {
            // "NODOT" checks that a file without an extension is also copied; the stale a.dat in
            // the target must be overwritten with the device content.
            string sData = MakeDevice("<mainopt><UseCard>0</UseCard></mainopt>", "aqui/data", "a.dat", "NODOT");
            File.WriteAllText(sTarget + "a.dat", "alt");

            // Exit code 0 means success.
            Assert.Equal(0, Finish(Start(sTarget, "DELETE=FALSE")));

            Assert.True(File.Exists(sTarget + "mainopt.xml"));
            Assert.Equal("a.dat", File.ReadAllText(sTarget + "a.dat"));
            Assert.Equal("NODOT", File.ReadAllText(sTarget + "NODOT"));
            // With DELETE=FALSE both source files stay on the device.
            Assert.Equal(2, Directory.GetFiles(sData).Length);
        }

        [Fact]
        public void ReadOutDeletesFilesOnDevice()
        {
            string sData = MakeDevice("<mainopt/>", "aqui/data", "a.dat", "b.dat");

            Assert.Equal(0, Finish(Start(sTarget, "DELETE=true")));

            Assert.True(File.Exists(sTarget + "a.dat") && File.Exists(sTarget + "b.dat"));
            Assert.Empty(Directory.GetFiles(sData));
        }

        [Fact]
        public void StorageCardIsReadWhenUseCardIsSet()
        {
            MakeDevice("<mainopt><UseCard>1</UseCard></mainopt>", "Speicherkarte/aqui/data", "karte.dat");
            Assert.Equal(0, Finish(Start(sTarget, "DELETE=FALSE")));
            Assert.True(File.Exists(sTarget + "karte.dat"));

            // Rewrites mainopt.xml in the same device folder; with no Card element the data comes
            // from "Speicherkarte", otherwise from the named card.
            MakeDevice("<mainopt><UseCard>1</UseCard><Card>SD</Card></mainopt>", "SD/aqui/data", "sd.dat");
            Assert.Equal(0, Finish(Start(sTarget, "DELETE=FALSE")));
            Assert.True(File.Exists(sTarget + "sd.dat"));
        }

        [Fact]
        public void WrongArgumentCountShowsUsage()
        {
            // No arguments: two dialogs must be confirmed, and the program ends with code 100.
            Process p = Start(sTarget);
            // erst die Parameterliste (ohne Titel), dann die Hilfe
            Answer("OK");
            Answer("FEHLER");
            Assert.Equal(100, Finish(p));
        }

        [Fact]
        public void CancelStopsTheCopy()
        {
            // 200 files make the copy take long enough to hit "Abbruch"; more than one file in the
            // target means the copy has started.
            MakeDevice("<mainopt/>", "aqui/data", Names(200));
            Process p = Start(sTarget, "DELETE=FALSE");
            WaitFor(() => Directory.GetFiles(sTarget).Length > 1);

            // The cancel window is clicked at (10,10) rather than answered with Return.
            Xdotool("mousemove", "--window", Window("Abbruch"), "10", "10", "click", "1");

            Assert.Equal(109, Finish(p));
            // 200 data files plus mainopt.xml would make 201, so fewer means the copy stopped
            // early.
            Assert.True(Directory.GetFiles(sTarget).Length < 201);
        }

        [Fact]
        public void WaitsForTheDevice()
        {
            Process p = Start(sTarget, "DELETE=FALSE");
            // der Titel "Kein Handgerät gefunden" steht in WM_NAME nicht in UTF-8
            Window("Kein Handger.+t gefunden");
            MakeDevice("<mainopt/>", "aqui/data", "a.dat");
            Answer("Kein Handger.+t gefunden");

            Assert.Equal(0, Finish(p));
            Assert.True(File.Exists(sTarget + "a.dat"));
        }

        [Fact]
        public void ErrorsEndWithTheirCodes()
        {
            // leerer Datenordner
            string sData = MakeDevice("<mainopt/>", "aqui/data");
            // An empty data folder ends with 107, with no dialog to answer.
            Assert.Equal(107, Finish(Start(sTarget, "DELETE=FALSE")));

            // Speicherkarte in der Config, aber nicht vorhanden
            MakeDevice("<mainopt><UseCard>1</UseCard></mainopt>", "aqui/data", "a.dat");
            Process p = Start(sTarget, "DELETE=FALSE");
            Answer("FEHLER");
            Assert.Equal(106, Finish(p));

            // Dateien verschwinden nach dem Lesen der Liste
            MakeDevice("<mainopt/>", "aqui/data", Names(200));
            p = Start(sTarget, "DELETE=FALSE");
            WaitFor(() => Directory.GetFiles(sTarget).Length > 1);
            // Removing the data folder during the copy makes the program end with 108.
            Directory.Delete(sData, true);
            Answer("FEHLER");
            Assert.Equal(108, Finish(p));

            // UseCard leer in mainopt.xml
            MakeDevice("<mainopt><UseCard></UseCard></mainopt>", "aqui/data", "a.dat");
            p = Start(sTarget, "DELETE=FALSE");
            Answer("FEHLER");
            Assert.Equal(105, Finish(p));

            // keine mainopt.xml auf dem Gerät
            File.Delete(Path.Combine(sDevice, "aqui/config/mainopt.xml"));
            p = Start(sTarget, "DELETE=FALSE");
            Answer("FEHLER");
            // A missing mainopt.xml ends with the same code, 105, as an empty UseCard.
            Assert.Equal(105, Finish(p));
        }

        /// <summary>
        /// Each file's content is its own name, which is what the content checks compare against;
        /// earlier files and folders stay, and only mainopt.xml is replaced.
        /// </summary>
        private string MakeDevice(string sMainOpt, string sDataPath, params string[] files)
        {
            Directory.CreateDirectory(Path.Combine(sDevice, "aqui/config"));
            File.WriteAllText(Path.Combine(sDevice, "aqui/config/mainopt.xml"), sMainOpt);
            string sData = Path.Combine(sDevice, sDataPath);
            Directory.CreateDirectory(sData);
            foreach (string sFile in files)
            {
                File.WriteAllText(Path.Combine(sData, sFile), sFile);
            }
            return sData;
        }

        private static string[] Names(int iCount)
        {
            string[] names = new string[iCount];
            for (int i = 0; i < iCount; i++)
            {
                names[i] = "f" + i + ".dat";
            }
            return names;
        }

        private Process Start(params string[] args)
        {
            // UseShellExecute must be false for the Environment settings below to reach the child
            // process.
            ProcessStartInfo psi = new ProcessStartInfo("mono") { UseShellExecute = false };
            psi.ArgumentList.Add(sExe);
            foreach (string sArg in args)
            {
                psi.ArgumentList.Add(sArg);
            }
            psi.Environment["RAPI_DEVICE_ROOT"] = sDevice;
            // Recorded so that Dispose can kill the process if the test fails.
            started.Add(Process.Start(psi));
            return started[started.Count - 1];
        }

        private static int Finish(Process p)
        {
            // Assert.Fail throws, so ExitCode is read only after a normal exit.
            if (!p.WaitForExit((int)Timeout.TotalMilliseconds))
            {
                p.Kill();
                Assert.Fail("AquiWMReader endet nicht");
            }
            return p.ExitCode;
        }

        // Wartet auf das sichtbare Fenster mit diesem Titel, gibt ihm den Fokus und drückt Return
        private static void Answer(string sTitle)
        {
            string sId = Window(sTitle);
            // Gives the window that has just become visible a moment before focus and the key are
            // sent.
            Thread.Sleep(300);
            Xdotool("windowfocus", sId, "key", "Return");
        }

        private static string Window(string sTitle)
        {
            string sId = "";
            // The title is a regular expression anchored on both ends, which is why callers pass
            // ".+" patterns. Empty output means no window yet, and of several matching ids only
            // the first line is used.
            WaitFor(() => (sId = Xdotool("search", "--onlyvisible", "--name", "^" + sTitle + "$")) != "");
            return sId.Split('\n')[0];
        }

        private static void WaitFor(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                // The condition is checked before each 100 ms pause, so a condition that is
                // already true returns at once.
                Assert.True(sw.Elapsed < Timeout, "Zeit abgelaufen");
                Thread.Sleep(100);
            }
        }

        private static string Xdotool(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
                // child process.
                string sOut = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return sOut;
            }
        }
    }
}
