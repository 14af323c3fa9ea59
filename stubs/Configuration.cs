/*
 * Stand-in for the mod loader's settings file: a header line naming the plugin and its version,
 * then [Section] blocks of '## description' and 'Key = Value' lines. The file is read when it is
 * opened and on Reload, and written whole by Save. Values read for keys that nothing has bound
 * yet are kept and written back, so a row outlives a run that did not bind it.
 */
namespace BepInEx.Configuration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public sealed class ConfigFile
{
    private readonly BepInPlugin owner;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = [];
    private Dictionary<ConfigDefinition, string> unbound = [];

    public ConfigFile(string configPath, BepInPlugin owner)
    {
        ConfigFilePath = configPath;
        this.owner = owner;
        Reload();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        ConfigDefinition definition = new(section, key);
        if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
        if (unbound.Remove(definition, out string text)) entry.Text = text;
        entries.Add(definition, entry);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>
    /// Bound entries take the file's values; values read earlier that it no longer holds are
    /// dropped.
    /// </summary>
    public void Reload()
    {
        unbound = [];
        if (File.Exists(ConfigFilePath))
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int separator = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && separator > 0)
                    unbound[new(section, line[..separator].Trim())] = line[(separator + 1)..].Trim();
            }
        }
        foreach (ConfigEntryBase entry in entries.Values)
            if (unbound.Remove(entry.Definition, out string text)) entry.Text = text;
    }

    public void Save()
    {
        var rows = entries.Values.Select(entry => (entry.Definition,
                Lines: $"## {entry.Description}\n{entry.Definition.Key} = {entry.Text}"))
            .Concat(unbound.Select(row => (Definition: row.Key, Lines: $"{row.Key.Key} = {row.Value}")));
        var text = new StringBuilder(
            $"## Settings file was created by plugin {owner.Name} v{owner.Version}\n");
        foreach (var section in rows.GroupBy(row => row.Definition.Section))
        {
            text.Append($"\n[{section.Key}]\n");
            foreach (var row in section) text.Append($"\n{row.Lines}\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
}

public sealed record ConfigDefinition(string Section, string Key);

public abstract class ConfigEntryBase(ConfigDefinition definition, string description)
{
    public ConfigDefinition Definition { get; } = definition;
    internal string Description { get; } = description;
    /// <summary>The value as the file holds it; text that does not parse leaves it as it was.</summary>
    internal abstract string Text { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile file;
    private T value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
        : base(definition, description)
    {
        this.file = file;
        this.value = value;
    }

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            if (file.SaveOnConfigSet) file.Save();
        }
    }

    internal override string Text
    {
        get => value is bool flag ? (flag ? "true" : "false") :
            Convert.ToString(value, CultureInfo.InvariantCulture);
        set
        {
            try
            {
                this.value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }
}
