/*
 * Keeps a token and a Betrieb value in a per-user encrypted file, and hosts a single PowerShell
 * runspace that loads an embedded script once and then runs its commands. Verbindung stores both
 * values as one UTF-8 string joined by a newline. Lesen yields a pair of nulls when the file is
 * missing or unreadable, or when its first line is not a hex token. A Kern has to be constructed
 * before Rufe or Eins are used. The static helpers read fields from the PSObjects or dictionaries
 * those calls return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalteBex
{
    /// <summary>Verbindungsdaten (Token, Betrieb), verschlüsselt per Windows-Bordmitteln (DPAPI).</summary>
    internal static class Verbindung
    {
        private static string Datei => Path.Combine(Programm.Ordner, "verbindung.dat");

        public static (string Token, string Betrieb) Lesen()
        {
            try
            {
                if (!File.Exists(Datei)) return (null, null);
                // Zusatz is the DPAPI entropy and must be the same bytes used in Speichern. With
                // CurrentUser scope, only the same Windows user can decrypt the file.
                var roh = ProtectedData.Unprotect(File.ReadAllBytes(Datei), Zusatz, DataProtectionScope.CurrentUser);
                var teile = Encoding.UTF8.GetString(roh).Split('\n');
                // The token must be 32 to 128 lowercase hex characters, so a decrypted "ABC\nx"
                // falls through to (null, null). When there is no second line, Betrieb is null.
                if (teile.Length >= 1 && Regex.IsMatch(teile[0], @"^[0-9a-f]{32,128}$"))
                    return (teile[0], teile.Length > 1 ? teile[1] : null);
            }
            catch { }
            return (null, null);
        }

        public static void Speichern(string token, string betrieb)
        {
            // A null betrieb concatenates as an empty string, so a later Lesen returns "" for it
            // rather than null.
            var roh = Encoding.UTF8.GetBytes(token + "\n" + betrieb);
            File.WriteAllBytes(Datei, ProtectedData.Protect(roh, Zusatz, DataProtectionScope.CurrentUser));
        }

        public static void Loeschen() { try { File.Delete(Datei); } catch { } }

        private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("GalteBex-Verbindung");
    }

    // ======================================================================
    /// <summary>
    /// Lädt das PowerShell-Kern-Skript in einen Runspace — einmalig.
    /// Der Runspace bleibt am Leben, damit die Definitionen des Skripts über alle Aufrufe erhalten bleiben.
    /// </summary>
    internal sealed class Kern : IDisposable
    {
        private readonly Runspace raum;
        private readonly object sperre = new object(); // ein PowerShell-Runspace: eine Ausführung zur Zeit

        public Kern()
        {
            var sitzung = InitialSessionState.CreateDefault();
            raum = RunspaceFactory.CreateRunspace(sitzung);
            raum.Open();
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = raum;
                // The script's definitions stay in the runspace, so later Rufe calls can use its
                // commands.
                ps.AddScript(Text("GalteBex.Kern.ps1"));
                ps.Invoke();
                if (ps.HadErrors && ps.Streams.Error.Count > 0)
                    throw new InvalidOperationException("Kern nicht ladbar: " + ps.Streams.Error[0]);
            }
        }

        public static string Text(string name)
        {
            // The resource name must match the embedded name exactly, otherwise the stream is null
            // and the StreamReader constructor throws.
            using (var strm = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var leser = new StreamReader(strm, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                return leser.ReadToEnd();
        }

        /// <summary>Ruft einen Kern-Befehl mit benannten Parametern auf und gibt die reinen (entpackten) Ergebnisse.</summary>
        public List<object> Rufe(string befehl, params (string Name, object Wert)[] parameter)
        {
            lock (sperre)
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = raum;
                ps.AddCommand(befehl);
                foreach (var p in parameter)
                    if (p.Wert != null) ps.AddParameter(p.Name, p.Wert);
                Collection<PSObject> ausgabe;
                try { ausgabe = ps.Invoke(); }
                catch (RuntimeException ex) { throw new KernFehler(ex.ErrorRecord?.Exception?.Message ?? ex.Message); }
                // Results are unwrapped to their base objects, but PSCustomObject results keep
                // their PSObject wrapper, because Feld reads their properties through it.
                return ausgabe.Select(o => o?.BaseObject is PSCustomObject ? o : o?.BaseObject).ToList();
            }
        }

        /// <summary>
        /// Returns null when the command produces no output.
        /// </summary>
        public object Eins(string befehl, params (string, object)[] parameter)
            => Rufe(befehl, parameter).FirstOrDefault();

        public void Dispose() { try { raum.Dispose(); } catch { } }

        // ---- kleine Helfer für die von PowerShell zurückgegebenen Objekte ----
        public static object Feld(object o, string name)
        {
            if (o is PSObject pso)
            {
                var p = pso.Properties[name];
                // verschachtelte Datensätze liegen in PowerShell als PSCustomObject vor —
                // die weiterreichen, sonst gehen ihre Felder verloren.
                if (p?.Value is PSObject verschachtelt && !(verschachtelt.BaseObject is PSCustomObject))
                    return verschachtelt.BaseObject;
                return p?.Value;
            }
            // Hashtables and other dictionaries are looked up by key. Any other type yields null.
            if (o is IDictionary d) return d.Contains(name) ? d[name] : null;
            return null;
        }
        public static string Txt(object o, string name, string sonst = "") { var v = Feld(o, name); return v?.ToString() ?? sonst; }
        public static double Zahl(object o, string name, double sonst)
        {
            var v = Feld(o, name);
            // Invariant culture means the string "2.5" becomes 2.5. Null or unconvertible values
            // return sonst.
            try { return v == null ? sonst : Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return sonst; }
        }
        public static List<object> Liste(object o, string name)
        {
            var v = Feld(o, name);
            // ein Wertobjekt von Hand: PowerShell reicht es als PSObject weiter
            if (v is PSObject pso) v = pso.BaseObject;
            // Strings are excluded so that "abc" becomes a one-element list instead of three
            // characters. A null value becomes an empty list.
            if (v is IEnumerable e && !(v is string)) return e.Cast<object>().ToList();
            return v != null ? new List<object> { v } : new List<object>();
        }
    }

    internal sealed class KernFehler : Exception { public KernFehler(string t) : base(t) { } }
}
