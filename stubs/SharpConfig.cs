// Replaces the SharpConfig package (not served here), written from its one caller,
// 003_JalteMex/src/TORVAVOConfig.cs, with only the members it calls. The INI text is read and
// written by the served package ini-parser-netstandard; this file keeps the sections and settings
// in file order and converts values (numbers in the invariant culture; bool from true/false,
// on/off, yes/no, 1/0; enums by name or number).
using System.Collections;
using System.Globalization;
using System.Text;
using IniParser;
using IniParser.Model;
using IniParser.Parser;

namespace SharpConfig;

public class Configuration
{
    private readonly List<Section> _sections = new();

    /// <summary>Comment character used when the INI text is read.</summary>
    public static char PreferredCommentChar { get; set; } = '#';

    public static Configuration LoadFromFile(string filename)
    {
        var parser = new IniDataParser();
        parser.Configuration.CommentString = PreferredCommentChar.ToString();
        parser.Configuration.AllowKeysWithoutSection = true;
        parser.Configuration.AllowDuplicateKeys = true;
        parser.Configuration.OverrideDuplicateKeys = true;
        parser.Configuration.AllowDuplicateSections = true;
        parser.Configuration.SkipInvalidLines = true;
        IniData data = new FileIniDataParser(parser).ReadFile(filename, Encoding.UTF8);

        var cfg = new Configuration();
        foreach (SectionData sd in data.Sections)
        {
            Section section = cfg[sd.SectionName];
            foreach (KeyData kd in sd.Keys)
                section[kd.KeyName].RawValue = kd.Value ?? "";
        }
        return cfg;
    }

    public void SaveToFile(string filename)
    {
        var data = new IniData();
        foreach (Section section in _sections)
        {
            data.Sections.AddSection(section.Name);
            KeyDataCollection keys = data.Sections[section.Name];
            foreach (Setting setting in section)
                keys.AddKey(setting.Name, setting.RawValue);
        }
        new FileIniDataParser().WriteFile(filename, data, new UTF8Encoding(false));
    }

    public bool Contains(string sectionName) => Find(sectionName) != null;

    /// <summary>Returns the named section, adding an empty one when it is missing.</summary>
    public Section this[string name]
    {
        get
        {
            Section? section = Find(name);
            if (section == null)
            {
                section = new Section(name);
                _sections.Add(section);
            }
            return section;
        }
    }

    public void Add(Section section) => _sections.Add(section);

    public void Remove(string sectionName)
    {
        Section? section = Find(sectionName);
        if (section != null)
            _sections.Remove(section);
    }

    public void Remove(Section section) => _sections.Remove(section);

    private Section? Find(string name) => _sections.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
}

public class Section : IEnumerable<Setting>
{
    private readonly List<Setting> _settings = new();

    public Section(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool Contains(string settingName) => Find(settingName) != null;

    /// <summary>Returns the named setting, adding an empty one when it is missing.</summary>
    public Setting this[string name]
    {
        get
        {
            Setting? setting = Find(name);
            if (setting == null)
            {
                setting = new Setting(name);
                _settings.Add(setting);
            }
            return setting;
        }
    }

    public void Add(Setting setting) => _settings.Add(setting);

    public void Remove(string settingName)
    {
        Setting? setting = Find(settingName);
        if (setting != null)
            _settings.Remove(setting);
    }

    private Setting? Find(string name) => _settings.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<Setting> GetEnumerator() => _settings.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Setting
{
    public Setting(string name, string value = "")
    {
        Name = name;
        RawValue = value ?? "";
    }

    public string Name { get; }

    /// <summary>The value as it stands in the file.</summary>
    public string RawValue { get; set; }

    /// <summary>Converts the value to T; throws when it can't.</summary>
    public T GetValue<T>()
    {
        if (!TryConvert(RawValue, typeof(T), out object? value))
            throw new FormatException($"Setting '{Name}': \"{RawValue}\" is no {typeof(T).Name}.");
        return (T)value!;
    }

    /// <summary>Converts the value to T, or returns defaultValue (and stores it with setDefault)
    /// when the value is empty or can't be converted.</summary>
    public T GetValueOrDefault<T>(T defaultValue, bool setDefault = false)
    {
        if (RawValue.Length > 0 && TryConvert(RawValue, typeof(T), out object? value))
            return (T)value!;
        if (setDefault)
            SetValue(defaultValue);
        return defaultValue;
    }

    public void SetValue<T>(T value)
    {
        RawValue = value switch
        {
            null => "",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
    }

    private static bool TryConvert(string raw, Type type, out object? value)
    {
        value = null;
        string text = raw.Trim();
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string) || type == typeof(object))
        {
            value = raw;
            return true;
        }
        if (type == typeof(bool))
        {
            switch (text.ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": value = true; return true;
                case "false": case "off": case "no": case "0": value = false; return true;
                default: return false;
            }
        }
        if (type.IsEnum)
        {
            if (!Enum.TryParse(type, text, true, out object? e))
                return false;
            value = e;
            return true;
        }
        try
        {
            value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}
