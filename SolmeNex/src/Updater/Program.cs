/*
 * Shows a small window whose progress bar counts patched files: once the form is shown, each URL
 * after the installation folder is patched in order, the bar is advanced and repainted, and
 * closing the form ends Application.Run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolmeNex;

namespace Updater
{
    static class Program
    {
        /// <summary>
        /// Updater.exe &lt;installation folder&gt; &lt;url&gt;...: patches each file in turn while the
        /// bar shows how many are done, then closes.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form { Text = "Updater", ClientSize = new Size(370, 40) };
            // Maximum is the URL count, args.Length - 1. With only the folder given it is 0, and
            // the loop below patches nothing.
            BrimeViaProgressBar bar = new BrimeViaProgressBar { Maximum = args.Length - 1, Location = new Point(10, 10) };
            form.Controls.Add(bar);
            form.Shown += delegate
            {
                for (int i = 1; i < args.Length; i++)
                {
                    new PatchFileInfo { Name = Path.GetFileName(new Uri(args[i]).LocalPath), LocalPath = "", InstallationPath = args[0], Location = args[i] }.Patch();
                    bar.Value = i;
                    bar.Refresh();
                    // The loop runs on the UI thread inside Shown, so DoEvents lets the window
                    // repaint between files.
                    Application.DoEvents();
                }
                form.Close();
            };
            Application.Run(form);
        }
    }
}
