// Stand-in for Unity's Localization package: string tables that the game fills, looked up by
// table and entry. Written for this project from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; private set; }

        public static implicit operator TableReference(string name)
        {
            return new TableReference { TableCollectionName = name };
        }
    }

    public struct TableEntryReference
    {
        public string Key { get; private set; }

        public static implicit operator TableEntryReference(string key)
        {
            return new TableEntryReference { Key = key };
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>();

        /// <summary>Fills one entry of a string table, as the game's localisation assets do.</summary>
        public void SetEntry(string table, string key, string value)
        {
            _entries[table + "/" + key] = value;
        }

        // A missing entry reads as the package's own notice rather than as nothing.
        public string GetLocalizedString(TableReference table, TableEntryReference entry)
        {
            string id = table.TableCollectionName + "/" + entry.Key;
            return _entries.TryGetValue(id, out string value)
                ? value
                : "No translation found for '" + entry.Key + "' in " + table.TableCollectionName;
        }
    }

    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }
}

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        public LocalizedString(TableReference table, TableEntryReference entry)
        {
            TableReference = table;
            TableEntryReference = entry;
        }

        public TableReference TableReference { get; }
        public TableEntryReference TableEntryReference { get; }

        public bool IsEmpty
        {
            get { return string.IsNullOrEmpty(TableReference.TableCollectionName) || string.IsNullOrEmpty(TableEntryReference.Key); }
        }

        public string GetLocalizedString()
        {
            return LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference);
        }
    }
}
