/*
 * Downloads an installer described by an embedded resource, checks its SHA-256 against the
 * expected value, then runs it and reports the outcome as the process exit code. The resource
 * holds non-empty lines: a download URL, the exact byte size, the hex hash and the window title.
 * Main builds the form and starts Run once the form is shown. Run calls Download, hashes the file,
 * starts the installer and finally deletes the temporary folder and closes the form. The result is
 * 0 on success, 1 on cancellation (also the initial value) and 2 on any other error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class WindowsOnlineSetup : Form {
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly Button cancel;
    private readonly CancellationTokenSource cancellation;
    private bool finished;
    /// <summary>
    /// Stays 1 unless Run reaches success or an error, so closing before any outcome reads as
    /// cancelled.
    /// </summary>
    private int result = 1;

    private WindowsOnlineSetup(string title) {
        status = new Label { Left = 20, Top = 20, Width = 420, Height = 45 };
        progress = new ProgressBar { Left = 20, Top = 70, Width = 420 };
        cancel = new Button { Left = 340, Top = 110, Width = 100, Text = "Anulează" };
        cancellation = new CancellationTokenSource();
        Text = title;
        ClientSize = new Size(460, 153);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Controls.AddRange(new Control[] { status, progress, cancel });
        cancel.Click += delegate { cancellation.Cancel(); };
        // Blocks closing until Run sets finished. While the download can still be cancelled,
        // closing requests cancellation instead; once the installer is running, close attempts are
        // ignored.
        FormClosing += delegate(object sender, FormClosingEventArgs args) {
            if (finished) {
                return;
            }
            args.Cancel = true;
            if (cancel.Enabled) {
                cancellation.Cancel();
            }
        };
    }

    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string[] package;
        // Empty lines are dropped by the split, so the four values are read by position in their
        // non-empty order.
        using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ObvarelPackage")))
            package = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // In this mode the form only downloads and verifies, and error message boxes are
        // suppressed.
        bool verifyOnly = args.Length == 1 && args[0] == "/verify-only";
        using (WindowsOnlineSetup setup = new WindowsOnlineSetup(package[3])) {
            // Run catches all its own exceptions, so the async handler does not fault; result is
            // read only after the form closes.
            setup.Shown += async delegate {
                await setup.Run(package, verifyOnly);
            };
            Application.Run(setup);
            return setup.result;
        }
    }

    private async Task Run(string[] package, bool verifyOnly) {
        // A fresh random folder lets Download open the file with CreateNew without colliding with
        // an earlier run.
        string folder = Path.Combine(Path.GetTempPath(), "ObvarelSetup-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(folder, "Obvarel-setup.exe");
        try {
            Directory.CreateDirectory(folder);
            long size = long.Parse(package[1], System.Globalization.CultureInfo.InvariantCulture);
            status.Text = "Pasul 1 din 2: se descarcă Obvarel…";
            await Download(new Uri(package[0]), file, size);
            status.Text = "Pasul 1 din 2: se verifică descărcarea…";
            // The hash is computed off the UI thread and ignores the token, so cancellation is
            // checked right after. The hyphenated uppercase hex is compared case-insensitively
            // with the expected value.
            string actual = await Task.Run(delegate {
                using (FileStream stream = File.OpenRead(file))
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            });
            cancellation.Token.ThrowIfCancellationRequested();
            if (!string.Equals(actual, package[2], StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Fișierul descărcat nu corespunde versiunii publicate.");
            if (verifyOnly) {
                result = 0;
                return;
            }
            // From here the user cannot cancel, since the installer owns the rest of the process.
            cancel.Enabled = false;
            status.Text = "Pasul 2 din 2: urmează pașii din instalatorul Obvarel.";
            using (Process installer = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })) {
                await Task.Run(delegate { installer.WaitForExit(); });
                // Installer exit code 1 is treated like a user cancellation and yields result 1.
                if (installer.ExitCode == 1) throw new OperationCanceledException();
                if (installer.ExitCode != 0) throw new InvalidOperationException("Instalatorul a returnat codul " + installer.ExitCode + ".");
            }
            result = 0;
        } catch (OperationCanceledException) {
            result = 1;
        } catch (Exception exception) {
            result = 2;
            if (!verifyOnly) MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            try {
                File.Delete(file);
                // Directory.Delete is non-recursive, so a leftover file makes it throw, and that
                // error is swallowed.
                Directory.Delete(folder);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            // This must be set before Close, or the FormClosing handler would cancel the close.
            finished = true;
            Close();
        }
    }

    private async Task Download(Uri url, string file, long size) {
        // The linked source fires on either user cancellation or the 15-minute limit.
        using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token))
        using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
        using (HttpClient http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }) {
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            CancellationToken token = timeout.Token;
            try {
                using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token)) {
                    response.EnsureSuccessStatusCode();
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength != size)
                        throw new InvalidDataException("Dimensiunea instalatorului descărcat este incorectă.");
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                        byte[] buffer = new byte[65536];
                        long total = 0;
                        int read;
                        // The size is enforced as bytes arrive, so an oversized body stops before
                        // all of it is written.
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) != 0) {
                            total += read;
                            if (total > size) throw new InvalidDataException("Instalatorul depășește dimensiunea așteptată.");
                            await output.WriteAsync(buffer, 0, read, token);
                            // For example, size 1000 with 250 bytes read gives 25 percent.
                            progress.Value = (int)(total * 100 / size);
                        }
                        if (total != size) throw new InvalidDataException("Descărcarea este incompletă. Încearcă din nou.");
                    }
                }
            } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
                throw new TimeoutException("Descărcarea a durat prea mult. Încearcă din nou.");
            }
        }
    }
}
