// Stand-in for BepInEx 5's settings file (BepInEx.Configuration.ConfigFile): reads an existing .cfg first,
// binds entries, and saves in BepInEx's layout; unclaimed file keys stay in OrphanedEntries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly BepInPlugin _owner;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath))
        {
            Read();
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    /// <summary>The bound settings, in the order they were bound.</summary>
    public ICollection<ConfigDefinition> Keys => _entries.Keys;

    /// <summary>Key = value lines read from the file that no Bind has claimed yet; Save writes them back.</summary>
    protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// The entry takes the file's value when the file has one (clamped to its range), else the default;
    /// the file is saved with it.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
        {
            return existing as ConfigEntry<T>
                ?? throw new ArgumentException($"Setting {definition} is already bound as {existing.SettingType.Name}");
        }

        if (!SettingText.Supports(typeof(T)))
        {
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
        }

        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        if (OrphanedEntries.TryGetValue(definition, out string text))
        {
            entry.SetSerializedValue(text);
            OrphanedEntries.Remove(definition);
        }

        _entries[definition] = entry;
        // This stub always saves on Bind, while BepInEx's ConfigFile saves here only while its
        // SaveOnConfigSet property is true, which is its default.
        Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (_owner != null)
        {
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            text.AppendLine();
        }

        IEnumerable<string> sections = _entries.Keys.Concat(OrphanedEntries.Keys)
            .Select(definition => definition.Section)
            .Distinct()
            .OrderBy(section => section, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.AppendLine($"[{section}]");
            text.AppendLine();
            foreach (ConfigEntryBase entry in _entries.Values.Where(entry => entry.Definition.Section == section))
            {
                WriteEntry(text, entry);
            }

            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(orphan => orphan.Key.Section == section))
            {
                text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
                text.AppendLine();
            }
        }

        string folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    /// <summary>A bound entry's value changed: the file follows it.</summary>
    internal void OnEntryChanged(ConfigEntryBase entry)
    {
        // The same holds for value changes: this stub always saves and raises no file-level
        // SettingChanged event, while BepInEx's ConfigFile raises one.
        if (_entries.TryGetValue(entry.Definition, out ConfigEntryBase bound) && bound == entry)
        {
            Save();
        }
    }

    private static void WriteEntry(StringBuilder text, ConfigEntryBase entry)
    {
        if (!string.IsNullOrEmpty(entry.Description.Description))
        {
            foreach (string line in entry.Description.Description.Split('\n'))
            {
                text.AppendLine("## " + line.TrimEnd('\r'));
            }
        }

        text.AppendLine("# Setting type: " + entry.SettingType.Name);
        text.AppendLine("# Default value: " + SettingText.Write(entry.DefaultValue, entry.SettingType));
        if (entry.Description.AcceptableValues != null)
        {
            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
        }

        text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
        text.AppendLine();
    }

    // Every key = value line goes to OrphanedEntries until a Bind claims it.
    private void Read()
    {
        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }

            int split = line.IndexOf('=');
            if (split < 0)
            {
                continue;
            }

            var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
            OrphanedEntries[definition] = line.Substring(split + 1).Trim();
        }
    }
}
