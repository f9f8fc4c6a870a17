using System.Collections.Generic;
using FileIndexModel;

namespace ExchangeModel
{
    /// <summary>
    /// The entries of one unit area by key, each with its named settings (spans of the image).
    /// </summary>
    class ScriptRegistry
    {
        public struct SettingRecord
        {
            public uint Position;
            public uint Offset;
            public uint Size;
            public bool IsRequired;
        }

        public struct EntryRecord
        {
            public string Key;
            public string Path;
            public string ResolvedPath;
            public string Label;
            public bool IsHidden;
            public bool IsEnabled;
            public Dictionary<string, SettingRecord> Settings;
        }

        private Dictionary<string, EntryRecord> entries = new Dictionary<string, EntryRecord>();

        public void AddEntry(string key, string path, bool isHidden, bool isEnabled, string label)
        {
            entries[key] = new EntryRecord { Key = key, Path = path, Label = label, IsHidden = isHidden, IsEnabled = isEnabled, Settings = new Dictionary<string, SettingRecord>() };
        }

        /// <summary>
        /// Adds a named setting to an entry; an unknown entry is refused.
        /// </summary>
        public bool AddSetting(string key, string settingName, uint position, uint offset, uint size, bool isRequired)
        {
            if (!entries.ContainsKey(key))
            {
                return false;
            }
            entries[key].Settings[settingName] = new SettingRecord { Position = position, Offset = offset, Size = size, IsRequired = isRequired };
            return true;
        }

        public Dictionary<string, EntryRecord> GetEntries()
        {
            return entries;
        }

        /// <summary>
        /// Gives the enabled entries, their paths resolved against the folder of the chosen file,
        /// and the required settings of those entries as memory segments.
        /// </summary>
        public void ResolveEntry(string file, out SegmentTable segments, out List<EntryRecord> enabled)
        {
            segments = new SegmentTable();
            enabled = new List<EntryRecord>();
            foreach (EntryRecord entry in entries.Values)
            {
                if (!entry.IsEnabled)
                {
                    continue;
                }
                EntryRecord resolved = entry;
                resolved.ResolvedPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file)), entry.Path);
                enabled.Add(resolved);
                foreach (SettingRecord setting in entry.Settings.Values)
                {
                    if (setting.IsRequired)
                    {
                        segments.Segments.Add(new SegmentTable.Segment { Start = setting.Offset, Length = setting.Size });
                    }
                }
            }
        }
    }
}
