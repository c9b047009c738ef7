/*
 * Tests manifest loading, file downloads with the local cache and checksum check, cache cleanup,
 * and pairing with the dashboard, each test with its own Kern. The server, its data folder and the
 * environment come from the shared Umgebung fixture. The GALTEBEX_MANIFEST environment variable
 * switches the manifest source from the server to a local file. It is reset in finally because all
 * tests share one process environment.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace GalteBex
{
    // Geräteliste, Downloads, Zwischenspeicher und Dashboard, über den Kern wie die EXE ihn lädt.
    [Collection("Kern")]
    public class KernTests
    {
        private readonly Umgebung u;
        public KernTests(Umgebung u) { this.u = u; }

        [Fact]
        public void GeraetelisteVomServerUndAusDatei()
        {
            using var k = new Kern();
            var m = Umgebung.Manifest(k, out var basis);
            // A manifest from the server gets the server address plus a trailing slash as its
            // base.
            Assert.Equal(u.Adresse + "/", basis);
            Assert.Equal("2026-12-01", Kern.Txt(m, "stand"));
            Assert.Equal("1.1.0", Kern.Txt(Kern.Feld(m, "werkzeug_exe"), "version"));
            Assert.Equal(new[] { "zero", "lyra" }, Kern.Liste(m, "geraete").Select(g => Kern.Txt(g, "id")));
            Assert.Equal(0.01, Kern.Zahl(Umgebung.Geraet(m, "zero"), "min_gb", 4));
            Assert.Matches("^[0-9a-f]{64}$", Kern.Txt(Kern.Feld(Umgebung.Geraet(m, "zero"), "image"), "sha256"));

            var datei = Path.Combine(u.Daten, "test.json");
            File.WriteAllText(datei, "{ \"geraete\": [ { \"id\": \"pi\", \"art\": \"sd\" } ] }");
            // With GALTEBEX_MANIFEST set, the manifest is read from that file, and its folder
            // becomes the base.
            Environment.SetEnvironmentVariable("GALTEBEX_MANIFEST", datei);
            try
            {
                m = Umgebung.Manifest(k, out basis);
                Assert.Equal(u.Daten, basis);
                Assert.Equal("sd", Kern.Txt(Kern.Liste(m, "geraete").Single(), "art"));
                // A path that does not exist must make Get-WFManifest fail with a message.
                Environment.SetEnvironmentVariable("GALTEBEX_MANIFEST", datei + ".fehlt");
                Assert.Contains("gibt es nicht", Assert.Throws<KernFehler>(() => k.Eins("Get-WFManifest")).Message);
            }
            finally { Environment.SetEnvironmentVariable("GALTEBEX_MANIFEST", null); }
        }

        [Fact]
        public void DownloadZwischenspeicherUndBeschaedigteDatei()
        {
            using var k = new Kern();
            var m = Umgebung.Manifest(k, out var basis);
            var eintrag = Kern.Feld(m, "werkzeug_exe");
            var s = (Hashtable)k.Eins("New-WFStand");
            // Loads the tool file; Titel becomes the status step, and Endung is the file
            // extension.
            Func<object> laden = () => k.Eins("Get-WFDatei", ("Stand", s), ("Eintrag", eintrag), ("Basis", basis), ("Titel", "Neue Fassung"), ("Endung", ".exe"));
            var server = Path.Combine(u.Daten, "GalteBex.exe");
            try
            {
                var pfad = (string)laden();
                Assert.Equal("neue Fassung", File.ReadAllText(pfad));
                // While downloading, the title is shown as Schritt, and Prozent ends at 100.
                Assert.Equal("Neue Fassung", s["Schritt"]);
                Assert.Equal(100.0, Convert.ToDouble(s["Prozent"]));
                // Auf dem Server beschädigt: die richtige Datei im Zwischenspeicher zählt weiter.
                File.WriteAllText(server, "kaputt");
                // The cached copy still matches the expected checksum, so it is returned without
                // reading the damaged server file.
                Assert.Equal(pfad, laden());
                File.Delete(pfad);
                // With the cache emptied, the damaged file is downloaded, fails the checksum check
                // and is rejected.
                Assert.Contains("beschädigt", Assert.Throws<KernFehler>(() => laden()).Message);
                // The pattern with "*" also matches files whose names only start with the cache
                // name, so no partial download may be left behind.
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(pfad), Path.GetFileName(pfad) + "*"));

                // aus einem Ordner statt vom Server
                File.WriteAllText(Path.Combine(u.Daten, "lokal.bin"), "aus dem Ordner");
                // A local entry with a checksum computed here; its base is a plain folder rather
                // than a server address.
                var lokal = new Hashtable { { "datei", "lokal.bin" }, { "sha256", Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(u.Daten, "lokal.bin")))) } };
                Assert.Equal("aus dem Ordner", File.ReadAllText((string)k.Eins("Get-WFDatei", ("Stand", s), ("Eintrag", lokal), ("Basis", u.Daten), ("Titel", "Lokal"), ("Endung", ".bin"))));
            }
            finally { File.WriteAllText(server, "neue Fassung"); }
        }

        [Fact]
        public void ZwischenspeicherBehaeltNurDieDateienDesManifests()
        {
            using var k = new Kern();
            var m = Umgebung.Manifest(k, out _);
            var ordner = Path.Combine(Environment.GetEnvironmentVariable("GALTEBEX_ORDNER"), "zwischenspeicher");
            Directory.CreateDirectory(ordner);
            // Cache files are named by sha256 plus ".img". This one belongs to the manifest's Lyra
            // factory image.
            var bleibt = Path.Combine(ordner, Kern.Txt(Kern.Feld(Umgebung.Geraet(m, "lyra"), "werkszustand"), "sha256") + ".img");
            // A name of the same shape whose hash is not in the manifest.
            var alt = Path.Combine(ordner, new string('a', 64) + ".img");
            File.WriteAllText(bleibt, ""); File.WriteAllText(alt, "");
            k.Rufe("Clear-WFZwischenspeicher", ("Manifest", m));
            Assert.True(File.Exists(bleibt));
            Assert.False(File.Exists(alt));
        }

        [Fact]
        public void VerbindenPruefenUndEntfernen()
        {
            using var k = new Kern();
            // Rejecting in the dashboard gives the status abgelehnt; confirming gives verbunden
            // and a token of 32 to 128 hex characters.
            Assert.Equal("abgelehnt", Kern.Txt(u.Verbinden(k, "Werkzeug B", false), "status"));
            var d = u.Verbinden(k, "Werkzeug A", true);
            Assert.Equal("verbunden", Kern.Txt(d, "status"));
            var token = Kern.Txt(d, "werkzeug_token");
            Assert.Matches("^[0-9a-f]{32,128}$", token);
            Assert.Equal("Testbetrieb", Kern.Txt(d, "betrieb"));
            Assert.Equal("Testbetrieb", Kern.Txt(k.Eins("Test-WFVerbindung", ("WerkzeugToken", token)), "betrieb"));
            u.Entfernen("Werkzeug A");
            // After removal, Test-WFVerbindung refuses the old token with a message.
            Assert.Contains("nicht mehr mit dem Dashboard verbunden", Assert.Throws<KernFehler>(() => k.Eins("Test-WFVerbindung", ("WerkzeugToken", token))).Message);
        }
    }
}
