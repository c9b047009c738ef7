/*
 * Sets up one environment for all Kern tests. It fills a temporary folder with server data: a
 * gzip-compressed image, two text images, a tool file and a manifest. It also creates an empty
 * folder for cards, sets the GALTEBEX_* variables and PSModulePath, and starts dashboard.py with
 * python3, taking the server address from its first output line. Its helpers load the manifest,
 * create and list test cards, and pair or remove tools through the dashboard's web forms. Parallel
 * tests are turned off because the tests share the process environment, the server and the static
 * image.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalteBex
{
    /// <summary>
    /// Startet den Dashboard-Stand-in über einem Datenordner und stellt die Einstellungen
    /// (GALTEBEX_*, PSModulePath) so, wie die EXE sie unter Windows hätte.
    /// </summary>
    public sealed class Umgebung : IDisposable
    {
        /// <summary>
        /// 24 &lt;&lt; 20 = 25,165,824 bytes of a repeating byte pattern. It is static, so
        /// AuftragTests can compare the written card against it.
        /// </summary>
        public static readonly byte[] ZeroBild = Enumerable.Range(0, 24 << 20).Select(i => (byte)(i % 251)).ToArray();
        public readonly string Adresse, Daten, Karten, Lyra;
        private readonly string wurzel;
        private readonly Process server;
        private readonly HttpClient http = new HttpClient();

        public Umgebung()
        {
            wurzel = Directory.CreateTempSubdirectory("galtebex").FullName;
            Daten = Directory.CreateDirectory(Path.Combine(wurzel, "daten")).FullName;
            Karten = Directory.CreateDirectory(Path.Combine(wurzel, "karten")).FullName;
            Lyra = Path.Combine(wurzel, "lyra");
            // Set before compression, so the file on disk and the array the tests compare match.
            ZeroBild[510] = 0x55; ZeroBild[511] = 0xAA;
            using (var gz = new GZipStream(File.Create(Path.Combine(Daten, "zero.img.gz")), CompressionLevel.Fastest))
                gz.Write(ZeroBild);
            File.WriteAllText(Path.Combine(Daten, "lyra.img"), "Image der Lyra");
            File.WriteAllText(Path.Combine(Daten, "werk.img"), "Werks-Image");
            File.WriteAllText(Path.Combine(Daten, "GalteBex.exe"), "neue Fassung");
            File.WriteAllText(Path.Combine(Daten, "manifest.json"), @"{
  ""stand"": ""2026-12-01"",
  ""werkzeug_exe"": { ""version"": ""1.1.0"", ""datei"": ""GalteBex.exe"" },
  ""geraete"": [
    { ""id"": ""zero"", ""art"": ""sd_wlan"", ""kurz"": ""Zero"", ""name"": ""Energy Box Zero"", ""min_gb"": 0.01, ""max_gb"": 1,
      ""image"": { ""datei"": ""zero.img.gz"" } },
    { ""id"": ""lyra"", ""art"": ""usb"", ""kurz"": ""Lyra"", ""name"": ""Energy Box Lyra"",
      ""image"": { ""datei"": ""lyra.img"", ""befehl"": ""echo {datei} > lauf.txt; echo 40%; echo 100%"" },
      ""werkszustand"": { ""datei"": ""werk.img"", ""befehl"": ""echo {datei} > werk.txt"" } }
  ]
}");
            // This folder is not created here; tests create subfolders such as the cache when they
            // need them.
            Environment.SetEnvironmentVariable("GALTEBEX_ORDNER", Path.Combine(wurzel, "ordner"));
            Environment.SetEnvironmentVariable("GALTEBEX_KARTEN", Karten);
            Environment.SetEnvironmentVariable("GALTEBEX_LYRA", Lyra);
            Environment.SetEnvironmentVariable("GALTEBEX_ADB", Pfad("stubs", "adb"));
            // Puts the project's stubs folder ahead of the existing module path, so modules found
            // there take precedence.
            Environment.SetEnvironmentVariable("PSModulePath", Pfad("stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath"));
            // Standard output is redirected so the constructor can read the address the server
            // prints first; ReadLine blocks until that line arrives.
            server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Pfad("stubs", "dashboard.py"), "0", Daten }, RedirectStandardOutput = true });
            Adresse = server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("GALTEBEX_SERVER", Adresse);
        }

        /// <summary>Ein Pfad im Projekt, von der Test-DLL aus gesucht.</summary>
        public static string Pfad(params string[] teile)
        {
            // Climbs from the test assembly's folder to the first parent that contains
            // src/Fenster.cs and treats it as the project root.
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "src", "Fenster.cs"))) d = d.Parent;
            return Path.Combine(d.FullName, Path.Combine(teile));
        }

        internal static object Manifest(Kern k, out string basis)
        {
            // Get-WFManifest returns a dictionary with the parsed manifest under Manifest and its
            // base under Basis.
            var d = (IDictionary)k.Eins("Get-WFManifest");
            basis = (string)d["Basis"];
            return d["Manifest"];
        }

        /// <summary>
        /// Single throws when the id is missing or appears more than once.
        /// </summary>
        public static object Geraet(object manifest, string id) => Kern.Liste(manifest, "geraete").Single(g => Kern.Txt(g, "id") == id);

        /// <summary>Eine leere Karte im Kartenleser, so wie Get-WFMedien sie meldet.</summary>
        internal object Karte(Kern k, string name)
        {
            var datei = Path.Combine(Karten, name + ".img");
            // SetLength gives a zero-filled 32 MiB file, which falls inside the 0.01–1 GB filter
            // used in the next line.
            using (var f = File.Create(datei)) f.SetLength(32 << 20);
            return k.Rufe("Get-WFMedien", ("MinGB", 0.01), ("MaxGB", 1.0), ("AuchVirtuell", true)).Single(m => Kern.Txt(m, "Kennung") == datei);
        }

        /// <summary>Verbinden per Code, im Dashboard bestätigt oder abgelehnt wie von einem Menschen.</summary>
        internal object Verbinden(Kern k, string name, bool bestaetigen)
        {
            // Start-WFVerbinden returns a device token, a user code and a page address; the status
            // must read wartet until someone answers.
            var start = k.Eins("Start-WFVerbinden", ("Name", name));
            Assert.Equal("wartet", Kern.Txt(k.Eins("Get-WFVerbindenStand", ("GeraeteToken", Kern.Txt(start, "geraete_token"))), "status"));
            var adresse = Kern.Txt(start, "adresse");
            // The dashboard page must show the user code, as a person would see it before
            // answering.
            Assert.Contains(Kern.Txt(start, "benutzer_code"), http.GetStringAsync(adresse).Result);
            Senden(adresse, ("code", Kern.Txt(start, "benutzer_code")), ("antwort", bestaetigen ? "ja" : "nein"));
            // Asks for the status again after the answer; callers read status and, when confirmed,
            // werkzeug_token.
            return k.Eins("Get-WFVerbindenStand", ("GeraeteToken", Kern.Txt(start, "geraete_token")));
        }

        /// <summary>Im Dashboard unter „Verbundene Werkzeuge“ entfernen.</summary>
        public void Entfernen(string name) => Senden(Adresse + "/werkzeuge/entfernen", ("name", name));

        private void Senden(string adresse, params (string, string)[] felder) =>
            http.PostAsync(adresse, new FormUrlEncodedContent(felder.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result.EnsureSuccessStatusCode();

        public void Dispose()
        {
            // Cleanup ignores errors so a server that already exited or a locked file does not
            // break teardown.
            try { server.Kill(); } catch { }
            try { Directory.Delete(wurzel, true); } catch { }
        }
    }

    /// <summary>
    /// Binds Umgebung to the "Kern" collection, so one instance serves AuftragTests and KernTests
    /// and is disposed after both.
    /// </summary>
    [CollectionDefinition("Kern")]
    public class KernSammlung : ICollectionFixture<Umgebung> { }
}
