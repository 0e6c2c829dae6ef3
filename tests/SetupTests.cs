/*
 * These tests drive the Setup installer window end to end. Each one starts the server program from
 * stubs/server on the port in QUADEREN_SERVER and may edit the folder it serves. It then opens the
 * window through Scherm and checks labels, buttons and installed files once the Sluiten button
 * appears. Scherm creates the window by reflection on its own STA thread, records every Status
 * text and reads private fields by name. The constructor removes any earlier install and shortcut,
 * and Dispose stops the server and deletes its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Quaderen.Tests
{
    // Setup gebruikt vaste mappen en één serveradres: de tests staan in één klasse en lopen na elkaar.
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Four levels above the test binaries' folder; Serveer finds stubs/server under it.
        /// </summary>
        private static readonly string Wortel = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string Quaderen = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quaderen");
        private static readonly string App = Path.Combine(Quaderen, "app");
        /// <summary>
        /// The test reads this .lnk as plain text and only checks that the starter path occurs in
        /// it.
        /// </summary>
        private static readonly string Snelkoppeling = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quaderen.lnk");
        /// <summary>
        /// Path of the install script inside pakket.zip, which tests replace or remove through
        /// WijzigPakket.
        /// </summary>
        private const string Script = "quaderen-client/scripts/installeer-pilot.ps1";
        private Process _server;
        private string _map;

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts without an earlier install or
        /// shortcut.
        /// </summary>
        public SetupTests() { Opruimen(); }

        /// <summary>
        /// Only the server is stopped here; installed files stay until the next constructor runs.
        /// </summary>
        public void Dispose() { StopServer(); }

        [Fact]
        public void InstallatieZetAppStarterEnSnelkoppeling()
        {
            Serveer();
            var scherm = new Scherm();
            Assert.Equal("Klaar. Start Quaderen — wacht tot de browser vanzelf opent.", scherm.Status);
            Assert.Equal("100%", scherm.Procent);
            Assert.Equal("Start Quaderen", scherm.Knop);
            Assert.True(scherm.Merk);
            Assert.Contains("Bestanden kopiëren…", scherm.Teksten);
            Assert.Contains("Afronden…", scherm.Teksten);
            Assert.True(File.Exists(Path.Combine(App, "start-client.vbs")));
            string starter = Path.Combine(App, "Start-Quaderen.exe");
            // The starter in App must match the served Start-Quaderen.exe byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_map, "download", "Start-Quaderen.exe")), File.ReadAllBytes(starter));
            Assert.Contains(starter, File.ReadAllText(Snelkoppeling));
            // Closing the window ends its thread, so the next Scherm can open a fresh one.
            scherm.Klik();

            // Waarschuwingen die de foutstroom vullen houden de installatie niet op.
            Serveer(map => WijzigPakket(map, Script, "[Console]::Error.Write('waarschuwing ' * 20000); 'Klaar.'"));
            scherm = new Scherm();
            Assert.Equal("Start Quaderen", scherm.Knop);
            Assert.Contains("Afronden…", scherm.Teksten);
            scherm.Klik();
        }

        [Fact]
        public void KnopStartDeStarterAndersStartClientVbs()
        {
            Serveer();
            // Klik is true when the window thread ends within 30 seconds; the starter then appends
            // to Start-Quaderen.gestart beside itself.
            Assert.True(new Scherm().Klik());
            WachtOp(Path.Combine(App, "Start-Quaderen.gestart"));

            // Without the served starter, no shortcut is expected and the button must launch
            // start-client.vbs instead.
            Opruimen();
            Serveer(map => File.Delete(Path.Combine(map, "download", "Start-Quaderen.exe")));
            var scherm = new Scherm();
            Assert.Equal("Start Quaderen", scherm.Knop);
            Assert.False(File.Exists(Snelkoppeling));
            Assert.True(scherm.Klik());
            WachtOp(Path.Combine(App, "start-client.vbs.gestart"));
        }

        [Fact]
        public void PakketKomtBinnenMetStijgendeVoortgang()
        {
            // 3 << 20 is 3,145,728 seeded random bytes, written as 4,194,304 Base64 characters, so
            // the package is large enough to report progress more than once.
            var opvulling = new byte[3 << 20];
            new Random(7).NextBytes(opvulling);
            Serveer(map => WijzigPakket(map, "quaderen-client/opvulling.txt", Convert.ToBase64String(opvulling)));
            var scherm = new Scherm();
            // Setup leaves the downloaded package in the temp folder, where it is compared with
            // the served file.
            string zip = Path.Combine(Path.GetTempPath(), "quaderen-setup", "pakket.zip");
            Assert.Equal(File.ReadAllBytes(Path.Combine(_map, "download", "pakket.zip")), File.ReadAllBytes(zip));
            // Only status texts of this exact form count, including the two spaces after the
            // ellipsis.
            var procenten = scherm.Teksten.Select(t => Regex.Match(t, @"^Client ophalen…  (\d+)% van het pakket$"))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.True(procenten.Count > 1, "Eén stap voortgang: " + string.Join(", ", procenten));
            // A sorted, de-duplicated copy equals the list only if it strictly rises: 12, 40, 100
            // passes; 40, 40, 100 or 40, 12, 100 fails.
            Assert.Equal(procenten.OrderBy(p => p).Distinct(), procenten);
            Assert.Equal(100, procenten.Last());
            scherm.Klik();
        }

        [Fact]
        public void FoutEindigtInMeldingEnSluiten()
        {
            // Three failures: the package missing from the server, the script missing from the
            // package, and the script exiting with 3 after writing to its error stream.
            Faalt(map => File.Delete(Path.Combine(map, "download", "pakket.zip")), "(404)");
            Faalt(map => WijzigPakket(map, Script, null), "installeer-pilot.ps1 ontbreekt in het pakket.");
            Faalt(map => WijzigPakket(map, Script, "[Console]::Error.WriteLine('Python ontbreekt.'); exit 3"), "Python ontbreekt.");
        }

        [Fact]
        public void ZonderMerkGaatDeInstallatieDoor()
        {
            // Without the brand image the Logo stays empty, yet the install still finishes.
            Serveer(map => File.Delete(Path.Combine(map, "static", "images", "brand-mark.png")));
            var scherm = new Scherm();
            Assert.False(scherm.Merk);
            Assert.Equal("Start Quaderen", scherm.Knop);
            Assert.StartsWith("Klaar.", scherm.Status);
            scherm.Klik();
        }

        /// <summary>
        /// On a failure Setup opens a message titled Quaderen; it must be closed before the button,
        /// now labelled Sluiten, can close the window.
        /// </summary>
        private void Faalt(Action<string> wijzig, string melding)
        {
            Serveer(wijzig);
            var scherm = new Scherm();
            Assert.Contains(melding, scherm.Status);
            Assert.Equal("Quaderen", scherm.SluitMelding());
            Assert.Equal("Sluiten", scherm.Knop);
            Assert.True(scherm.Klik());
        }

        private static void Opruimen()
        {
            if (Directory.Exists(Quaderen)) Directory.Delete(Quaderen, true);
            File.Delete(Snelkoppeling);
        }

        private static void WachtOp(string pad)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, before failing.
            for (int i = 0; i < 100 && !File.Exists(pad); i++) Thread.Sleep(100);
            Assert.True(File.Exists(pad), pad + " ontbreekt.");
        }

        private static void WijzigPakket(string map, string naam, string inhoud)
        {
            // Update mode edits the existing archive in place; the changes are written when it is
            // disposed.
            using (var zip = new ZipArchive(File.Open(Path.Combine(map, "download", "pakket.zip"), FileMode.Open), ZipArchiveMode.Update))
            {
                // Removing the entry first keeps CreateEntry from adding a second entry with the
                // same name; a null text only deletes it.
                zip.GetEntry(naam)?.Delete();
                if (inhoud != null) using (var schrijver = new StreamWriter(zip.CreateEntry(naam).Open())) schrijver.Write(inhoud);
            }
        }

        // Start stubs/server met een eigen map op de poort van QUADEREN_SERVER en wijzigt daarna de map.
        private void Serveer(Action<string> wijzig = null)
        {
            StopServer();
            // A new uniquely named folder per start, passed to the server as its second argument.
            _map = Path.Combine(Path.GetTempPath(), "quaderen-test-" + Guid.NewGuid().ToString("N"));
            // For a QUADEREN_SERVER URL ending in :8123 the server listens on 8123.
            int poort = new Uri(Environment.GetEnvironmentVariable("QUADEREN_SERVER")).Port;
            _server = Process.Start(new ProcessStartInfo(Path.Combine(Wortel, "stubs", "server"), poort + " " + _map)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reading both redirected streams asynchronously keeps their pipes drained while the
            // server runs.
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            // Connects every 100 ms; the filter stops catching after 300 failures, so the
            // SocketException fails the test after about 30 seconds.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", poort)) break; }
                catch (SocketException) when (i < 300) { Thread.Sleep(100); }
            }
            // The edit runs once the server accepts connections and before any Setup window is
            // opened.
            wijzig?.Invoke(_map);
        }

        private void StopServer()
        {
            if (_server == null) return;
            // Waiting for exit before deleting the folder means the process no longer holds its
            // files.
            _server.Kill();
            _server.WaitForExit();
            _server = null;
            Directory.Delete(_map, true);
        }

        // Venster zoals Main het toont, op een eigen STA-draad; klaar zodra de knop verschijnt.
        private sealed class Scherm
        {
            /// <summary>
            /// Filled on the window thread by TextChanged; the constructor swaps in a copy once the
            /// button shows.
            /// </summary>
            public List<string> Teksten = new List<string>();
            public string Status, Procent, Knop;
            public bool Merk;
            private readonly Thread _draad;
            private Form _venster;

            public Scherm()
            {
                // Set when the Sluiten button's visibility changes, which the constructor treats
                // as the end of the install.
                var knop = new ManualResetEventSlim();
                _draad = new Thread(() =>
                {
                    // The nested type Venster of Quaderen.Setup in assembly Setup; a missing type
                    // throws instead of returning null.
                    _venster = (Form)Activator.CreateInstance(Type.GetType("Quaderen.Setup+Venster, Setup", true));
                    Veld<Label>("Status").TextChanged += (s, e) => Teksten.Add(((Label)s).Text);
                    Veld<Button>("Sluiten").VisibleChanged += (s, e) => knop.Set();
                    Application.Run(_venster);
                });
                // Windows Forms needs an STA thread; as a background thread it cannot keep the
                // test process alive.
                _draad.SetApartmentState(ApartmentState.STA);
                _draad.IsBackground = true;
                _draad.Start();
                Assert.True(knop.Wait(TimeSpan.FromMinutes(2)), "De knop verschijnt niet.");
                // Reads the controls on the window thread and copies Teksten, so later status
                // changes leave the snapshot as it is.
                _venster.Invoke((Action)(() =>
                {
                    Teksten = Teksten.ToList();
                    Status = Veld<Label>("Status").Text;
                    Procent = Veld<Label>("Procent").Text;
                    Knop = Veld<Button>("Sluiten").Text;
                    Merk = Veld<PictureBox>("Logo").Image != null;
                }));
            }

            private T Veld<T>(string naam)
            {
                // A missing field name makes GetField return null, so the GetValue call then
                // throws.
                return (T)_venster.GetType().GetField(naam, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_venster);
            }

            // Sluit de melding van Setup en geeft haar titel.
            public string SluitMelding()
            {
                for (int i = 0; i < 100; i++)
                {
                    // Looks on the window thread for any open form besides the main window, trying
                    // for about ten seconds before returning null.
                    var melding = (Form)_venster.Invoke((Func<Form>)(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _venster)));
                    if (melding != null)
                    {
                        _venster.Invoke((Action)melding.Close);
                        return melding.Text;
                    }
                    Thread.Sleep(100);
                }
                return null;
            }

            // Klikt de knop; waar als het venster daarna dicht is.
            public bool Klik()
            {
                // BeginInvoke queues the click without waiting; the window thread ends when
                // Application.Run returns, and Join waits up to 30 seconds for that.
                _venster.BeginInvoke((Action)Veld<Button>("Sluiten").PerformClick);
                return _draad.Join(TimeSpan.FromSeconds(30));
            }
        }
    }
}
