/*
 * Tests pieces of FuelCell5's models on their own: reading one control line into an ArbItem,
 * DataStatus.CopyFrom, and InstrInfoOptions reading the station ini files and writing its display
 * settings back.
 */
using FuelCell5.Models;
using FuelCell5.ViewModels;
using Xunit;

namespace Tests;

public class FuelCell5Tests
{
    [Theory]
    [InlineData("1 2.5 ! set current", eArb.SetCC, 2.5, "! set current")]
    [InlineData("2\t0,75", eArb.SetCV, 0.75, "")]
    public void ArbItem_ReadsAControlLine(string line, eArb arb, double value, string comment)
    {
        var item = new ArbItem(line);
        Assert.Equal(arb, item.Arb);
        // Index 1 of ValArray is where the test expects the number after the code.
        Assert.Equal(value, item.ValArray![1]);
        Assert.Equal(comment, item.Comment);
    }

    [Fact]
    public void ArbItem_KeepsUnknownCodesAndCommentLinesAsComments()
    {
        var unknown = new ArbItem("777 1");
        Assert.Equal(eArb.Comment, unknown.Arb);
        Assert.StartsWith("Unknown Control", unknown.Comment);
        Assert.Equal(eArb.Comment, new ArbItem("; note").Arb);
    }

    [Fact]
    public void DataStatus_CopyFromCopiesEveryField()
    {
        var src = new DataStatus();
        // Gives each public field a value by its type: bools flipped, strings "x", enums 3, other
        // numbers 7. A field that CopyFrom skipped keeps the fresh instance's value and fails the
        // comparison below unless that value happens to match.
        foreach (var f in typeof(DataStatus).GetFields())
            f.SetValue(src, f.FieldType switch
            {
                var t when t == typeof(bool) => !(bool)f.GetValue(src)!,
                var t when t == typeof(string) => "x",
                var t when t.IsEnum => Enum.ToObject(t, 3),
                var t => Convert.ChangeType(7, t),
            });
        var dst = new DataStatus();
        dst.CopyFrom(src);
        foreach (var f in typeof(DataStatus).GetFields())
            Assert.Equal(f.GetValue(src), f.GetValue(dst));
    }

    [Fact]
    public void InstrInfoOptions_ReadsTheStationFilesAndKeepsTheDisplaySettings()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "FuelCell.ini"), "[System]\nEnableAnodeGas=2\n[GasInfo]\nAnodeUnits=1000\n");
        // The test expects ReformerType=1 to enable the anode reformer, and the TankGas2 section
        // to land at index 2 of AnodeReformArray with ComponentConc read as PPM.
        File.WriteAllText(Path.Combine(dir, "FuelMixA.ini"), "[Program]\nReformerType=1\n[TankGas2]\nValveNo=2\nTankName=CO\nComponentConc=50\n");
        File.WriteAllText(Path.Combine(dir, "FuelMixC.ini"), "[TankGas2]\nValveNo=0\n");
        var options = new InstrInfoOptions(dir);
        options.GetIni();
        Assert.Equal(eFuelType.Pump, options.EnableAnodeFuel);
        Assert.True(options.EnableAnodePump);
        Assert.Equal("cc/min", options.AnodeFlowUnitsStringShort);
        Assert.True(options.EnableAnodeReform);
        Assert.Equal(50, options.AnodeReformArray[2].PPM);

        // The display settings written by SetIni must come back on a fresh instance, while the
        // station values read from the other files stay as they were.
        options.MainWidth = 777;
        options.DataValuesUsed[11] = true;
        options.RecentSetupFiles = ["a.fc5"];
        options.SetIni();
        var again = new InstrInfoOptions(dir);
        again.GetIni();
        Assert.Equal(777, again.MainWidth);
        Assert.True(again.DataValuesUsed[11]);
        Assert.False(again.DataValuesUsed[12]);
        Assert.Equal(["a.fc5"], again.RecentSetupFiles);
        Assert.Equal(eFuelType.Pump, again.EnableAnodeFuel);
        // The folder is deleted only when every assert above passes.
        Directory.Delete(dir, true);
    }
}
