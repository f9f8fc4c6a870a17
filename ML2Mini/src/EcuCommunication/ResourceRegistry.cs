/*
 * Keeps named ScriptRegistry instances and routes entry and setting operations to them. Callers
 * create a registry with CreateRegistry first, then add entries with ConfigureEntry and ranges
 * with ReserveRange or ReserveExclusiveRange, all of which throw for an unknown registry name.
 * Lookups by key, such as GetSpan and the flag and range setters, search every registry, so a key
 * present in several registries is read or updated in each of them. Failures are signalled with a
 * bare Exception that carries no message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EcuCommunication
{
    class ResourceRegistry
    {
        /// <summary>
        /// Maps registry names to their registries, using the default comparer, so names are
        /// matched exactly and case-sensitively.
        /// </summary>
        private Dictionary<string, ExchangeModel.ScriptRegistry> registries;
        public ResourceRegistry()
        {
            registries = new Dictionary<string, ExchangeModel.ScriptRegistry>();
        }
 
        public void CreateRegistry(string registryName)
        {
            // A duplicate name throws rather than replacing the existing registry and its entries.
            if (registries.Keys.Contains(registryName))
            {
                throw new Exception();
            }
            registries[registryName] = new ExchangeModel.ScriptRegistry();
        }

        public bool HasRegistry(string registryName)
        {
            return registries.ContainsKey(registryName);
        }

        public void ConfigureEntry(string registryName, string key, string value, bool isHidden, bool isEnabled, string label)
        {
            if (!registries.Keys.Contains(registryName))
            {
                throw new Exception();
            }

            // Any handling of duplicate keys is left to AddEntry, and its result is not inspected
            // here.
            registries[registryName].AddEntry(key, value, isHidden, isEnabled, label);
        }

        /// <summary>
        /// Throws if the registry is unknown or if AddSetting reports failure.
        /// </summary>
        public void ReserveRange(string registryName, string key, string settingName, uint position, uint offset, uint size, bool isRequired)
        {
            if (!registries.Keys.Contains(registryName))
            {
                throw new Exception();
            }
            if (!registries[registryName].AddSetting(key, settingName, position, offset, size, isRequired))
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Behaves like ReserveRange with isRequired fixed to true.
        /// </summary>
        public void ReserveExclusiveRange(string registryName, string key, string settingName, uint position, uint offset, uint size)
        {
            if (!registries.Keys.Contains(registryName))
            {
                throw new Exception();
            }
            if (!registries[registryName].AddSetting(key, settingName, position, offset, size, true))
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Returns the smallest span covering every non-empty setting of the key across all
        /// registries, including any gaps between them. For example, settings at offset 4 with size
        /// 2 and at offset 10 with size 3 give start 4 and end 12, so offset is 4 and length is 9.
        /// </summary>
        public void GetSpan(string key, out uint offset, out uint length)
        {
            // start begins at the maximum and end at zero so that the first non-empty setting
            // replaces both, and they stay crossed if none is found.
            uint start = uint.MaxValue;
            uint end = 0;
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                if (registry.GetEntries().ContainsKey(key))
                {
                    ExchangeModel.ScriptRegistry.EntryRecord entry = registry.GetEntries()[key];
                    foreach (ExchangeModel.ScriptRegistry.SettingRecord setting in entry.Settings.Values)
                    {
                        // A zero-size setting covers no bytes, and Offset + Size - 1 would fall
                        // before its offset.
                        if (setting.Size == 0)
                        {
                            continue;
                        }
                    
                        if (setting.Offset < start)
                        {
                            start = setting.Offset;
                        }

                        if (setting.Offset + setting.Size - 1 > end)
                        {
                            end = setting.Offset + setting.Size - 1;
                        }
                    }
                }
            }
 
            // Reached when the key is in no registry or all of its settings have size zero.
            if (end < start)
            {
                throw new Exception();
            }

            length = end - start + 1;
            offset = start;
        }

        /// <summary>
        /// Returns only the length from GetSpan, so it throws in the same cases.
        /// </summary>
        public uint GetSpanLength(string key)
        {
            uint offset;
            uint length = 0;

            GetSpan(key, out offset, out length);

            return length;
        }

        /// <summary>
        /// Lists every entry with IsHidden set as its key followed by its label, using an empty
        /// string when the label is null or empty, so the result holds two strings per listed
        /// entry. enabledIndices counts listed entries, not array positions. For example, with A
        /// hidden and enabled, B not hidden, and C hidden with label x, names is [A, "", C, x] and
        /// enabledIndices is [0]. Order follows the enumeration of the registries and their
        /// entries.
        /// </summary>
        public string[] CollectNames(ref bool hasLabels, ref uint[] enabledIndices)
        {
            // hasLabels is true if any entry in any registry has a non-empty Label, including
            // entries this method does not list.
            bool labelFound = false;

            // This first pass only detects a label, and both loops stop at the first one found.
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                int index;
                ExchangeModel.ScriptRegistry.EntryRecord[] entries = registry.GetEntries().Values.ToArray();
                for (index = 0; index < entries.Length; index++)
                {
                    ExchangeModel.ScriptRegistry.EntryRecord entry = entries[index];

                    if (!string.IsNullOrEmpty(entry.Label))
                    {
                        labelFound = true;
                        break;
                    }
                }

                if (labelFound)
                {
                    break;
                }
            }

            List<string> names = new List<string>();

            // counter advances only for listed entries, so it gives each one its ordinal among the
            // listed entries.
            uint counter = 0;

            List<uint> indices = new List<uint>();
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                int index;
                ExchangeModel.ScriptRegistry.EntryRecord[] entries = registry.GetEntries().Values.ToArray();
                for (index = 0; index < entries.Length; index++)
                {
                    ExchangeModel.ScriptRegistry.EntryRecord entry = entries[index];

                    if (entry.IsHidden)
                    {
                        names.Add(entry.Key);

                        if (string.IsNullOrEmpty(entry.Label))
                        {
                            names.Add("");
                        }
                        else
                        {
                            names.Add(entry.Label);
                        }

                        if (entry.IsEnabled)
                        {
                            indices.Add(counter);
                        }

                        counter += 1;
                    }
                }
            }

            // Both ref arguments are overwritten, and their incoming values are ignored.
            enabledIndices = indices.ToArray();
            hasLabels = labelFound;
            return names.ToArray();
        }

        /// <summary>
        /// Applies the same pair of flags to every entry in every registry.
        /// </summary>
        public void SetFieldFlags(bool isHidden, bool isEnabled)
        {
            // IsEnabled is only allowed together with IsHidden. The same rule is checked in
            // SetFlagForName and EnableListed.
            if (!isHidden && isEnabled)
            {
                throw new Exception();
            }
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                int index;
                // Indexing into a freshly built key array avoids enumerating the entries while
                // values are written back into them.
                for (index = 0; index < registry.GetEntries().Count; index++)
                {
                    string key = registry.GetEntries().Keys.ToArray()[index];

                    ExchangeModel.ScriptRegistry.EntryRecord entry = registry.GetEntries()[key];
                    entry.IsHidden = isHidden;
                    entry.IsEnabled = isEnabled;
                    registry.GetEntries()[key] = entry;
                }
            }
        }

        /// <summary>
        /// Updates the key in each registry that holds it and throws only when no registry holds
        /// it.
        /// </summary>
        public void SetFlagForName(string key, bool isHidden, bool isEnabled)
        {
            if (!isHidden && isEnabled)
            {
                throw new Exception();
            }
            bool found = false;
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                if (registry.GetEntries().ContainsKey(key))
                {
                    ExchangeModel.ScriptRegistry.EntryRecord entry = registry.GetEntries()[key];

                    entry.IsHidden = isHidden;
                    entry.IsEnabled = isEnabled;

                    registry.GetEntries()[key] = entry;
                    found = true;
                }
            }

            if (!found)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Changes only the Position of the named setting, in every registry whose entry for the
        /// key has that setting, and throws if none matched.
        /// </summary>
        public void SetRangeValue(string key, string settingName, uint position)
        {
            bool found = false;
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                if (registry.GetEntries().ContainsKey(key))
                {
                    ExchangeModel.ScriptRegistry.EntryRecord entry = registry.GetEntries()[key];

                    if (entry.Settings.ContainsKey(settingName))
                    {
                        ExchangeModel.ScriptRegistry.SettingRecord setting = entry.Settings[settingName];

                        setting.Position = position;

                        entry.Settings[settingName] = setting;

                        found = true;
                    }
                }
            }

            if (!found)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Works like SetRangeValue but changes IsRequired instead of Position.
        /// </summary>
        public void SetRangeFlag(string key, string settingName, bool isRequired)
        {
            bool found = false;
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                if (registry.GetEntries().ContainsKey(key))
                {
                    ExchangeModel.ScriptRegistry.EntryRecord entry = registry.GetEntries()[key];

                    if (entry.Settings.ContainsKey(settingName))
                    {
                        ExchangeModel.ScriptRegistry.SettingRecord setting = entry.Settings[settingName];

                        setting.IsRequired = isRequired;

                        entry.Settings[settingName] = setting;

                        found = true;
                    }
                }
            }

            if (!found)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Sets IsEnabled to true for entries whose key is in keys and to false for all others.
        /// Names in keys that match no entry are ignored. A listed entry that is not hidden throws,
        /// and entries visited before that point keep their new values.
        /// </summary>
        public void EnableListed(string[] keys)
        {
            foreach (ExchangeModel.ScriptRegistry registry in registries.Values)
            {
                int index;
                for (index = 0; index < registry.GetEntries().Count; index++)
                {
                    string name;
                    ExchangeModel.ScriptRegistry.EntryRecord entry;
                    
                    // The key array is rebuilt on each pass for the same reason as in
                    // SetFieldFlags.
                    name = registry.GetEntries().Keys.ToArray()[index];
                    entry = registry.GetEntries()[name];

                    bool listed = keys.Contains(name);
                    if (listed && !entry.IsHidden)
                    {
                        throw new Exception();
                    }
                    entry.IsEnabled = listed;
                    registry.GetEntries()[name] = entry;
                }
            }
        }

        /// <summary>
        /// Unlike the other methods, an unknown registry name produces empty outputs instead of
        /// throwing. Otherwise the work is passed to ResolveEntry together with file.
        /// </summary>
        public void GetFields(string registryName, string file, out FileIndexModel.SegmentTable segments, out List<ExchangeModel.ScriptRegistry.EntryRecord> entries)
        {
            if (!registries.Keys.Contains(registryName))
            {
                segments = new FileIndexModel.SegmentTable();
                entries = new List<ExchangeModel.ScriptRegistry.EntryRecord>();
                return;
            }

            registries[registryName].ResolveEntry(file, out segments, out entries);
        }
    }
}
