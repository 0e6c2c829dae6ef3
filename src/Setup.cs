/*
 * Runs a borderless installer window that, once shown, downloads a package archive from a server
 * on a background thread, unpacks it with PowerShell, runs the package's install script, then
 * places a launcher and a desktop shortcut. The worker reports each step through Zet, which clamps
 * the percentage, stores it in _pct and passes the label and bar updates to the UI thread through
 * Ui. Each phase has fixed progress values: logo 3, archive download 8 to 58, unpacking 60,
 * install script 68 to 96, launcher 98, done 100. Any exception ends the run with the bar left
 * where it stopped. The button then appears and tries to start whatever launcher is installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace Quaderen
{
    internal static class Setup
    {
        // Hardcoded server — niet typen door de gebruiker.
        private static readonly string Server = Environment.GetEnvironmentVariable("QUADEREN_SERVER") ?? "https://quaderen.example";

        /// <summary>
        /// Windows Forms and the COM-based dialogs need the UI thread to run single-threaded.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Venster());
        }

        private sealed class Venster : Form
        {
            private readonly System.Drawing.Color Achter = System.Drawing.Color.FromArgb(5, 8, 20);
            private readonly System.Drawing.Color Blauw = System.Drawing.Color.FromArgb(58, 140, 255);
            private readonly System.Windows.Forms.PictureBox Logo;
            private readonly System.Windows.Forms.Label Status;
            private readonly System.Windows.Forms.Label Procent;
            private readonly System.Windows.Forms.Panel Balk;
            private readonly System.Windows.Forms.Panel Vulling;
            private readonly System.Windows.Forms.Button Sluiten;
            /// <summary>
            /// Holds the last clamped percentage written by the worker. The catch block reuses it
            /// so an error message keeps the bar at the point of failure.
            /// </summary>
            private int _pct;

            public Venster()
            {
                Text = "Quaderen";
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.None;
                MaximizeBox = false;
                MinimizeBox = false;
                ClientSize = new System.Drawing.Size(460, 560);
                BackColor = Achter;
                ForeColor = System.Drawing.Color.White;
                Font = new System.Drawing.Font("Segoe UI", 10F);

                Logo = new System.Windows.Forms.PictureBox();
                Logo.Size = new System.Drawing.Size(340, 300);
                Logo.Location = new System.Drawing.Point(60, 8);
                Logo.SizeMode = PictureBoxSizeMode.Zoom;
                Logo.BackColor = System.Drawing.Color.Transparent;
                Controls.Add(Logo);

                var titel = new System.Windows.Forms.Label();
                titel.Text = "QUADEREN";
                titel.Font = new System.Drawing.Font("Segoe UI", 11F, FontStyle.Bold);
                titel.ForeColor = System.Drawing.Color.FromArgb(244, 247, 251);
                titel.TextAlign = ContentAlignment.MiddleCenter;
                titel.Size = new System.Drawing.Size(460, 28);
                titel.Location = new System.Drawing.Point(0, 308);
                Controls.Add(titel);

                Status = new System.Windows.Forms.Label();
                Status.Text = "Voorbereiden…";
                Status.ForeColor = System.Drawing.Color.FromArgb(180, 200, 230);
                Status.TextAlign = ContentAlignment.MiddleCenter;
                Status.Size = new System.Drawing.Size(420, 48);
                Status.Location = new System.Drawing.Point(20, 340);
                Controls.Add(Status);

                Balk = new System.Windows.Forms.Panel();
                Balk.Size = new System.Drawing.Size(360, 8); Balk.Location = new System.Drawing.Point(50, 400);
                Balk.BackColor = System.Drawing.Color.FromArgb(18, 28, 48);
                Controls.Add(Balk);
                Vulling = new System.Windows.Forms.Panel();
                // The fill starts at width 0 inside the track, and Zet widens it in proportion to
                // the percentage.
                Vulling.Size = new System.Drawing.Size(0, 8); Vulling.Location = new System.Drawing.Point(0, 0);
                Vulling.BackColor = Blauw;
                Balk.Controls.Add(Vulling);

                Procent = new System.Windows.Forms.Label();
                Procent.Text = "0%";
                Procent.ForeColor = Blauw;
                Procent.TextAlign = ContentAlignment.MiddleCenter;
                Procent.Size = new System.Drawing.Size(460, 24);
                Procent.Location = new System.Drawing.Point(0, 416);
                Controls.Add(Procent);

                Sluiten = new System.Windows.Forms.Button();
                Sluiten.Text = "Start Quaderen";
                Sluiten.Size = new System.Drawing.Size(200, 44);
                Sluiten.Location = new System.Drawing.Point(130, 472);
                Sluiten.FlatStyle = FlatStyle.Flat;
                Sluiten.FlatAppearance.BorderColor = Blauw;
                Sluiten.BackColor = System.Drawing.Color.FromArgb(28, 90, 214);
                Sluiten.ForeColor = System.Drawing.Color.White;
                Sluiten.Font = new System.Drawing.Font("Segoe UI", 11F, FontStyle.Bold);
                // The button stays hidden until the worker ends, whether it succeeds or fails. The
                // same handler runs in both cases, so after a failure it still starts a launcher
                // left by an earlier install if one exists, and then closes.
                Sluiten.Visible = false;
                Sluiten.Click += delegate
                {
                    string app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quaderen", "app");
                    string starter = Path.Combine(app, "Start-Quaderen.exe");
                    string bestand = Path.Combine(app, "start-client.vbs");
                    // The launcher executable is preferred. Otherwise the script runs under
                    // wscript with its path quoted for spaces. If neither file exists, the window
                    // only closes.
                    if (File.Exists(starter)) Process.Start(starter);
                    else if (File.Exists(bestand)) Process.Start("wscript.exe", "\"" + bestand + "\"");
                    Close();
                };
                Controls.Add(Sluiten);

                // The work starts on Shown rather than in the constructor so the window handle
                // exists before the worker calls BeginInvoke. A background thread does not keep
                // the process alive after the window closes.
                Shown += delegate { new Thread(Werken) { IsBackground = true }.Start(); };
            }

            private void Ui(Action act)
            {
                // Once the form is disposed, late progress calls from the worker are dropped.
                if (IsDisposed) return;
                // BeginInvoke queues the update without making the worker wait for the UI thread.
                if (InvokeRequired) BeginInvoke(act); else act();
            }

            private void Zet(string tekst, int pct)
            {
                // Out-of-range values are clamped first, so -5 becomes 0 and 130 becomes 100, both
                // for the label and for _pct.
                if (pct < 0) pct = 0; if (pct > 100) pct = 100;
                _pct = pct;
                Ui(() =>
                {
                    Status.Text = tekst;
                    Procent.Text = pct + "%";
                    // Example: a track 360 wide at 58% gives 360 * 58 / 100.0 = 208.8, truncated
                    // to 208 pixels.
                    int w = (int)(Balk.Width * pct / 100.0);
                    if (w < 0) w = 0;
                    Vulling.Width = w;
                });
            }

            private void Werken()
            {
                try
                {
                    // This setting is process-wide and applies to every later request, including
                    // the downloads below.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // The same temporary folder is reused across runs. File.Create overwrites any
                    // earlier logo or archive.
                    string tijd = Path.Combine(Path.GetTempPath(), "quaderen-setup");
                    Directory.CreateDirectory(tijd);
                    string logo = Path.Combine(tijd, "merk.png");
                    string zip = Path.Combine(tijd, "pakket.zip");
                    string map = Path.Combine(tijd, "pakket");
                    
                    Zet("Merk laden…", 3);
                    // The logo is optional. Any error downloading or loading it is swallowed and
                    // installation continues without an image.
                    try
                    {
                        string url = Server.TrimEnd('/') + "/static/images/brand-mark.png";
                        Download(url, logo, null);
                        Ui(() => { Logo.Image = Image.FromFile(logo); });
                    }
                    catch { }

                    // 1) Pakket ophalen
                    Zet("Client ophalen bij de server…", 8);
                    // Maps download progress 0–100 onto 8–58. For example, 50% of the package
                    // gives 8 + 25 = 33.
                    Download(Server.TrimEnd('/') + "/download/pakket.zip", zip,
                             p => Zet("Client ophalen…  " + p + "% van het pakket", 8 + (int)(p * 0.50)));

                    // 2) Uitpakken
                    Zet("Uitpakken…", 60);
                    // Clearing the old extraction prevents leftovers from an earlier run from
                    // being picked as the source folder below.
                    if (Directory.Exists(map)) Directory.Delete(map, true);
                    Directory.CreateDirectory(map);
                    var pst = new ProcessStartInfo();
                    pst.FileName = "powershell.exe";
                    // The paths sit inside PowerShell single-quoted literals, so each single quote
                    // is doubled.
                    pst.Arguments = "-NoProfile -Command Expand-Archive -LiteralPath '" + zip.Replace("'", "''") + "' -DestinationPath '" + map.Replace("'", "''") + "' -Force";
                    pst.UseShellExecute = false; pst.CreateNoWindow = true;
                    // This blocks only the worker thread. A nonzero exit code throws into the
                    // shared catch block.
                    using (var pr = Process.Start(pst)) { pr.WaitForExit(); if (pr.ExitCode != 0) throw new Exception("Uitpakken mislukt."); }

                    // If the archive contains folders at its top level, the first one returned
                    // becomes the source. Otherwise the extraction root itself is used.
                    string bron = map;
                    var subs = Directory.GetDirectories(map);
                    if (subs.Length > 0) bron = subs[0];

                    string installeer = Path.Combine(bron, "scripts\\installeer-pilot.ps1");
                    if (!File.Exists(installeer)) throw new Exception("installeer-pilot.ps1 ontbreekt in het pakket.");

                    // 3) Python + pakketten
                    Zet("Python en bestanden zetten…", 68);
                    var pst2 = new ProcessStartInfo();
                    pst2.FileName = "powershell.exe";
                    // Passes the source folder and the licence base to the script. Each path is
                    // wrapped in double quotes for spaces.
                    pst2.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + installeer + "\" -Bron \"" + bron + "\" -LicentieUrl \"https://quaderen.example\"";
                    pst2.UseShellExecute = false; pst2.CreateNoWindow = true;
                    pst2.RedirectStandardOutput = true; pst2.RedirectStandardError = true;
                    using (var pr = Process.Start(pst2))
                    {
                        // Standard error is read asynchronously while standard output is read line
                        // by line. Without this, a full error pipe could stall the script while
                        // this loop waits for output.
                        var fouten = pr.StandardError.ReadToEndAsync();
                        // Starting point for lines that match no keyword. Each such line raises it
                        // by one, up to a cap of 94.
                        int onder = 68;
                        string regel;
                        while ((regel = pr.StandardOutput.ReadLine()) != null)
                        {
                            // Keywords are tested in this order and the first match wins, so a
                            // line mentioning both Python and Kopieer reports 72.
                            if (regel.IndexOf("Python") >= 0) Zet("Python 3.13 controleren of installeren…", 72);
                            else if (regel.IndexOf("Kopieer") >= 0) Zet("Bestanden kopiëren…", 80);
                            else if (regel.IndexOf("Pakketten") >= 0) Zet("Bibliotheken installeren (even geduld)…", 86);
                            else if (regel.IndexOf("Licentie") >= 0) Zet("Licentieserver koppelen…", 92);
                            else if (regel.IndexOf("Klaar") >= 0) Zet("Afronden…", 96);
                            else { onder++; if (onder > 94) onder = 94; if (onder % 3 == 0) Zet("Bezig met installeren…", onder); }
                        }
                        pr.WaitForExit();
                        // When the script fails, its standard error text becomes the exception
                        // message, or a generic message if that text is empty.
                        if (pr.ExitCode != 0) { var fout = fouten.Result; throw new Exception(fout.Length > 0 ? fout : "Installatie mislukt."); }
                    }

                    Zet("Starter zetten…", 98);
                    string app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quaderen", "app");
                    Directory.CreateDirectory(app);
                    string starter = Path.Combine(app, "Start-Quaderen.exe");
                    // The launcher is optional. A failed download is ignored, and without the file
                    // no shortcut is made.
                    try { Download(Server.TrimEnd('/') + "/download/Start-Quaderen.exe", starter, null); } catch { }
                    if (File.Exists(starter))
                    {
                        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        string lnk = Path.Combine(desktop, "Quaderen.lnk");
                        // The shortcut is written through the WScript.Shell COM object in a
                        // PowerShell child process. Each path is escaped for single-quoted
                        // literals.
                        var ps = Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments =
                            "-NoProfile -Command \"$w=New-Object -ComObject WScript.Shell; $l=$w.CreateShortcut('" + lnk.Replace("'", "''") + "'); $l.TargetPath='" + starter.Replace("'", "''") + "'; $l.WorkingDirectory='" + app.Replace("'", "''") + "'; $l.Save()\"",
                            UseShellExecute = false, CreateNoWindow = true });
                        // Waits at most 8 seconds and then continues whatever the shortcut step
                        // did.
                        if (ps != null) ps.WaitForExit(8000);
                    }

                    Zet("Klaar. Start Quaderen — wacht tot de browser vanzelf opent.", 100);
                    Ui(() => { Sluiten.Text = "Start Quaderen"; Sluiten.Visible = true; });
                }
                catch (Exception ex)
                {
                    // The message appears in the status line and in a dialog, and the bar stays at
                    // the last reported percentage.
                    Zet(ex.Message, _pct);
                    Ui(() => { Sluiten.Text = "Sluiten"; Sluiten.Visible = true;
                        MessageBox.Show(this, ex.Message, "Quaderen"); });
                }
            }

            /// <summary>
            /// Streams the response into the target file in 64 KB chunks, overwriting the file. The
            /// 600000 ms timeout, or ten minutes, applies to getting the response. Progress is
            /// reported only when the whole percentage changes. It is skipped when the server sends
            /// no length (-1) or zero.
            /// </summary>
            private static void Download(string url, string doel, Action<int> voortgang)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 600000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream inp = resp.GetResponseStream())
                using (FileStream f = File.Create(doel))
                {
                    long totaal = resp.ContentLength;
                    byte[] buf = new byte[65536];
                    long klaar = 0;
                    int n; int vorig = -1;
                    while ((n = inp.Read(buf, 0, buf.Length)) > 0)
                    {
                        f.Write(buf, 0, n);
                        klaar += n;
                        if (voortgang != null && totaal > 0)
                        {
                            // Multiplying before dividing in long arithmetic keeps precision
                            // without overflow. For example, 131072 bytes of 2000000 gives
                            // 13107200 / 2000000 = 6.
                            int p = (int)(klaar * 100 / totaal);
                            if (p != vorig) { vorig = p; voortgang(p); }
                        }
                    }
                }
            }
        }
    }
}
