using FuelCell5.Models;
using FuelCell5.ViewModels;
using JalteMex;

namespace Tests;

/// <summary>An arbitrary control step runs its .fcc lines against Server on the USB stand-in.</summary>
[Collection("Load890")]
public class ArbControlTests
{
    [Fact]
    public void ArbControl_SendsTheSetPoint_AndEndsAfterItsLastLine_ThenTheListGoesOn()
    {
        using var ins = new Instrument();
        string fcc = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.fcc");
        File.WriteAllLines(fcc, ["1 2.5", "-1 1 ! pause 1 s"]);
        var arb = new ExpArbControl_DVM { SetupName = { Value = fcc } };
        Assert.True(arb.LoadArbList(fcc, out _));
        var flat = new ExpListFlat(new List<ExpItem> { arb, new ExpLoadOC_DVM() });
        var (state, status, saved) = (ins.State, new DataStatus(), new List<DataPoint>());
        DataPoint At(long ms) => new(300) { TimeMS = ms };

        Assert.Equal(eGoto.Continue, flat.RunStart(status, At(1000), ref state));
        Assert.True(Instrument.Until(() => state.torvavo890.GetStatus(false) is [_, _, 0, 2.5, ..]));
        var points = new List<DataPoint> { At(1500) };
        Assert.Equal(eGoto.Continue, flat.RunSave(status, At(1500), ref state, ref points, ref saved));
        points = [At(2000)];
        // Half a second after the start at 1000 ms the step still runs; at 2000 ms, one second in,
        // it asks for the next step.
        Assert.Equal(eGoto.NextStep, flat.RunSave(status, At(2000), ref state, ref points, ref saved));
        flat.RunGoto(status, At(2000), ref state, eGoto.NextStep);
        Assert.Equal(1, flat.FlatIndex);
    }
}
