/*
 * Exercises card discovery and the order pipeline by calling PowerShell commands through Kern,
 * against the card files, Lyra folder and dashboard server set up by the shared Umgebung fixture.
 * Each test gets a new Kern, the manifest and its base, and a status table from New-WFStand.
 * Invoke-WFAuftrag writes its progress into that table (Schritt, Prozent, Ergebnis, Protokoll),
 * and the tests read their results from it. AbbrechenBei runs an order on a background task and
 * sets Abbruch in the same table once a chosen step is reached, which is how cancellation is
 * tested.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GalteBex
{
    // Kartensuche und Aufträge (SD-Karte, Lyra) gegen die Stand-ins Storage und adb.
    [Collection("Kern")]
    public class AuftragTests : IDisposable
    {
        private readonly Umgebung u;
        private readonly Kern k = new Kern();
        /// <summary>
        /// Manifest object as Get-WFManifest returns it; basis is the location its file names are
        /// resolved against, filled through the out parameter below.
        /// </summary>
        private readonly object manifest;
        private readonly string basis;
        /// <summary>
        /// Status table shared between the test thread and the order task in AbbrechenBei; the
        /// order writes Schritt into it, and the test writes Abbruch.
        /// </summary>
        private readonly Hashtable s;

        /// <summary>
        /// xUnit builds a new instance for every test, so Kern and the status table are fresh each
        /// time, while Umgebung is the one shared collection fixture.
        /// </summary>
        public AuftragTests(Umgebung u)
        {
            this.u = u;
            manifest = Umgebung.Manifest(k, out basis);
            s = (Hashtable)k.Eins("New-WFStand");
        }

        /// <summary>
        /// Disposes the per-test Kern after each test.
        /// </summary>
        public void Dispose() => k.Dispose();

        /// <summary>Invoke-WFAuftrag mit den Parametern, die Fenster.Starten übergibt.</summary>
        private void Auftrag(string id, object medium = null, string code = "", string token = null, bool werks = false)
        {
            try
            {
                // AuchVirtuell is true because the test cards are plain files. Werkszustand is
                // passed as null rather than false; the card-list test shows that null for
                // AuchVirtuell counts as not set.
                k.Rufe("Invoke-WFAuftrag", ("Stand", s), ("Geraet", Umgebung.Geraet(manifest, id)), ("Manifest", manifest), ("Basis", basis),
                    ("Medium", medium), ("Code", code), ("AuchVirtuell", true), ("Werkszustand", werks ? (object)true : null),
                    ("WlanName", "Heimnetz"), ("WlanPasswort", "geheim123"), ("WerkzeugToken", token));
            }
            finally { s["Fertig"] = true; }
        }

        /// <summary>Bricht ab, sobald der Auftrag einen dieser Schritte erreicht.</summary>
        private string AbbrechenBei(Action auftrag, params string[] schritte)
        {
            // The order runs on a pool thread so this thread can watch Schritt while the order is
            // still working.
            var lauf = Task.Run(auftrag);
            while (!lauf.IsCompleted && !schritte.Contains(s["Schritt"] as string)) Thread.Sleep(1);
            s["Abbruch"] = true;
            // Task.Wait wraps the exception in an AggregateException; rethrowing the inner one
            // lets Assert.Throws match KernFehler exactly and return its message.
            return Assert.Throws<KernFehler>(() => { try { lauf.Wait(); } catch (AggregateException a) { throw a.InnerException; } }).Message;
        }

        private static JsonElement Json(string datei) => JsonDocument.Parse(File.ReadAllText(datei)).RootElement;

        /// <summary>
        /// Karte creates a 32 MiB file, which is about 0.03 GB in either unit. It is inside 0.01–1
        /// but outside 0.05–1 and 0.01–0.02. Without AuchVirtuell it is left out because it is only
        /// a file.
        /// </summary>
        [Fact]
        public void KartenlisteNachBusUndGroesse()
        {
            // For a file-backed card, Kennung is the path of the file itself.
            var datei = Kern.Txt(u.Karte(k, "liste"), "Kennung");
            Func<double, double, bool, bool> gefunden = (min, max, virtuell) => k.Rufe("Get-WFMedien", ("MinGB", min), ("MaxGB", max),
                ("AuchVirtuell", virtuell ? (object)true : null)).Any(m => Kern.Txt(m, "Kennung") == datei && Kern.Txt(m, "Anzeige").StartsWith("liste ("));
            Assert.True(gefunden(0.01, 1, true));
            Assert.False(gefunden(0.01, 1, false));
            Assert.False(gefunden(0.05, 1, true));
            Assert.False(gefunden(0.01, 0.02, true));
        }

        [Fact]
        public void SdWlanMitCode()
        {
            var medium = u.Karte(k, "wlan");
            var karte = Kern.Txt(medium, "Kennung");
            // SD order with a ten-character code and no tool token.
            Auftrag("zero", medium, "ABCDEFGHJK");
            var roh = File.ReadAllBytes(karte);
            // The card keeps its 32 MiB size (32 << 20 = 33,554,432 bytes); the image is written
            // over its start.
            Assert.Equal(32 << 20, roh.Length);
            // ZeroBild is only 24 MiB, so only that prefix of the card is compared with the
            // uncompressed image.
            Assert.True(roh.AsSpan(0, Umgebung.ZeroBild.Length).SequenceEqual(Umgebung.ZeroBild));
            // The configuration ends up in a folder next to the card file, named after it with
            // ".p1".
            var json = Json(Path.Combine(karte + ".p1", "galtebex.json"));
            Assert.Equal("zero", json.GetProperty("geraet").GetString());
            Assert.Equal("ABCDEFGHJK", json.GetProperty("code").GetString());
            Assert.Equal("Heimnetz", json.GetProperty("wlan_name").GetString());
            Assert.Equal("geheim123", json.GetProperty("wlan_passwort").GetString());
            Assert.Equal("Karte fertig", ((IDictionary)s["Ergebnis"])["Titel"]);
            Assert.Equal(100, Convert.ToInt32(s["Prozent"]));
        }

        [Fact]
        public void OhneCodeBoxSchluesselUndEntferntesWerkzeug()
        {
            // Pairs a tool through the dashboard and uses the token it receives in place of a
            // code.
            var token = Kern.Txt(u.Verbinden(k, "Werkzeug C", true), "werkzeug_token");
            var medium = u.Karte(k, "schluessel");
            var karte = Kern.Txt(medium, "Kennung");
            Auftrag("zero", medium, token: token);
            var json = Json(Path.Combine(karte + ".p1", "galtebex.json"));
            // With a token and no code, the configuration holds a key of at least 32 lowercase hex
            // characters and has no code field.
            Assert.Matches("^[0-9a-f]{32,}$", json.GetProperty("schluessel").GetString());
            Assert.False(json.TryGetProperty("code", out _));

            // After the tool is removed in the dashboard, the same token must be refused.
            u.Entfernen("Werkzeug C");
            medium = u.Karte(k, "entfernt");
            Assert.Contains("nicht mehr mit dem Dashboard verbunden", Assert.Throws<KernFehler>(() => Auftrag("zero", medium, token: token)).Message);
            // The new card was created zero-filled, so all-zero bytes show nothing was written
            // before the token was refused.
            Assert.All(File.ReadAllBytes(Kern.Txt(medium, "Kennung")), b => Assert.Equal(0, b));
        }

        [Fact]
        public void AbbruchBeimSchreiben()
        {
            var medium = u.Karte(k, "abbruch");
            // Cancels while the card is being erased or written; either step must end with the
            // message "Abgebrochen.".
            Assert.Equal("Abgebrochen.", AbbrechenBei(() => Auftrag("zero", medium, "ABCDEFGHJK"), "Karte wird gelöscht", "Image wird geschrieben"));
            // A cancelled order leaves no result and no configuration folder.
            Assert.Null(s["Ergebnis"]);
            Assert.False(Directory.Exists(Kern.Txt(medium, "Kennung") + ".p1"));
        }

        [Fact]
        public void KarteNichtMehrDa()
        {
            var medium = u.Karte(k, "weg");
            // The card disappears between listing and ordering; the order must fail and must not
            // recreate the file.
            File.Delete(Kern.Txt(medium, "Kennung"));
            Assert.Contains("nicht mehr da", Assert.Throws<KernFehler>(() => Auftrag("zero", medium, "ABCDEFGHJK")).Message);
            Assert.False(File.Exists(Kern.Txt(medium, "Kennung")));
        }

        [Fact]
        public void LyraEinrichtenUndWerkszustand()
        {
            var ordner = Path.Combine(u.Lyra, "userdata", "galtebex");
            // The Lyra directory exists only inside this test, and the finally block removes it
            // again.
            Directory.CreateDirectory(u.Lyra);
            try
            {
                Auftrag("lyra", code: "ABCDEFGHJK");
                Assert.Equal("Image der Lyra", File.ReadAllText(Path.Combine(ordner, "lyra.img")));
                Assert.Equal("ABCDEFGHJK", Json(Path.Combine(ordner, "galtebex.json")).GetProperty("code").GetString());
                // The manifest command writes {datei} into lauf.txt; the file must hold the
                // image's path under /userdata/galtebex.
                Assert.Equal("/userdata/galtebex/lyra.img", File.ReadAllText(Path.Combine(u.Lyra, "lauf.txt")).Trim());
                // The command's output line "40%" must show up in Protokoll.
                Assert.Contains(((IList)s["Protokoll"]).Cast<string>(), z => z.EndsWith("40%"));
                Assert.Equal("Lyra eingerichtet", ((IDictionary)s["Ergebnis"])["Titel"]);

                // Starts over with an empty Lyra so files from the first run cannot satisfy the
                // factory-reset checks, above all the missing galtebex.json.
                Directory.Delete(u.Lyra, true); Directory.CreateDirectory(u.Lyra);
                Auftrag("lyra", werks: true);
                Assert.Equal("Werks-Image", File.ReadAllText(Path.Combine(ordner, "werk.img")));
                Assert.Equal("/userdata/galtebex/werk.img", File.ReadAllText(Path.Combine(u.Lyra, "werk.txt")).Trim());
                Assert.False(File.Exists(Path.Combine(ordner, "galtebex.json")));
                Assert.Equal("Lyra im Werkszustand", ((IDictionary)s["Ergebnis"])["Titel"]);

                // Hand-made device whose command exits with code 3. It reuses the checksum of the
                // manifest's lyra image so the same lyra.img is accepted.
                var image = new Hashtable { { "datei", "lyra.img" }, { "befehl", "echo kaputt; exit 3" },
                    { "sha256", Kern.Txt(Kern.Feld(Umgebung.Geraet(manifest, "lyra"), "image"), "sha256") } };
                var geraet = new Hashtable { { "id", "lyra" }, { "art", "usb" }, { "image", image } };
                // The exit code appears in the error message as "Fehler 3".
                Assert.Contains("Fehler 3", Assert.Throws<KernFehler>(() => k.Rufe("Invoke-WFAuftrag", ("Stand", s), ("Geraet", geraet),
                    ("Manifest", manifest), ("Basis", basis), ("Code", "ABCDEFGHJK"))).Message);
            }
            finally { Directory.Delete(u.Lyra, true); }
        }

        [Fact]
        public void LyraNichtAngestecktAbgebrochen()
        {
            // No Lyra directory exists here, so the order stays in the search step until the
            // cancel flag stops it.
            Assert.Equal("Abgebrochen.", AbbrechenBei(() => Auftrag("lyra", code: "ABCDEFGHJK"), "Lyra wird gesucht"));
            Assert.Null(s["Ergebnis"]);
        }
    }
}
