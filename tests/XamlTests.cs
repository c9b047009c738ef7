/*
 * Checks without WPF that every element Fenster.cs looks up by name is in the XAML with the type
 * the code expects. Pruefe maps each x:Name in the XAML to its element's local name. It then runs
 * a regex over the source, where group 1 captures the expected type and group 2 the name. It also
 * checks that the Kachel style targets buttons and reacts to Tag being aktiv.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace GalteBex
{
    // WPF läuft hier nicht: Was Fenster.cs sucht, muss im XAML mit diesem Typ stehen.
    public class XamlTests
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static void Pruefe(string xaml, string quelle, string muster)
        {
            var elemente = XDocument.Load(Umgebung.Pfad("src", xaml)).Descendants()
                .Where(e => e.Attribute(X + "Name") != null)
                .ToDictionary(e => e.Attribute(X + "Name").Value, e => e.Name.LocalName);
            var gesucht = Regex.Matches(File.ReadAllText(Umgebung.Pfad("src", quelle)), muster);
            // Fails when the pattern no longer matches the source, so the test cannot pass with
            // zero lookups checked.
            Assert.NotEmpty(gesucht);
            foreach (Match m in gesucht)
            {
                Assert.True(elemente.ContainsKey(m.Groups[2].Value), xaml + " fehlt " + m.Groups[2].Value);
                // Only the local name is compared, so the XAML namespace of the element does not
                // matter.
                Assert.Equal(m.Groups[1].Value, elemente[m.Groups[2].Value]);
            }
        }

        [Fact]
        public void FensterHatAlleElemente()
        {
            // Matches lookups of the form Finde<Type>("Name") in Fenster.cs.
            Pruefe("Fenster.xaml", "Fenster.cs", "Finde<(\\w+)>\\(\"(\\w+)\"\\)");
            var kachel = XDocument.Load(Umgebung.Pfad("src", "Fenster.xaml")).Descendants()
                .Single(e => e.Name.LocalName == "Style" && (string)e.Attribute(X + "Key") == "Kachel");
            Assert.Equal("Button", (string)kachel.Attribute("TargetType"));
            Assert.Contains(kachel.Descendants(), e => e.Name.LocalName == "Trigger"
                && (string)e.Attribute("Property") == "Tag" && (string)e.Attribute("Value") == "aktiv");
        }

        /// <summary>
        /// Matches casts of the form (Type)dlg.FindName("Name") in Fenster.cs and checks them
        /// against Verbinden.xaml.
        /// </summary>
        [Fact]
        public void VerbindenHatAlleElemente() => Pruefe("Verbinden.xaml", "Fenster.cs", "\\((\\w+)\\)dlg\\.FindName\\(\"(\\w+)\"\\)");
    }
}
