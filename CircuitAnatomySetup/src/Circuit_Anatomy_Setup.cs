/*
 * Unpacks a zip embedded as the "app.zip" resource into a fixed temp folder and runs its
 * install.cmd, after an OK/Cancel prompt unless "/quiet" is passed. Main builds a small progress
 * window whose Shown handler starts a worker thread. That thread extracts entries, posts progress
 * to the form through BeginInvoke, runs the script and then closes the form. Any exception is kept
 * in a shared local that Main reads only after Application.Run returns, giving exit code 0 on
 * success, 1 on cancel and 2 on failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// A small self-unpacking setup for Circuit Anatomy. It ships the finished
/// installation inside itself, shows a simple dialog, and when the person says
/// OK it unpacks the app and lets its own installer add the
/// shortcuts and the registration, all without administrator rights.
/// </summary>
static class Setup
{
    [STAThread]
    static int Main(string[] args)
    {
        // Only the exact, case-sensitive argument "/quiet" matches; it skips the prompt, but the
        // progress window still appears.
        bool quiet = Array.IndexOf(args, "/quiet") >= 0;

        Application.EnableVisualStyles();

        if (!quiet && MessageBox.Show(
                "Install Circuit Anatomy for your Windows account?" + "\n\n" +
                "Type anything to get its Numerical Circuits code and see what it is made of, how it works and how it is made. It works offline." + "\n\n" +
                "Setup adds Start menu and desktop shortcuts and an entry in Settings > Apps. No administrator rights are needed.",
                "Circuit Anatomy Setup",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
        {
            return 1;
        }

        // The folder name is fixed, so leftovers from an earlier run are deleted before
        // extracting.
        string temp = Path.Combine(Path.GetTempPath(), "CircuitAnatomySetup");
        Exception failed = null;

        Form form = new Form();
        form.Text = "Circuit Anatomy Setup";
        form.Width = 420;
        form.Height = 140;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        // With no control box the window has no close button, so it can only be closed by the
        // worker's final Close call.
        form.ControlBox = false;

        Label label = new Label();
        label.Text = "Unpacking Circuit Anatomy...";
        label.Left = 16;
        label.Top = 14;
        label.Width = 380;

        ProgressBar bar = new ProgressBar();
        bar.Left = 16;
        bar.Top = 42;
        bar.Width = 372;
        bar.Height = 22;
        bar.Minimum = 0;
        // Extraction fills the bar up to 800 and the install step sets it to 900, so it never
        // reaches 1000 before the form closes.
        bar.Maximum = 1000;

        form.Controls.Add(label);
        form.Controls.Add(bar);

        // Starting the worker on Shown means the window handle already exists when the worker
        // calls BeginInvoke.
        form.Shown += delegate
        {
            Thread worker = new Thread(delegate ()
            {
                try
                {
                    if (Directory.Exists(temp)) Directory.Delete(temp, true);
                    Directory.CreateDirectory(temp);

                    // The trailing separator makes the prefix check exact, so a sibling such as
                    // "CircuitAnatomySetupX" fails StartsWith.
                    string root = temp.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
                    using (ZipArchive zip = new ZipArchive(res, ZipArchiveMode.Read))
                    {
                        int count = zip.Entries.Count;
                        int done = 0;

                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            done++;

                            // Resolve the target path and skip anything that would
                            // escape the folder (zip slip).
                            string target = Path.GetFullPath(Path.Combine(temp, entry.FullName));
                            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Zip entries whose names end in a slash are folders with no data, so
                            // only the folder is created.
                            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                            {
                                Directory.CreateDirectory(target);
                            }
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                using (Stream s = entry.Open())
                                using (FileStream f = File.Create(target))
                                {
                                    s.CopyTo(f);
                                }

                                // Only every tenth entry posts progress, which limits UI messages,
                                // and done also counts folders. With 250 entries and done at 120,
                                // the bar gets 800*120/250 = 384. The long keeps 800*done from
                                // overflowing.
                                if (done % 10 == 0)
                                {
                                    form.BeginInvoke((Action)(delegate () { bar.Value = (int)(800L * done / count); }));
                                }
                            }
                        }
                    }

                    form.BeginInvoke((Action)(delegate ()
                    {
                        label.Text = "Installing and adding shortcuts...";
                        bar.Value = 900;
                    }));

                    string cmd = Path.Combine(temp, "Circuit Anatomy", "install.cmd");
                    // cmd /c strips the outer pair of quotes, and the inner pair keeps the path,
                    // which contains a space, as one token.
                    ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"\"" + cmd + "\"\"");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;

                    Process p = Process.Start(psi);
                    // This blocks only the worker, and a nonzero exit code is turned into an
                    // exception that ends up in failed.
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new Exception("The installer step returned code " + p.ExitCode + ".");

                    // Cleanup errors are swallowed so they can't turn a finished install into a
                    // reported failure.
                    try { Directory.Delete(temp, true); } catch { }
                }
                catch (Exception ex)
                {
                    failed = ex;
                }

                // This runs after success and failure alike, and closing the form ends
                // Application.Run so Main can report the outcome.
                form.BeginInvoke((Action)(delegate () { form.Close(); }));
            });

            worker.IsBackground = true;
            worker.Start();
        };

        Application.Run(form);

        if (failed != null)
        {
            MessageBox.Show("Setup could not finish:" + "\n\n" + failed.Message,
                "Circuit Anatomy Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }

        return 0;
    }
}
