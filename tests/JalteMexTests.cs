/*
 * Tests JalteMex's parameter types, its ini config class, DataPoint's time columns and number
 * formats, the JSON messages and HistoryBuffer, each on its own data. Numbers are formatted with a
 * dot by the culture the constructor sets. Texts like "2,5" and "3,25" show that reading also
 * accepts a comma.
 */
using System.Globalization;
using System.Text.Json;
using JalteMex;
using JalteMex.Param;
using static JalteMex.S890.IMessages;

namespace Tests;

public class JalteMexTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so this runs before each one and the expected
    /// strings don't depend on the machine's culture.
    /// </summary>
    public JalteMexTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public void ParamF_AcceptsCommaDecimalWithinLimitsAndRejectsOutOfRange()
    {
        // Each limit is a value with its comparison: 0 with ">=" and 10 with "<", so 10 itself is
        // out of range, as the second half shows.
        var p = new ParamF(1.0, "Save", "s", "Long", "hint", 0, ">=", 10, "<");
        p.Text = "2,5";
        Assert.False(p.HasErrors);
        Assert.Equal(2.5, p.Value);

        p.Text = "10";
        Assert.True(p.HasErrors);
        Assert.Equal("Value out of range: X >= 0, X < 10", p.GetErrors(nameof(ParamF.Text)).Single().ErrorMessage);
    }

    [Fact]
    public void ParamIAndF_EmptyTextKeepsValueAndOutOfRangeTextIsReadAsValidateReadsIt()
    {
        var i = new ParamI(3, "S", "s", "L", "", 0, ">=", 100, "<=");
        var f = new ParamF(3.5, "S", "s", "L", "", 0, ">=", 100, "<=");
        i.Text = f.Text = "";
        Assert.Equal((3, 3.5), (i.Value, f.Value));
        Assert.Equal("Value is required!", i.GetErrors(nameof(ParamI.Text)).Single().ErrorMessage);
        Assert.Equal("Value is required!", f.GetErrors(nameof(ParamF.Text)).Single().ErrorMessage);
        // Out-of-range text still changes Value, and the integer parameter takes 150 from "150,5".
        i.Text = f.Text = "150,5";
        Assert.Equal((150, 150.5), (i.Value, f.Value));
    }

    [Fact]
    public void ParamNumber_ValidateLimitHonoursStrictAndOpenSides()
    {
        // A strict ">" excludes 0 while "<=" includes 9; ValidateLimit gives an empty string when
        // the value is valid and a message otherwise.
        var strict = new ParamI(5, "S", "s", "L", "", 0, ">", 9, "<=");
        Assert.NotEqual("", strict.ValidateLimit(0));
        Assert.Equal("", strict.ValidateLimit(9));
        // With null comparisons both sides are open, so even int.MinValue passes.
        var open = new ParamI(5, "S", "s", "L", "", 0, null!, 0, null!);
        Assert.Equal("", open.ValidateLimit(int.MinValue));
    }

    [Fact]
    public void ParamI_RejectsTextThatIsNoNumber()
    {
        var p = new ParamI(3, "S", "s", "L", "", 0, ">=", 9, "<=");
        p.Text = "abc";
        Assert.Equal("Incorrect numeric format!", p.GetErrors(nameof(ParamI.Text)).Single().ErrorMessage);
    }

    [Fact]
    public void ParamC_IgnoresValuesOutsideItsListAndParamSKeepsText()
    {
        // Texts and values pair up by position, so E_OnOff.On shows as "On".
        var c = new ParamC(E_OnOff.Off, "S", "s", "L", "", ["Off", "On"], [E_OnOff.Off, E_OnOff.On]);
        c.Value = E_OnOff.On;
        Assert.Equal("On", c.Text);
        // A value outside the list is ignored and the last valid one stays, while the constructor
        // throws for such a start value.
        c.Value = E_TimeUnitsForTest.Other;
        Assert.Equal(E_OnOff.On, c.Value);
        Assert.Throws<Exception>(() => new ParamC(E_TimeUnitsForTest.Other, "S", "s", "L", "", ["Off"], [E_OnOff.Off]));

        var s = new ParamS("abc", "S", "s", "L", "");
        Assert.Equal("abc", new ParamS(s).Text);
    }

    enum E_TimeUnitsForTest { Other = 7 }

    [Fact]
    public void ParamL_CopyKeepsItsNames()
    {
        var l = new ParamL(E_OnOff.On, "SaveKey", "short", "Long", "hint", ["Off", "On"], [E_OnOff.Off, E_OnOff.On], ["", ""]);
        var copy = new ParamL(l);
        Assert.Equal(("SaveKey", "short", "Long", "hint"), (copy.NameSave, copy.NameShort, copy.NameLong, copy.Hint));
        Assert.Equal(E_OnOff.On, copy.Value);
    }

    [Fact]
    public void Config_WritesAndReadsBackEnumsNumbersAndDefaults()
    {
        // A file named by a new Guid keeps runs apart; finally deletes it even when an assert
        // fails.
        string file = Path.Combine(Path.GetTempPath(), $"cfg{Guid.NewGuid():N}.ini");
        try
        {
            var cfg = new TORVAVOConfigIni(file);
            cfg.Write(eTimeUnits.Hours, "Graph", "Units");
            cfg.Write(2.5, "Graph", "Span");
            cfg.Write(true, "Graph", "Shown");
            cfg.Write("3,25", "Graph", "Comma");
            cfg.Save();
            // A plain instance must still read Days back from the key that the instance made with
            // true writes.
            var asInt = new TORVAVOConfigIni(file, true);
            asInt.Write(eTimeUnits.Days, "Graph", "UnitsInt");
            asInt.Save();

            var back = new TORVAVOConfigIni(file);
            Assert.Equal(eTimeUnits.Hours, back.Read(eTimeUnits.Seconds, "Graph", "Units"));
            Assert.Equal(eTimeUnits.Days, back.Read(eTimeUnits.Seconds, "Graph", "UnitsInt"));
            Assert.Equal(2.5, back.Read(0.0, "Graph", "Span"));
            // "3,25" written as text comes back as 3.25 when read as a double.
            Assert.Equal(3.25, back.Read(0.0, "Graph", "Comma"));
            Assert.True(back.Read(false, "Graph", "Shown"));
            // A missing key and a missing section both give the default passed in.
            Assert.Equal(7.0, back.Read(7.0, "Graph", "Missing"));
            Assert.Equal(eTimeUnits.Minutes, back.Read(eTimeUnits.Minutes, "Nowhere", "Units"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Config_IgnoresUndefinedEnumNumbersAndBadNumbersAndRenamesSections()
    {
        string file = Path.Combine(Path.GetTempPath(), $"cfg{Guid.NewGuid():N}.ini");
        try
        {
            File.WriteAllText(file, "[Old]\nUnits=42\nSpan=abc\n");
            var cfg = new TORVAVOConfigIni(file);
            // 42 matches no eTimeUnits value and "abc" is no number, so both reads give their
            // defaults.
            Assert.Equal(eTimeUnits.Minutes, cfg.Read(eTimeUnits.Minutes, "Old", "Units"));
            Assert.Equal(1.5, cfg.Read(1.5, "Old", "Span"));
            // Asking for the type Enum itself, not a concrete enum, throws.
            Assert.Throws<Exception>(() => cfg.Read<Enum>(E_OnOff.On, "Old", "Units"));

            // RenameSection writes the file itself, as a new instance finds Units under New and
            // nothing under Old.
            cfg.RenameSection("Old", "New");
            var back = new TORVAVOConfigIni(file);
            Assert.Equal("42", back.Read("", "New", "Units"));
            Assert.Equal("", back.Read("", "Old", "Units"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void DataPoint_FillsTimeColumnsAndFormatsNumbers()
    {
        var dp = new DataPoint(300) { TimeMS = 100_000 };
        // At TimeMS 100_000 the graph columns count from 10_000 ms, giving 90 s, 1.5 min and 0.025
        // h, and the file column counts from 1_000 ms, giving 99 s.
        dp.CalcTime(1_000, 10_000);
        Assert.Equal(90, dp.DataArray[Constants.EDATATYPE_GraphSecond]);
        Assert.Equal(1.5, dp.DataArray[Constants.EDATATYPE_GraphMinute]);
        // 90/3600 isn't exact in binary, so the hours are compared to 12 digits.
        Assert.Equal(0.025, dp.DataArray[Constants.EDATATYPE_GraphHour], 12);
        Assert.Equal(99, dp.DataArray[Constants.EDATATYPE_FileSecond]);

        // fmtGeneral switches between exponent and fixed form with the size of the number; these
        // three cases pin its small, large and middle forms.
        Assert.Equal("1.23E-05", DataPoint.CalcString(1.234e-5, E_DataFormat.fmtGeneral));
        Assert.Equal("1.2346E+05", DataPoint.CalcString(123456, E_DataFormat.fmtGeneral));
        Assert.Equal("0.5000", DataPoint.CalcString(0.5, E_DataFormat.fmtGeneral));
        Assert.Equal("250.1", DataPoint.CalcString(250.1, E_DataFormat.fmtI_3));
        Assert.Throws<ArgumentException>(() => new DataPoint(0));
    }

    [Fact]
    public void Messages_RoundTripByRuntimeTypeAndRejectUnknownKinds()
    {
        // Serialising through the base type writes a $type name, so deserialising as the base
        // gives back the derived message with its field.
        MsgAsyncBase set = new MsgSetGasMode { NewMode = 2 };
        var back = JsonSerializer.Deserialize<MsgAsyncBase>(JsonSerializer.Serialize(set));
        Assert.Equal(2, Assert.IsType<MsgSetGasMode>(back).NewMode);

        MsgBase query = new MsgGetStatus { ClearAlarms = true };
        Assert.True(Assert.IsType<MsgGetStatus>(JsonSerializer.Deserialize<MsgBase>(JsonSerializer.Serialize(query))).ClearAlarms);

        // An unknown $type name must fail with JsonException or a type derived from it, hence
        // ThrowsAny.
        Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<MsgBase>("{\"$type\":\"MsgNoSuch\"}"));
    }

    [Fact]
    public void HistoryBuffer_KeepsStreamsApartTrimsAndClearsOnRestart()
    {
        // With room for 10 points, the 11th drops the oldest, leaving 20 to 110.
        var hb = new HistoryBuffer(10, 300);
        for (int i = 1; i <= 10; i++)
            hb.AddDataPoint(Point(i, i * 10), eHistoryBufferType.Exp);
        // The first argument picks the column: Point writes its value into column 5, and those
        // values come back.
        Assert.Equal(10, hb.GetHistoricData(5, eHistoryBufferType.Exp).Length);
        Assert.Empty(hb.GetHistoricData(5, eHistoryBufferType.Back));

        hb.AddDataPoint(Point(11, 110), eHistoryBufferType.Exp);
        double[] data = hb.GetHistoricData(5, eHistoryBufferType.Exp);
        Assert.Equal([20.0, 30, 40, 50, 60, 70, 80, 90, 100, 110], data);

        // A time of 1, below the last time of 11, clears the Exp stream before adding, leaving
        // only 7; the array read earlier keeps its 10 values.
        hb.AddDataPoint(Point(1, 7), eHistoryBufferType.Exp);
        Assert.Equal([7.0], hb.GetHistoricData(5, eHistoryBufferType.Exp));
        Assert.Equal(10, data.Length);
        // A buffer type outside the enum's values throws NotImplementedException.
        Assert.Throws<NotImplementedException>(() => hb.GetHistoricData(5, (eHistoryBufferType)99));
    }

    /// <summary>
    /// Time goes into the graph seconds column, where the buffer sees a restart when time goes
    /// backwards.
    /// </summary>
    static DataPoint Point(double time, double value)
    {
        var dp = new DataPoint(300);
        dp.DataArray[Constants.EDATATYPE_GraphSecond] = time;
        dp.DataArray[5] = value;
        return dp;
    }
}
