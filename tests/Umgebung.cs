using System;
using System.IO;

namespace GalteBex
{
    internal static class Umgebung
    {
        /// <summary>Ein Pfad im Projekt, von der Test-DLL aus gesucht.</summary>
        public static string Pfad(params string[] teile)
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "src", "Fenster.cs"))) d = d.Parent;
            return Path.Combine(d.FullName, Path.Combine(teile));
        }
    }
}
