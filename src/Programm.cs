/*
 * Starts a WPF application, runs the main window and returns that window's result as the process
 * exit code. Before that, it deletes any file named like the executable with ".alt" appended and
 * reads an optional "--selbsttest" argument. Unhandled UI exceptions are logged to a file in the
 * data folder. In self-test mode they are also appended to a result file and end the process with
 * code 1; otherwise they are shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace GalteBex
{
    internal static class Programm
    {
        public static readonly string Version = typeof(Programm).Assembly.GetName().Version.ToString(3);
        public static string Exe
        {
            get { return Process.GetCurrentProcess().MainModule.FileName; }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Delete errors are swallowed so a locked file cannot stop startup.
            try { if (File.Exists(Exe + ".alt")) File.Delete(Exe + ".alt"); } catch { }

            string selbsttest = null;
            int i = Array.IndexOf(args, "--selbsttest");
            // For "--selbsttest out" the result file is "out.txt"; a trailing flag without a value
            // leaves self-test off.
            if (i >= 0 && i + 1 < args.Length) selbsttest = args[i + 1];

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                // Marking the exception handled keeps the application running after the message
                // box.
                e.Handled = true;
                Protokolldatei("ABSTURZ: " + e.Exception);
                if (selbsttest != null)
                {
                    File.AppendAllText(selbsttest + ".txt", "SELBSTTEST FEHLER " + e.Exception.Message + "\r\n");
                    Environment.Exit(1);
                }
                MessageBox.Show(e.Exception.Message, "GalteBex", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            var fenster = new Fenster(selbsttest);
            app.Run(fenster.Window);
            // Read only after Run returns, which happens when the main window closes.
            return fenster.Rueckgabe;
        }

        public static string Ordner
        {
            get
            {
                // GALTEBEX_ORDNER overrides the per-user data folder; an empty value falls back to
                // LocalApplicationData.
                string ordner = Environment.GetEnvironmentVariable("GALTEBEX_ORDNER");
                if (string.IsNullOrEmpty(ordner))
                    ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteBex");
                // Runs on every access; it does nothing if the folder already exists.
                Directory.CreateDirectory(ordner);
                return ordner;
            }
        }

        public static void Protokolldatei(string zeile)
        {
            try
            {
                // Each call appends one timestamped line, and any failure is ignored so logging
                // never throws.
                File.AppendAllText(Path.Combine(Ordner, "protokoll.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + zeile + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
