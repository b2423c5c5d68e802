/*
 * A tray's open history, kept in the text file FilePath as one "time<TAB>action" line per entry.
 * Load reads the file back (a missing file gives an empty history) and Save writes every entry;
 * with no FilePath set, Save writes nothing, so a tray without a history file still opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Sharp.TouchAndTray.TrayControls
{
    public class TrayHistory
    {
        private readonly List<string> entries = new List<string>();

        public string FilePath { get; set; }

        public void Load()
        {
            entries.Clear();
            if (File.Exists(FilePath))
            {
                entries.AddRange(File.ReadAllLines(FilePath));
            }
        }

        public void Save()
        {
            if (!string.IsNullOrEmpty(FilePath))
            {
                File.WriteAllLines(FilePath, entries);
            }
        }

        public void AddTrayHistory(string action)
        {
            entries.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + action);
        }
    }
}
