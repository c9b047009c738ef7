/*
 * Runs the main WPF window of a tool that puts an image for a chosen device onto a removable card
 * or a cabled device, can reset a cabled device to its factory state, can replace its own EXE with
 * a newer version, and can link itself to a dashboard account. The window and its controls come
 * from embedded XAML. The device list (manifest) is fetched in the background and turned into one
 * tile per device. Every change of tile, mode or input re-runs the checks that set the hints and
 * decide whether Start is enabled. Long jobs run on a worker task and report into a shared
 * Hashtable, and a 400 ms dispatcher timer polls that table for step, text, percent, log lines and
 * the finished flag. Worker tasks never touch controls; they hand their results back to the UI
 * thread through Ui.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using Tr = System.ValueTuple<string, object>;

namespace GalteBex
{
    /// <summary>
    /// Holds all UI state. Fields are read and written on the UI thread, except the `stand`
    /// Hashtable, which a worker task and the timer share while a job runs.
    /// </summary>
    internal sealed class Fenster
    {
        /// <summary>
        /// Loaded from the embedded "Fenster.xaml" resource in the constructor; every named control
        /// below is looked up inside it.
        /// </summary>
        public readonly Window Window;
        /// <summary>
        /// Path prefix for the self-test, or null. When set, results go to prefix + ".txt" and
        /// screenshots to prefix-id.png. Closing the window then asks no question, and the silent
        /// connection check is skipped.
        /// </summary>
        private readonly string selbsttest;
        /// <summary>
        /// With GALTEBEX_VIRTUELL=1, the media search and the job are also asked to include virtual
        /// disks via the AuchVirtuell switch.
        /// </summary>
        private readonly bool virtuell = Environment.GetEnvironmentVariable("GALTEBEX_VIRTUELL") == "1";
        /// <summary>
        /// Set to 1 only when the self-test fails to load the device list.
        /// </summary>
        public int Rueckgabe;

        /// <summary>
        /// Server answer from "Get-WFManifest"; null until the first load succeeds, and KannStarten
        /// refuses to start while it is null.
        /// </summary>
        private object manifest;
        /// <summary>
        /// Base from which the manifest came. A value starting with "http" counts as a server;
        /// anything else makes the status line say the list is a test list.
        /// </summary>
        private string basis = "";
        private List<object> geraete = new List<object>();
        /// <summary>
        /// Progress table of the running or last job. The worker writes Schritt, Text, Prozent,
        /// Protokoll, Fehler, Ergebnis and Fertig into it; the UI writes Abbruch.
        /// </summary>
        private Hashtable stand;
        /// <summary>
        /// True from Beginnen until Beenden. While it is true, device choice, media search and the
        /// Start check are frozen.
        /// </summary>
        private bool laeuft;
        /// <summary>
        /// Marks the current job as a self-update, which changes the texts and, on success, ends in
        /// a restart instead of unlocking.
        /// </summary>
        private bool erneuern;
        /// <summary>
        /// Position of the chosen device in geraete; -1 means none, and Geraet then yields null.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// Media found by the last search, in the same order as the entries of Liste, so
        /// Liste.SelectedIndex indexes this list.
        /// </summary>
        private List<object> medien = new List<object>();
        /// <summary>
        /// Keeps the timer from starting a second media search while one is still running.
        /// </summary>
        private bool suchtMedien;

        /// <summary>
        /// Two separate Kern instances: this one answers short queries (manifest, media,
        /// connection), so they can still run while `arbeit` is busy with a job or download. Both
        /// are created lazily and thread-safely on first use.
        /// </summary>
        private readonly Lazy<Kern> abfrage = new Lazy<Kern>(() => new Kern(), true);
        private readonly Lazy<Kern> arbeit = new Lazy<Kern>(() => new Kern(), true);

        /// <summary>
        /// Number of log lines already copied into Protokoll; reset to 0 for each new job.
        /// </summary>
        private int gezeigt;
        /// <summary>
        /// Counts timer ticks; used only to space out the idle media searches.
        /// </summary>
        private int takt;
        private readonly Grid Kacheln;
        private readonly ComboBox Liste;
        private readonly Border Segmente;
        private readonly RadioButton Einrichten;
        private readonly RadioButton Werks;
        private readonly TextBox WlanName;
        private readonly PasswordBox WlanPasswort;
        private readonly TextBox Code;
        private readonly TextBlock StandText;
        private readonly TextBlock NeuLink;
        private readonly TextBlock LadeText;
        private readonly TextBlock LadeFehler;
        private readonly StackPanel LadeFehlerBlock;
        private readonly TextBlock ZielTitel;
        private readonly TextBlock ZielHinweis;
        private readonly StackPanel ZielBlock;
        private readonly TextBlock WlanNameLeer;
        private readonly TextBlock WlanPasswortLeer;
        private readonly StackPanel WlanBlock;
        private readonly TextBlock WlanHinweis;
        private readonly TextBlock CodeNr;
        private readonly TextBlock CodeHinweis;
        private readonly StackPanel CodeBlock;
        private readonly Button Start;
        private readonly Button NochmalKnopf;
        private readonly TextBlock Schritt;
        private readonly TextBlock Detail;
        private readonly ProgressBar Balken;
        private readonly TextBox Protokoll;
        private readonly TextBlock VerbundenText;
        private readonly StackPanel VerbundenBlock;
        private readonly TextBlock VerbindenLink;
        private readonly TextBlock TrennenLink;
        /// <summary>
        /// Dashboard key of this tool, or null when not connected. Without it a job needs a join
        /// code.
        /// </summary>
        private string werkzeugToken;
        private string betrieb;

        /// <summary>
        /// Shared brushes, frozen once in Pinsel so the same instances can be assigned to many
        /// controls.
        /// </summary>
        private static readonly Brush Gruen = Pinsel("#3F9E3A");
        private static readonly Brush Dunkel = Pinsel("#18201C");
        private static readonly Brush Grau = Pinsel("#68726C");
        private static readonly Brush Rot = Pinsel("#BE3228");
        private static readonly Brush Linie = Pinsel("#DEE3DF");
        private static readonly Brush Flaeche = Pinsel("#F6F8F6");
        /// <summary>
        /// Parses a hex colour such as "#3F9E3A" into a SolidColorBrush and freezes it, which makes
        /// it read-only.
        /// </summary>
        private static Brush Pinsel(string f) { var b = (SolidColorBrush)new BrushConverter().ConvertFrom(f); b.Freeze(); return b; }

        /// <summary>
        /// Builds the window from XAML, wires all events and restores the saved connection and WLAN
        /// name. Loading the manifest only starts once the window has loaded.
        /// </summary>
        public Fenster(string selbsttest)
        {
            this.selbsttest = selbsttest;
            // Das XAML liegt als eingebettete Ressource in der EXE.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenster.xaml"))
                Window = (Window)XamlReader.Load(s);
            // A missing or broken icon resource is ignored; the window just keeps the default
            // icon.
            try
            {
                using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Symbol.ico"))
                    Window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { }

            // Finde casts what FindName returns, so a control missing from the XAML leaves a null
            // field, and a control of another type throws here.
            StandText = Finde<TextBlock>("StandText");
            NeuLink = Finde<TextBlock>("NeuLink");
            LadeText = Finde<TextBlock>("LadeText");
            LadeFehler = Finde<TextBlock>("LadeFehler");
            LadeFehlerBlock = Finde<StackPanel>("LadeFehlerBlock");
            ZielTitel = Finde<TextBlock>("ZielTitel");
            ZielHinweis = Finde<TextBlock>("ZielHinweis");
            ZielBlock = Finde<StackPanel>("ZielBlock");
            WlanNameLeer = Finde<TextBlock>("WlanNameLeer");
            WlanPasswortLeer = Finde<TextBlock>("WlanPasswortLeer");
            WlanBlock = Finde<StackPanel>("WlanBlock");
            WlanHinweis = Finde<TextBlock>("WlanHinweis");
            CodeNr = Finde<TextBlock>("CodeNr");
            CodeHinweis = Finde<TextBlock>("CodeHinweis");
            CodeBlock = Finde<StackPanel>("CodeBlock");
            Kacheln = Finde<Grid>("Kacheln");
            Liste = Finde<ComboBox>("Liste");
            Segmente = Finde<Border>("Segmente");
            Einrichten = Finde<RadioButton>("Einrichten");
            Werks = Finde<RadioButton>("Werks");
            WlanName = Finde<TextBox>("WlanName");
            WlanPasswort = Finde<PasswordBox>("WlanPasswort");
            Code = Finde<TextBox>("Code");
            Start = Finde<Button>("Start");
            NochmalKnopf = Finde<Button>("NochmalKnopf");
            Schritt = Finde<TextBlock>("Schritt");
            Detail = Finde<TextBlock>("Detail");
            Balken = Finde<ProgressBar>("Balken");
            Protokoll = Finde<TextBox>("Protokoll");
            VerbundenText = Finde<TextBlock>("VerbundenText");
            VerbundenBlock = Finde<StackPanel>("VerbundenBlock");
            VerbindenLink = Finde<TextBlock>("VerbindenLink");
            TrennenLink = Finde<TextBlock>("TrennenLink");

            // The two links share a spot: VerbindungZeigen shows only one of them, depending on
            // whether a token is stored.
            VerbindenLink.MouseLeftButtonUp += delegate { Verbinden(); };
            TrennenLink.MouseLeftButtonUp += delegate { Trennen(); };
            // Restores the stored dashboard connection; the silent check against the server
            // follows later in Aufbauen.
            var verbindung = Verbindung.Lesen();
            werkzeugToken = verbindung.Token; betrieb = verbindung.Betrieb;
            StandText.Text = "Werkzeug " + Programm.Version + " für Windows";
            // Pre-fills the last WLAN name that Starten saved; a missing file leaves the box
            // empty.
            try { WlanName.Text = File.ReadAllText(Path.Combine(Programm.Ordner, "wlan-name.txt")).Trim(); } catch { }

            // One button for both actions: while a job runs, Sperren relabels it and keeps it
            // enabled as the abort button.
            Start.Click += delegate { if (laeuft) Abbrechen(); else Starten(); };
            NochmalKnopf.Click += delegate { Laden(); };
            NeuLink.MouseLeftButtonUp += delegate { Erneuern(); };

            // Every input that KannStarten or Hinweise reads re-runs both, so the hints and the
            // Start state never lag behind the form.
            Liste.SelectionChanged += delegate { PruefeStart(); };
            Werks.Checked += delegate { Ansicht(); PruefeStart(); };
            Einrichten.Checked += delegate { Ansicht(); PruefeStart(); };
            WlanName.TextChanged += delegate { Hinweise(); PruefeStart(); };
            WlanPasswort.PasswordChanged += delegate { Hinweise(); PruefeStart(); };
            Code.TextChanged += delegate { Hinweise(); PruefeStart(); };

            // Läuft das Werkzeug noch, bekommt der Nutzer erst eine Nachfrage.
            Window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // Nothing to ask when no job is running; the self-test closes the window itself
                // and must never be held up by a dialog.
                if (!laeuft || selbsttest != null) return;
                if (MessageBox.Show(Window, "Es läuft noch ein Vorgang. Wirklich abbrechen und schließen?",
                    "GalteBex", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    // Cancelling the close keeps the window and the job alive.
                    e.Cancel = true;
                    return;
                }
                // The window closes anyway; the flag only asks the worker to stop, and nothing
                // here waits for it to finish.
                if (stand != null) stand["Abbruch"] = true;
            };

            // Drives Ticken: progress while a job runs, and media polling when idle.
            var uhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            uhr.Tick += delegate { Ticken(); };
            // The manifest is loaded only once the window is visible, so the "loading" text is
            // shown while the request runs.
            Window.Loaded += delegate { Laden(); uhr.Start(); };

            // Sets the initial hint texts before any device is known.
            Hinweise();
        }

        /// <summary>
        /// Casts the named element from the loaded XAML to the expected control type.
        /// </summary>
        private T Finde<T>(string n) { return (T)Window.FindName(n); }
        /// <summary>
        /// Queues the action on the UI thread and returns at once; worker tasks use it for every
        /// change to controls or fields.
        /// </summary>
        private void Ui(Action a) { Window.Dispatcher.BeginInvoke(a); }

        // ---------- Manifest ----------

        private object Geraet { get { return index < 0 || index >= geraete.Count ? null : geraete[index]; } }
        /// <summary>
        /// Kind of the chosen device from its "art" field; empty when no device is chosen.
        /// </summary>
        private string Art { get { return Kern.Txt(Geraet, "art", ""); } }
        /// <summary>
        /// Both card kinds write to a removable medium; any other kind is treated as a device
        /// attached by cable.
        /// </summary>
        private bool IstSd { get { return Art == "sd" || Art == "sd_wlan"; } }
        /// <summary>
        /// Only the "sd_wlan" kind needs WLAN data written to the card.
        /// </summary>
        private bool BrauchtWlan { get { return Art == "sd_wlan"; } }
        /// <summary>
        /// Factory mode counts only for a cabled device whose manifest has a factory entry (which
        /// makes Segmente visible), and only while its radio button is checked.
        /// </summary>
        private bool WerksAn { get { return !IstSd && Werks.IsChecked == true && Segmente.Visibility == Visibility.Visible; } }

        /// <summary>
        /// Fetches the manifest on a worker task. The retry button calls it again after an error.
        /// </summary>
        private void Laden()
        {
            // Hides an old error before a retry.
            LadeFehlerBlock.Visibility = Visibility.Collapsed;
            LadeText.Text = "Geräteliste wird geladen …";
            Task.Run(delegate
            {
                try
                {
                    // The query returns a dictionary whose Manifest and Basis entries are used
                    // below.
                    var d = (IDictionary)abfrage.Value.Eins("Get-WFManifest");
                    var m = d["Manifest"];
                    var b = (d["Basis"] ?? "").ToString();
                    // Only for a server source is the cache-clearing command run; any failure
                    // there is ignored so the list still loads.
                    if (b.StartsWith("http"))
                    {
                        try { abfrage.Value.Rufe("Clear-WFZwischenspeicher", new Tr("Manifest", m)); }
                        catch { }
                    }
                    // The fields are assigned on the UI thread, where Aufbauen and all readers
                    // run.
                    Ui(delegate
                    {
                        manifest = m; basis = b;
                        Aufbauen();
                    });
                    // Der Kern wird jetzt schon geladen, damit der erste Start nicht darauf warten muss.
                    _ = arbeit.Value;
                }
                catch (Exception x)
                {
                    Ui(delegate
                    {
                        LadeText.Text = "";
                        LadeFehler.Text = x.Message;
                        LadeFehlerBlock.Visibility = Visibility.Visible;
                        // In the self-test a failed load is written to the report, the exit code
                        // becomes 1 and the window closes.
                        if (selbsttest != null) { File.AppendAllText(selbsttest + ".txt", "SELBSTTEST FEHLER " + x.Message + "\r\n"); Rueckgabe = 1; Window.Close(); }
                    });
                }
            });
        }

        /// <summary>
        /// Rebuilds the tiles and the status line from the manifest, then selects the first device
        /// and, in the self-test, runs the test.
        /// </summary>
        private void Aufbauen()
        {
            // The "geraete" array of the manifest; its order sets both tile order and index.
            geraete = Kern.Liste(manifest, "geraete");
            LadeText.Text = "";
            Kacheln.Children.Clear();
            Kacheln.ColumnDefinitions.Clear();
            for (int i = 0; i < geraete.Count; i++)
            {
                // One star column per device, so all tiles get the same width.
                Kacheln.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var g = geraete[i];
                var k = new Button {
                    Style = (Style)Window.FindResource("Kachel"),
                    Content = Kern.Txt(g, "kurz", Kern.Txt(g, "name", "?"))
                };
                // Copied so that each click handler keeps its own number; the loop variable itself
                // keeps changing.
                int nr = i;
                k.Click += delegate { Waehlen(nr); };
                Grid.SetColumn(k, i);
                Kacheln.Children.Add(k);
            }
            // The manifest date must be exactly year-month-day with four, two and two digits; it
            // is shown as day.month.year.
            var listenStand = Kern.Txt(manifest, "stand", "");
            var text = "Werkzeug " + Programm.Version + " für Windows";
            DateTime geraetelisteVom;
            if (DateTime.TryParseExact(listenStand, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out geraetelisteVom))
                text += "\nGeräteliste vom " + geraetelisteVom.ToString("dd.MM.yyyy");
            else if (!basis.StartsWith("http")) text += "\nGeräteliste vom Test";
            // Replaces the version-only text that the constructor set.
            StandText.Text = text;
            var neu = NeueFassung();
            // Shown only when NeueFassung finds a newer version; a click on it runs Erneuern.
            NeuLink.Text = neu == null ? "" : "Neue Fassung " + neu + " — jetzt aktualisieren";
            NeuLink.Visibility = neu == null ? Visibility.Collapsed : Visibility.Visible;
            // Shows the stored connection state, then checks it against the server in the
            // background.
            VerbindungZeigen();
            VerbindungPruefen();
            // Picking the first device also starts its media search and sets the form up for it.
            if (geraete.Count > 0) Waehlen(0);
            // ContextIdle runs the self-test only after layout and rendering of the new tiles are
            // done.
            if (selbsttest != null)
                Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (Action)delegate { Selbsttest(); });
        }

        // Die neuere Fassung, die im Manifest des Servers steht, falls es eine gibt.
        private string NeueFassung()
        {
            // The version that the manifest lists for the tool's own EXE; empty when the entry is
            // missing.
            var aktuell = Kern.Txt(Kern.Feld(manifest, "werkzeug_exe"), "version", "");
            Version a, b;
            // If either version cannot be parsed, no update is offered.
            if (!Version.TryParse(aktuell, out a) || !Version.TryParse(Programm.Version, out b)) return null;
            // The comparison is numeric per part: 1.10.0 is newer than 1.9.2, although a text
            // comparison would order them the other way round.
            return a > b ? aktuell : null;
        }

        /// <summary>
        /// Makes device i the chosen one and resets the form for it; ignored while a job runs.
        /// </summary>
        private void Waehlen(int i)
        {
            if (laeuft) return;
            index = i;
            for (int k = 0; k < Kacheln.Children.Count; k++)
                ((Button)Kacheln.Children[k]).Tag = k == i ? "aktiv" : null;
            // Each device starts in setup mode, never in factory mode.
            Einrichten.IsChecked = true;
            // Emptied so no card of the previous device can be selected; MedienSuchen fills both
            // again.
            medien = new List<object>();
            Liste.Items.Clear();
            Schritt.Text = "Bereit"; Schritt.Foreground = Dunkel;
            Detail.Text = ""; Detail.Foreground = Grau;
            Balken.IsIndeterminate = false; Balken.Value = 0;
            // Ansicht must run before MedienSuchen, which decides by IstSd whether to search at
            // all.
            Ansicht();
            MedienSuchen();
            PruefeStart();
        }

        /// <summary>
        /// Shows or hides the blocks that fit the chosen device and mode, and labels the Start
        /// button.
        /// </summary>
        private void Ansicht()
        {
            var g = Geraet;
            // With no device chosen, the whole target block is hidden.
            ZielBlock.Visibility = g == null ? Visibility.Collapsed : Visibility.Visible;
            Liste.Visibility = IstSd ? Visibility.Visible : Visibility.Collapsed;
            // Werkszustand nur für ein Gerät, das im Manifest einen hat.
            Segmente.Visibility = !IstSd && Kern.Feld(g, "werkszustand") != null ? Visibility.Visible : Visibility.Collapsed;
            // Card kinds ask for a card; other devices show their short name, then the full name,
            // then a fixed word.
            ZielTitel.Text = IstSd ? "SD-Karte einlegen"
                : Kern.Txt(g, "kurz", Kern.Txt(g, "name", "Gerät")) + " anstecken";
            WlanBlock.Visibility = BrauchtWlan ? Visibility.Visible : Visibility.Collapsed;
            // The code step is numbered 4 when the WLAN step is shown before it, otherwise 3.
            CodeNr.Text = BrauchtWlan ? "4" : "3";
            // A factory reset takes no join code, so the code block is hidden in that mode.
            CodeBlock.Visibility = g != null && !WerksAn ? Visibility.Visible : Visibility.Collapsed;
            // The label follows the running state first and the mode second.
            Start.Content = laeuft ? "Abbrechen" : (WerksAn ? "Zurücksetzen" : "Start");
            Hinweise();
        }

        // ---------- Prüfungen ----------

        private static readonly Regex Zeichen = new Regex("[\\s\\-]");
        private static string CodeNorm(string t)
        {
            var s = Zeichen.Replace((t ?? "").ToUpperInvariant(), "");
            // Empty is its own case: callers treat "" as "no code", which is allowed only with a
            // dashboard token.
            if (s == "") return "";
            if (!Regex.IsMatch(s, "^[A-HJ-NP-Z2-9]{10}$") && !Regex.IsMatch(s, "^[A-HJ-NP-Z2-9]{6}$"))
                return null;
            return s;
        }

        /// <summary>
        /// Returns the first problem with the WLAN fields as a text, or null when there is none or
        /// no WLAN is needed.
        /// </summary>
        private string WlanFehler()
        {
            if (!BrauchtWlan) return null; // bei einer LAN-Buchse wird nichts geschrieben
            var name = WlanName.Text.Trim();
            var pass = WlanPasswort.Password;
            if (name == "") return "Ohne LAN-Buchse braucht die Box ein WLAN: Name eintragen.";
            // The limit counts UTF-8 bytes, not characters: a name of 20 letters of two bytes each
            // is 40 bytes and is refused.
            if (Encoding.UTF8.GetByteCount(name) > 32) return "Ein WLAN-Name hat höchstens 32 Zeichen.";
            // An empty password (open network) and exactly 64 hex digits are accepted before the
            // length check.
            if (pass == "" || Regex.IsMatch(pass, "^[0-9A-Fa-f]{64}$")) return null; // offenes WLAN / fester PSK
            // Any other password needs 8 to 63 characters; for example "1234567" with 7 fails.
            if (pass.Length < 8 || pass.Length > 63) return "Ein WLAN-Passwort hat 8 bis 63 Zeichen.";
            return null;
        }

        /// <summary>
        /// Writes the hints for target, WLAN and code and colours them red where input blocks the
        /// start.
        /// </summary>
        private void Hinweise()
        {
            if (IstSd)
                ZielHinweis.Text = medien.Count == 0 ? "Keine SD-Karte gefunden. Karte in den Kartenleser stecken, sie erscheint hier von selbst."
                    : medien.Count == 1 ? "Alles auf der gewählten Karte wird gelöscht."
                    : "Mehrere Wechselmedien gefunden. Bitte das richtige auswählen.";
            else if (WerksAn) ZielHinweis.Text = "Lyra mit dem USB-C-Kabel an diesen PC anstecken und eine Minute warten. Das Werks-Image von Luckfox wird neu aufgespielt (etwa 10 Minuten), alles auf der Lyra wird gelöscht.";
            else ZielHinweis.Text = Kern.Txt(Geraet, "vorher", "Lyra mit dem USB-C-Kabel an diesen PC anstecken und eine Minute warten.");

            // The WLAN hint shows the problem in red, or the general explanation in grey when
            // there is none.
            var w = WlanFehler();
            WlanHinweis.Text = w ?? "Der Zero hat keine LAN-Buchse. Mit diesem WLAN geht die Box beim ersten Start ins Internet. Die Daten stehen dafür auf der Karte, die Box nimmt das Passwort nach der Installation wieder herunter.";
            WlanHinweis.Foreground = w == null ? Grau : Rot;
            // Hidden rather than Collapsed, so the layout does not shift when typing starts.
            WlanNameLeer.Visibility = WlanName.Text == "" ? Visibility.Visible : Visibility.Hidden;
            WlanPasswortLeer.Visibility = WlanPasswort.Password == "" ? Visibility.Visible : Visibility.Hidden;

            // The checks are ordered: an invalid code first, then a valid code, then no code with
            // a token, and last no code without a token, which is the only other red case.
            var c = CodeNorm(Code.Text);
            if (c == null) { CodeHinweis.Text = "Ein Beitrittscode hat 10 Zeichen (Buchstaben und Ziffern, ohne I, O, 0 und 1)."; CodeHinweis.Foreground = Rot; return; }
            if (c != "") { CodeHinweis.Text = "Beitrittscode aus dem Dashboard („Energy Hub hinzufügen“): Die Box hängt nach der Installation gleich an ihrer Anlage."; CodeHinweis.Foreground = Grau; return; }
            if (werkzeugToken != null) { CodeHinweis.Text = "Ohne Code erscheint die Box bei " + (betrieb ?? "deinem Betrieb") + " als „nicht zugewiesen“. Mit Beitrittscode aus dem Dashboard hängt sie gleich an ihrer Anlage."; CodeHinweis.Foreground = Grau; return; }
            CodeHinweis.Text = "Ohne Beitrittscode muss GalteBex mit dem Dashboard verbunden sein (oben rechts „Mit Dashboard verbinden“)."; CodeHinweis.Foreground = Rot;
        }

        /// <summary>
        /// True only when no job runs, a manifest and a device exist, the code rule and the WLAN
        /// rule hold, and a card is chosen for card kinds.
        /// </summary>
        private bool KannStarten
        {
            get
            {
                if (laeuft || manifest == null || Geraet == null) return false;
                // Outside factory mode the code must be valid, or empty with a stored dashboard
                // token.
                if (!WerksAn)
                {
                    var c = CodeNorm(Code.Text);
                    if (c == null || (c == "" && werkzeugToken == null)) return false;
                }
                if (WlanFehler() != null) return false;
                // Card kinds also need a chosen entry in the media list.
                return !IstSd || Liste.SelectedIndex >= 0;
            }
        }

        /// <summary>
        /// While a job runs, Start is the abort button and must stay enabled, so nothing is
        /// checked.
        /// </summary>
        private void PruefeStart()
        {
            if (laeuft) return;
            // Start.IsEnabled is set from KannStarten every time the form changes.
            Start.IsEnabled = KannStarten;
        }

        /// <summary>
        /// Looks for removable media sized for the chosen card kind on a worker task and updates
        /// the list only when the result differs.
        /// </summary>
        private void MedienSuchen()
        {
            // Only for card kinds, only when idle, and never two searches at once.
            if (!IstSd || laeuft || suchtMedien || manifest == null) return;
            suchtMedien = true;
            // Kept so an answer that arrives after the device changed can be thrown away.
            var g = Geraet;
            // Size range in GB from the manifest, 4 to 128 when the fields are missing.
            var kleinGB = Kern.Zahl(g, "min_gb", 4);
            var grossGB = Kern.Zahl(g, "max_gb", 128);
            Task.Run(delegate
            {
                List<object> liste;
                // The switch is passed only when virtual disks are wanted; a failed search counts
                // as no media.
                try { liste = abfrage.Value.Rufe("Get-WFMedien", new Tr("MinGB", kleinGB), new Tr("MaxGB", grossGB), new Tr("AuchVirtuell", virtuell ? (object)SwitchParameter.Present : null)); }
                catch { liste = new List<object>(); }
                Ui(delegate
                {
                    // Cleared first, so the next tick may search again even if this result is
                    // thrown away.
                    suchtMedien = false;
                    // Throws away results for another device or ones that arrive after a job
                    // started.
                    if (g != Geraet || laeuft) return;
                    // The list is rebuilt only when the set of Kennung values or the count
                    // changed, so an unchanged result keeps the user's choice.
                    if (Kennungen(liste) != Kennungen(medien) || Liste.Items.Count != liste.Count)
                    {
                        // Die Nummer des Datenträgers kann von einem Einstecken zum nächsten wechseln;
                        // das Laufwerk bleibt gewählt, so lange die Karte da ist.
                        var vorher = Liste.SelectedIndex >= 0 && Liste.SelectedIndex < medien.Count
                            ? Kern.Txt(medien[Liste.SelectedIndex], "Kennung", "") : null;
                        // medien and Liste.Items are replaced together to stay parallel.
                        medien = liste;
                        Liste.Items.Clear();
                        foreach (var m in liste) Liste.Items.Add(Kern.Txt(m, "Anzeige", ""));
                        // The medium chosen before is found again by its Kennung.
                        var nach = liste.FindIndex(o => Kern.Txt(o, "Kennung", "") == vorher);
                        // If it is gone, a single medium is chosen automatically; with several
                        // none is, so the user has to pick one.
                        Liste.SelectedIndex = nach >= 0 ? nach : (liste.Count == 1 ? 0 : -1);
                    }
                    // The hint and the Start check depend on how many media were found and on the
                    // selection.
                    Hinweise(); PruefeStart();
                });
            });
        }

        // ---------- Start ----------

        private void Starten()
        {
            // The checks run again here, since the button state could be out of date.
            if (!KannStarten) return;
            var g = Geraet;
            var name = Kern.Txt(g, "name", "die Box");

            // The factory reset asks first, with No as the default answer.
            if (WerksAn && MessageBox.Show(Window,
                    "Alles auf der Lyra wird gelöscht, auch eine Installation als Energy Hub. Danach ist wieder das Werks-Image von Luckfox drauf.",
                    "Lyra auf Werkszustand zurücksetzen?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            object medium = null;
            if (IstSd)
            {
                // Valid because KannStarten required a selection and medien is parallel to
                // Liste.Items.
                medium = medien[Liste.SelectedIndex];
                if (MessageBox.Show(Window, "Alles auf „" + Kern.Txt(medium, "Anzeige", "") + "“ wird gelöscht und durch das Image für " + name + " ersetzt.",
                    "Karte löschen?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            }
            // Remembers the WLAN name for the next start; a write error does not stop the job.
            if (BrauchtWlan) { try { File.WriteAllText(Path.Combine(Programm.Ordner, "wlan-name.txt"), WlanName.Text.Trim(), Encoding.UTF8); } catch { } }

            // Gets a fresh progress table from the query core; this call runs synchronously on the
            // UI thread.
            var s = NeuerStand();
            // Every value the worker needs is copied here on the UI thread, since the task must
            // not read controls.
            var m = manifest; var b = basis; var werks = WerksAn;
            var code = werks ? "" : CodeNorm(Code.Text);
            var wn = WlanName.Text; var wp = WlanPasswort.Password;
            var v = virtuell;
            // The token goes along only when there is no code and no factory reset.
            var tok = !werks && code == "" ? werkzeugToken : null;
            // Locks the UI and sets `stand` before the worker starts, so the first tick already
            // sees the new table.
            Beginnen(s, false);
            Task.Run(delegate
            {
                // Runs the whole job in the work core. On an exception the first Fehler set by the
                // job is kept, and Fertig is always set at the end so Ticken can call Beenden.
                try { arbeit.Value.Rufe("Invoke-WFAuftrag", new Tr("Stand", s), new Tr("Geraet", g), new Tr("Manifest", m), new Tr("Basis", b), new Tr("Medium", medium), new Tr("Code", code), new Tr("AuchVirtuell", v ? (object)SwitchParameter.Present : null), new Tr("Werkszustand", werks ? (object)SwitchParameter.Present : null), new Tr("WlanName", wn), new Tr("WlanPasswort", wp), new Tr("WerkzeugToken", tok)); }
                catch (Exception x) { if (s["Fehler"] == null) s["Fehler"] = x.Message; }
                finally { s["Fertig"] = true; }
            });
        }

        /// <summary>
        /// Each job gets a new table from "New-WFStand", so values from an earlier job are never
        /// read again.
        /// </summary>
        private Hashtable NeuerStand()
        {
            return (Hashtable)abfrage.Value.Eins("New-WFStand");
        }

        /// <summary>
        /// Marks a job as running, resets progress and log, and locks the form.
        /// </summary>
        private void Beginnen(Hashtable s, bool alsUpdate)
        {
            stand = s; laeuft = true; erneuern = alsUpdate;
            gezeigt = 0;
            Protokoll.Clear();
            Schritt.Text = alsUpdate ? "Neue Fassung wird geladen" : "Wird gestartet";
            Schritt.Foreground = Dunkel;
            Detail.Text = ""; Detail.Foreground = Grau;
            Balken.IsIndeterminate = true;
            Sperren(true);
        }

        /// <summary>
        /// Only sets the flag the worker reads; the job ends when the worker sets Fertig.
        /// </summary>
        private void Abbrechen()
        {
            if (stand == null) return;
            // Ticken stops showing the worker's step once this flag is set, so the text below
            // stays visible.
            stand["Abbruch"] = true;
            Schritt.Text = "Wird abgebrochen …";
        }

        /// <summary>
        /// Locks (true) or unlocks (false) every input; Start stays usable in both states.
        /// </summary>
        private void Sperren(bool an)
        {
            Kacheln.IsEnabled = !an; Liste.IsEnabled = !an; Segmente.IsEnabled = !an;
            VerbindenLink.IsEnabled = !an; TrennenLink.IsEnabled = !an;
            WlanName.IsEnabled = !an; WlanPasswort.IsEnabled = !an; Code.IsEnabled = !an;
            NeuLink.IsEnabled = !an;
            if (an)
            {
                // While locked, Start turns into a neutral abort button with local colours.
                Start.Content = "Abbrechen"; Start.IsEnabled = true;
                Start.Background = Flaeche; Start.BorderBrush = Linie; Start.Foreground = Dunkel;
            }
            else
            {
                // Clearing the local values lets the style colours apply again.
                Start.ClearValue(Control.BackgroundProperty);
                Start.ClearValue(Control.BorderBrushProperty);
                Start.ClearValue(Control.ForegroundProperty);
                // Ansicht sets the Start label back and PruefeStart decides if it may be pressed.
                Ansicht();
                PruefeStart();
            }
        }

        // ---------- Fortschritt ----------

        private void Ticken()
        {
            // Counts every tick, also while a job runs.
            takt++;
            if (!laeuft || stand == null)
            {
                // When idle, every 7th tick searches media, which is every 2.8 seconds at 400 ms
                // per tick.
                if (takt % 7 == 0) MedienSuchen();
                return;
            }
            var s = stand;
            var sch = s["Schritt"]?.ToString();
            // After an abort the worker's step text no longer replaces the abort message.
            if (!string.IsNullOrEmpty(sch) && !((s["Abbruch"] as bool?) ?? false)) Schritt.Text = sch;
            Detail.Text = (s["Text"] ?? "").ToString();
            var pr = -1.0;
            try { pr = Convert.ToDouble(s["Prozent"], System.Globalization.CultureInfo.InvariantCulture); } catch { }
            // Values above 100 are shown as 100.
            if (pr >= 0) { Balken.IsIndeterminate = false; Balken.Value = Math.Min(100, pr); }
            else Balken.IsIndeterminate = true;

            ProtokollNachtragen(s);

            // On the tick that sees Fertig, the result is shown and the form unlocked.
            if ((s["Fertig"] as bool?) ?? false) Beenden(s);
        }

        // Nur die neuen Zeilen werden angehängt.
        private void ProtokollNachtragen(Hashtable s)
        {
            // The worker may add lines at the same time, so the list is read under its SyncRoot
            // lock.
            var z = s["Protokoll"] as IList;
            if (z == null) return;
            var neu = new StringBuilder();
            // gezeigt moves forward with each line copied, so each line is added once.
            lock (z.SyncRoot) { while (gezeigt < z.Count) neu.Append(z[gezeigt++]).Append("\r\n"); }
            if (neu.Length > 0) { Protokoll.AppendText(neu.ToString()); Protokoll.ScrollToEnd(); }
        }

        private void Beenden(Hashtable s)
        {
            // Picks up the last log lines before the final state is shown.
            ProtokollNachtragen(s);
            laeuft = false;
            var fehler = s["Fehler"]?.ToString();
            var erg = s["Ergebnis"] as IDictionary;
            Balken.IsIndeterminate = false;
            // An error wins over a result; without either, only the bar stops moving.
            if (!string.IsNullOrEmpty(fehler))
            {
                Balken.Value = 0;
                Schritt.Text = erneuern ? "Nicht aktualisiert" : "Nicht fertig geworden";
                Schritt.Foreground = Rot;
                Detail.Text = fehler; Detail.Foreground = Rot;
            }
            else if (erg != null)
            {
                Balken.Value = 100;
                Schritt.Text = "✔  " + erg["Titel"];
                Schritt.Foreground = Gruen;
                Detail.Text = (erg["Text"] ?? "").ToString(); Detail.Foreground = Dunkel;
                // After a successful job the join code is cleared, so it is not used twice by
                // accident.
                if (!erneuern) Code.Text = "";
            }
            // After a successful update the new EXE is started and this one shuts down; Background
            // priority lets queued UI work run first.
            if (erneuern && string.IsNullOrEmpty(fehler) && erg != null)
            {
                // By now this path holds the newly copied EXE.
                var neu = Programm.Exe;
                Window.Dispatcher.BeginInvoke((Action)(delegate
                {
                    try { Process.Start(new ProcessStartInfo(neu) { UseShellExecute = false }); }
                    catch { }
                    Application.Current.Shutdown();
                }), System.Windows.Threading.DispatcherPriority.Background);
                // Skips the unlock: the form stays locked until the shutdown.
                return;
            }
            // Clears the media list so the next search fills it again, then unlocks.
            erneuern = false;
            medien = new List<object>(); Liste.Items.Clear();
            Sperren(false);
            MedienSuchen();
        }

        // ---------- Aktualisierung ----------

        private void Erneuern()
        {
            // Starts the self-update; does nothing while a job runs or when no newer version is
            // listed.
            var version = NeueFassung();
            if (laeuft || version == null) return;
            var neu = Programm.Exe;
            // Ist der Ordner schreibgeschützt, wird das gemeldet.
            try
            {
                // Checks write access to the EXE folder by creating and deleting an empty probe
                // file.
                var probe = Path.Combine(Path.GetDirectoryName(neu), ".galtebex-probe");
                File.WriteAllText(probe, ""); File.Delete(probe);
            }
            catch
            {
                Schritt.Text = "Nicht aktualisiert"; Schritt.Foreground = Rot;
                Detail.Text = "In den Ordner „" + Path.GetDirectoryName(neu) + "“ darf das Werkzeug nicht schreiben. Bitte die neue Fassung aus dem Dashboard laden („Energy Hub hinzufügen“).";
                return;
            }
            // Yes is the default answer here, unlike the erase questions.
            if (MessageBox.Show(Window, "Das Werkzeug lädt die neue Fassung, prüft sie und startet danach neu.",
                    "Auf Fassung " + version + " aktualisieren?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                return;

            var s = NeuerStand();
            // The manifest entry for the tool's EXE; the download reads its data from it.
            var eintrag = Kern.Feld(manifest, "werkzeug_exe");
            var b = basis;
            // Uses the same progress table and timer path as a normal job, with update texts.
            Beginnen(s, true);
            Task.Run(delegate
            {
                try
                {
                    // Downloads the new EXE and returns the path of the stored file.
                    var datei = arbeit.Value.Eins("Get-WFDatei", new Tr("Stand", s), new Tr("Eintrag", eintrag), new Tr("Basis", b), new Tr("Titel", "Neue Fassung " + version), new Tr("Endung", ".exe"))?.ToString();
                    // Erst prüfen, dann die laufende Datei ersetzen (Windows erlaubt das Umbenennen
                    // einer laufenden EXE), zur Not bleibt die alte als ".alt" daneben stehen.
                    var kopf = FileVersionInfo.GetVersionInfo(datei).ProductVersion ?? "";
                    // The file's ProductVersion must begin with the version from the manifest, or
                    // nothing is replaced.
                    if (!kopf.StartsWith(version)) throw new Exception("Die geladene Fassung passt nicht zur Geräteliste. Nichts geändert.");
                    // Any old ".alt" copy is removed so the running EXE can be renamed to that
                    // name.
                    var zur = neu + ".alt";
                    if (File.Exists(zur)) File.Delete(zur);
                    File.Move(neu, zur);
                    // If the copy fails, the old EXE is moved back and the error is passed on to
                    // set Fehler.
                    try { File.Copy(datei, neu); }
                    catch { File.Move(zur, neu); throw; }

                    arbeit.Value.Rufe("Write-WFLog", new Tr("Stand", s), new Tr("Text", "Neue Fassung " + version + " eingesetzt: " + neu));
                    // The result entry is what makes Beenden start the new EXE.
                    s["Ergebnis"] = new Hashtable { { "Titel", "Fassung " + version + " eingesetzt" }, { "Text", "Das Werkzeug startet neu." } };
                }
                catch (Exception x) { s["Fehler"] = x.Message; }
                finally { s["Fertig"] = true; }
            });
        }

        // ---------- Verbindung mit dem Dashboard ----------

        private void VerbindungZeigen()
        {
            // Shows the connect link or the connected block, then re-runs the hints and the Start
            // check, since both depend on the token.
            var mit = werkzeugToken != null;
            VerbindenLink.Visibility = mit ? Visibility.Collapsed : Visibility.Visible;
            VerbundenBlock.Visibility = mit ? Visibility.Visible : Visibility.Collapsed;
            VerbundenText.Text = "Verbunden mit " + (betrieb ?? "dem Dashboard");
            Hinweise();
            PruefeStart();
        }

        // Prüft still, ob die Verbindung noch gilt und holt den Betriebsnamen ein.
        private void VerbindungPruefen()
        {
            // The token is copied so an answer for an old token can be told apart.
            var tok = werkzeugToken;
            // Skipped with no token and in the self-test.
            if (tok == null || selbsttest != null) return;
            Task.Run(delegate
            {
                try
                {
                    var a = abfrage.Value.Eins("Test-WFVerbindung", new Tr("WerkzeugToken", tok));
                    var b = Kern.Txt(a, "betrieb", null);
                    Ui(delegate
                    {
                        // Throws away the answer if the token changed in the meantime.
                        if (werkzeugToken != tok) return;
                        // A company name from the server is saved with the token and shown.
                        if (b != null) { betrieb = b; Verbindung.Speichern(tok, b); VerbindungZeigen(); }
                    });
                }
                catch (KernFehler x) when (x.Message.Contains("nicht mehr mit dem Dashboard verbunden"))
                {
                    // Nur im Dashboard getrennt: Die Verbindung löschen, statt bei jedem Aufruf einen Fehler zu zeigen.
                    Ui(delegate
                    {
                        // The server says the link was removed: the stored connection is deleted
                        // and the form shows it.
                        Verbindung.Loeschen(); werkzeugToken = null; betrieb = null;
                        VerbindungZeigen();
                        Schritt.Text = "Verbindung getrennt"; Schritt.Foreground = Rot;
                        Detail.Text = "Dieses Werkzeug wurde im Dashboard getrennt. Oben rechts neu verbinden."; Detail.Foreground = Rot;
                    });
                }
                catch { /* kein Netz: die alte Aussage bleibt stehen */ }
            });
        }

        /// <summary>
        /// Forgets the stored connection after asking; nothing is sent to the server.
        /// </summary>
        private void Trennen()
        {
            if (laeuft || werkzeugToken == null) return;
            if (MessageBox.Show(Window, "GalteBex vergisst die Verbindung zu " + (betrieb ?? "deinem Betrieb") +
                    ". Im Dashboard unter „Verbundene Werkzeuge“ lässt sie sich auch dort entfernen.",
                    "Verbindung trennen?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            Verbindung.Loeschen();
            werkzeugToken = null; betrieb = null;
            VerbindungZeigen();
        }

        /// <summary>
        /// Opens the connect dialog: the server gives a user code and a page, and a timer polls
        /// until the link is confirmed, refused or expired.
        /// </summary>
        private void Verbinden()
        {
            if (laeuft || manifest == null) return;
            Window dlg;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Verbinden.xaml"))
                dlg = (Window)XamlReader.Load(s);
            dlg.Owner = Window; dlg.Icon = Window.Icon;
            var codeText = (TextBlock)dlg.FindName("CodeText");
            var adresseText = (TextBlock)dlg.FindName("AdresseText");
            var status = (TextBlock)dlg.FindName("StatusText");
            var oeffnen = (Button)dlg.FindName("OeffnenKnopf");
            var schliessen = (Button)dlg.FindName("SchliessenKnopf");

            string adresse = null, geraeteToken = null;
            var uhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Opens the page through explorer.exe; quote marks are removed so the address stays
            // one argument.
            Action oeffneSeite = delegate { try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + adresse.Replace("\"", "") + "\"") { UseShellExecute = false }); } catch { } };
            // `fragt` prevents overlapping polls; `zu` records that the dialog has closed.
            bool fragt = false, zu = false;

            oeffnen.Click += delegate { if (adresse != null) oeffneSeite(); };
            schliessen.Click += delegate { dlg.Close(); };
            // Closing the dialog stops polling.
            dlg.Closed += delegate { zu = true; uhr.Stop(); };
            uhr.Tick += delegate
            {
                // No poll before the server has given a device token, and none while one is
                // pending.
                if (fragt || geraeteToken == null) return;
                fragt = true;
                var tok = geraeteToken;
                Task.Run(delegate
                {
                    try
                    {
                        var d = abfrage.Value.Eins("Get-WFVerbindenStand", new Tr("GeraeteToken", tok));
                        var st = Kern.Txt(d, "status", "");
                        Ui(delegate
                        {
                            fragt = false;
                            // Only the three known states change the dialog; any other status
                            // keeps polling.
                            if (st == "verbunden")
                            {
                                uhr.Stop();
                                var wt = Kern.Txt(d, "werkzeug_token", null);
                                var bn = Kern.Txt(d, "betrieb", null);
                                // A confirmation without a key counts as a failure, and polling
                                // has already stopped.
                                if (wt == null) { status.Text = "Der Server hat die Verbindung bestätigt, aber keinen Schlüssel geschickt. Bitte neu verbinden."; status.Foreground = Rot; return; }
                                // The key is stored, used at once, and the main window shows the
                                // company name.
                                Verbindung.Speichern(wt, bn);
                                werkzeugToken = wt; betrieb = bn;
                                VerbindungZeigen();
                                Programm.Protokolldatei("Mit dem Dashboard verbunden: " + bn + " (" + Kern.Txt(d, "nutzer", "") + ")");
                                status.Text = "✔  Verbunden mit " + bn + "."; status.Foreground = Gruen;
                                schliessen.Content = "Fertig"; oeffnen.IsEnabled = false;
                            }
                            else if (st == "abgelehnt") { uhr.Stop(); status.Text = "Im Dashboard abgelehnt. Fenster schließen und neu versuchen."; status.Foreground = Rot; }
                            else if (st == "abgelaufen") { uhr.Stop(); status.Text = "Der Code ist abgelaufen (10 Minuten). Fenster schließen und neu versuchen."; status.Foreground = Rot; }
                        });
                    }
                    catch (Exception x) { Ui(delegate { fragt = false; status.Text = "Warte auf die Bestätigung … (" + x.Message + ")"; }); }
                });
            };

            // Name under which this tool appears in the dashboard: version and computer name.
            var name = "GalteBex " + Programm.Version + " · Windows · " + Environment.MachineName;
            Task.Run(delegate
            {
                try
                {
                    var d = abfrage.Value.Eins("Start-WFVerbinden", new Tr("Name", name));
                    Ui(delegate
                    {
                        // Closed before the answer: no browser and no polling.
                        if (zu) return;
                        codeText.Text = Kern.Txt(d, "benutzer_code", "?");
                        adresse = Kern.Txt(d, "adresse", null);
                        geraeteToken = Kern.Txt(d, "geraete_token", null);
                        double iv = Kern.Zahl(d, "intervall", 5);
                        // The poll interval from the server is kept between 2 and 30 seconds: 1
                        // becomes 2, 60 becomes 30, and a missing value gives 5.
                        uhr.Interval = TimeSpan.FromSeconds(Math.Max(2, Math.Min(30, iv)));
                        adresseText.Text = "Oder am Handy öffnen: " + (adresse ?? "").Replace("https://", "");
                        status.Text = "Warte auf die Bestätigung im Dashboard …";
                        oeffnen.IsEnabled = adresse != null;
                        if (adresse != null) oeffneSeite();
                        uhr.Start();
                    });
                }
                catch (Exception x) { Ui(delegate { status.Text = x.Message; status.Foreground = Rot; codeText.Text = "–"; }); }
            });

            // Modal: the calls above deliver their answers through the dispatcher while this
            // waits.
            dlg.ShowDialog();
        }

        // ---------- Selbsttest ----------

        private void Selbsttest()
        {
            // Writes a report of connection state, version, devices and code checks, and takes a
            // screenshot for each device.
            var aus = new StringBuilder();
            aus.Append("SELBSTTEST Verbunden=" + (werkzeugToken != null) + " VerbindenLink=" + (VerbindenLink.Visibility == Visibility.Visible) + "\r\n");
            aus.Append("SELBSTTEST Version=" + Programm.Version + " Geraete=" + string.Join(",", geraete.Select(g => Kern.Txt(g, "id", ""))) + " Manifest=" + (manifest != null) + "\r\n");
            // Fills the box so CodeNorm can be seen to clean it to ten letters; "ABC" checks the
            // null case.
            Code.Text = "abcde-fghjk";
            aus.Append("SELBSTTEST Code=" + CodeNorm(Code.Text) + " Falsch=" + (CodeNorm("ABC") == null) + "\r\n");
            Code.Text = "";
            for (int i = 0; i < geraete.Count; i++)
            {
                // Chooses each device in turn and lays out the window so the screenshot shows its
                // form.
                Waehlen(i);
                Window.UpdateLayout();
                aus.Append("SELBSTTEST Gewaehlt=" + Kern.Txt(Geraet, "id", "") + " Titel=" + ZielTitel.Text + " Wlan=" + (WlanBlock.Visibility == Visibility.Visible) + " Werks=" + (Segmente.Visibility == Visibility.Visible) + " Start=" + Start.IsEnabled + "\r\n");
                Bild(selbsttest + "-" + Kern.Txt(Geraet, "id", "") + ".png");
            }
            File.AppendAllText(selbsttest + ".txt", aus.ToString());
            // Ends the self-test; Closing does not ask because selbsttest is set.
            Window.Close();
        }

        /// <summary>
        /// Saves the window's content as a PNG at the given path.
        /// </summary>
        private void Bild(string pfad)
        {
            // Weißer Hintergrund, sonst ist das PNG durchsichtig.
            FrameworkElement inhalt = VisualTreeHelper.GetChildrenCount(Window) > 0
                ? (FrameworkElement)VisualTreeHelper.GetChild(Window, 0)
                : (FrameworkElement)Window.Content;
            // Uses the size from the last layout pass, so UpdateLayout must have run.
            var w = inhalt.ActualWidth; var h = inhalt.ActualHeight;
            var bild = new DrawingVisual();
            using (var grafik = bild.RenderOpen())
            {
                grafik.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
                grafik.DrawRectangle(new VisualBrush(inhalt), null, new Rect(0, 0, w, h));
            }
            // 144 dpi is 1.5 times the usual 96, so pixel size is layout size times 1.5: 800 by
            // 600 gives 1200 by 900.
            var bmp = new RenderTargetBitmap((int)(w * 1.5), (int)(h * 1.5), 144, 144, PixelFormats.Pbgra32);
            bmp.Render(bild);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var s = File.Create(pfad)) enc.Save(s);
        }

        /// <summary>
        /// Joins the Kennung fields with ";" into one string, so two media lists can be compared in
        /// one step.
        /// </summary>
        static string Kennungen(List<object> x) { return string.Join(";", x.Select(o => Kern.Txt(o, "Kennung", ""))); }
    }
}
