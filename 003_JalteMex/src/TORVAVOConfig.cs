/*
 * Wraps a SharpConfig Configuration so that typed values can be read and written by section and
 * key, and saved to one ini path. The base class starts empty. TORVAVOConfigIni either loads the
 * existing file or seeds values from Vsk triples. Reads keep the caller's value when the key is
 * missing or cannot be parsed, so that value acts as the default. Nothing is written to disk until
 * Save is called, except by RenameSection, which saves by itself.
 */
using System.Globalization;
using System.IO;
using SharpConfig;

namespace JalteMex;

public class TORVAVOConfig
{
    protected SharpConfig.Configuration _cfg;
    protected string _IniFile;
    protected bool _saveEnumAsInt;

    public TORVAVOConfig(string aIniFile, bool saveEnumAsInt = false)
    {
        _IniFile = aIniFile;
        _saveEnumAsInt = saveEnumAsInt;
        _cfg = new SharpConfig.Configuration();
        // This is a static setting, so it affects every Configuration each time an instance is
        // built.
        Configuration.PreferredCommentChar = ';';
    }
    public void Save()
    {
        _cfg.SaveToFile(_IniFile);
    }

    public void Read<T>(ref T aValue, string aSection, string aKey)
    {
        // If the section or key is missing, aValue is left unchanged.
        if (_cfg.Contains(aSection) && _cfg[aSection].Contains(aKey))
        {
            Type t = typeof(T);
            if (t.IsEnum)
            {
                int temp;
                // Integer text such as "2" is accepted only if T defines that value; otherwise the
                // method returns and keeps the default. Non-integer text is read by enum name
                // instead.
                if (int.TryParse(_cfg[aSection][aKey].GetValue<string>(), out temp))  //Kolla om Val;Utanfärger;BackColor är heltal
                {
                    if (!Enum.IsDefined(typeof(T), temp))    //Kolla om det heltalet finns i T
                        return;        //Avbryt inläsning om ej fanns, men default-värde sätts.
                    aValue = (T)Enum.Parse(typeof(T), temp.ToString()); //Gör om heltalet till T
                }
                else
                    aValue = _cfg[aSection][aKey].GetValueOrDefault<T>(aValue, true);
            }
            else if (t == typeof(double))
            {
                double temp;
                // Commas become dots before an invariant parse, so "3,5" and "3.5" both give 3.5.
                // However, "1,234.5" turns into "1.234.5", which fails and leaves aValue
                // unchanged.
                if (!double.TryParse(_cfg[aSection][aKey].GetValue<string>().Replace(",", "."), 
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture, out temp))
                        return;

                // T is generic, so the value is boxed to object before the cast.
                aValue = (T)(Object)temp;
            }
            else if (t == typeof(Enum))
                throw new Exception("Parameter cannot be a System.Enum" + aKey);
            else
                aValue = _cfg[aSection][aKey].GetValueOrDefault<T>(aValue, true);
        }
    }
    /// <summary>
    /// The passed value is the default that is returned when nothing valid is found.
    /// </summary>
    public T Read<T>(T aValue, string aSection, string aKey)
    {
        Read<T>(ref aValue, aSection, aKey);
        return aValue;
    }

    public void Write<T>(T aValue, string aSection, string aKey)
    {
        // When _saveEnumAsInt is set, an enum is stored as its integer value and a bool as 1 for
        // true or 0 for false. Otherwise the value is stored as is.
        if (_saveEnumAsInt & typeof(T).IsEnum)
        {
            int intValue = (int)Enum.Parse(typeof(T), aValue.ToString());
            _cfg[aSection][aKey].SetValue(intValue);
        }
        else if (_saveEnumAsInt & typeof(T) == typeof(bool))
        {
            int intValue = 0;
            if (aValue.ToString() == "True")
                intValue = 1;
            _cfg[aSection][aKey].SetValue(intValue);
        }
        else
            _cfg[aSection][aKey].SetValue(aValue);
    }
    public void Remove(string aSection)
    {
        _cfg.Remove(aSection);
    }
    public void RemoveKey(string aSection, string aKey)
    {
        // Does nothing if the section or key is absent.
        if (_cfg.Contains(aSection) && _cfg[aSection].Contains(aKey))
            _cfg[aSection].Remove(aKey);
    }
    public void RenameSection(string oldName, string newName)
    {
        // Renames only when the old section exists and the new name is free. Only each setting's
        // name and raw value are carried over. The new section is appended at the end, and the
        // file is saved immediately.
        if (_cfg.Contains(oldName) && !_cfg.Contains(newName))
        {
            Section oldSection = _cfg[oldName];
            Section newSection = new Section(newName);

            foreach (Setting option in oldSection)
            {
                Setting temp = new Setting(option.Name, option.RawValue);
                newSection.Add(temp);
            }
            _cfg.Remove(oldSection);
            _cfg.Add(newSection);
            Save();
        }
    }

}

public class TORVAVOConfigIni : TORVAVOConfig
{
    public TORVAVOConfigIni(string aIniFile, bool saveEnumAsInt = false) : base(aIniFile, saveEnumAsInt)
    {
        // If no file exists, the configuration stays empty and a later Save writes a new file.
        if (File.Exists(_IniFile))  //Returns True if specified file exists; False if the file does not exist or if the file is a directory.
            _cfg = Configuration.LoadFromFile(_IniFile);
    }
    /// <summary>
    /// This overload never loads the file, so a Save replaces the file with just these values. A
    /// later triple with the same section and key overwrites an earlier one.
    /// </summary>
    public TORVAVOConfigIni(string aIniFile, List<Vsk> skvList, bool saveEnumAsInt = false) : base(aIniFile, saveEnumAsInt)
    {
        foreach (Vsk skv in skvList)
        {
            Write<string>(skv.Value, skv.Section, skv.Key);
        }
    }
}

/// <summary>
/// A value, section and key triple, given in the same order as Write's parameters.
/// </summary>
public class Vsk
{
    public string Value { get; set; }
    public string Section { get; set; }
    public string Key { get; set; }
    public Vsk(string aValue, string aSection, string aKey)
    {
        Value = aValue;
        Section = aSection;
        Key = aKey;
    }
}
