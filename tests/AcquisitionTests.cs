/*
 * Each fact builds an experiment step, hands it the run state of an Instrument opened for that
 * test, and checks the command lines the load was sent, the status the load reports back, or what
 * the step returned and saved. Each Instrument is disposed by using at the end of its test. The
 * Load890 collection keeps these facts from running in parallel with the server tests, which use
 * the same device serial. Points builds the one-point lists that the RunSave facts feed in.
 */
using FuelCell5.Models;
using FuelCell5.ViewModels;
using JalteMex;

namespace Tests;

/// <summary>
/// Steps run as AcquireClass runs them (a background setting's RunStart, a list through
/// ExpListFlat) on the run state's LoadCom890, joined to Server on the USB stand-in.
/// </summary>
[Collection("Load890")]
public class AcquisitionTests
{
    [Fact]
    public void FuelSettingWithGasOn_ReachesTheLoadAsMinfSf()
    {
        using var ins = new Instrument("[System]\nEnableAnodeGas=1\n");
        // State is copied into a local because RunStart takes it by ref, and a property cannot be
        // passed by ref.
        var state = ins.State;
        // Gas mode 1 is set on the load before the step runs, so the step's flows are expected to
        // go out as MINF and SF lines.
        state.torvavo890.SetGasMode(1);
        var fuel = new ExpFuel_DVM();
        fuel.AnodeGas.ControlType.Value = eGasControlMode.LoadTotalFlow;
        fuel.AnodeGas.Min.Value = 0.7;
        fuel.AnodeGas.LoadMin.Value = 0.5;
        fuel.AnodeGas.LoadMult.Value = 0.1;
        // Min 0.7 goes out as the MINF value, and LoadMin 0.5 with LoadMult 0.1 go out as the two
        // SF values, each written with four decimals and no leading zero.
        Assert.Equal(eGoto.NextStep, fuel.RunStart(new DataStatus(), new DataPoint(287), ref state, []));
        Assert.True(ins.Sent("MINF A .7000"));
        Assert.True(ins.Sent("SF A .5000 .1000"));
    }

    [Fact]
    public void List_CellThenConstantCurrent_MovesPastTheCellStep()
    {
        using var ins = new Instrument();
        var state = ins.State;
        var cc = new ExpLoadCC_DVM();
        // The list holds the cell step and then the CC step; once RunStart has passed the cell
        // step, FlatExp is the CC step itself.
        var list = new ExpListFlat(new List<ExpItem> { new ExpCell_DVM(false), cc });
        list.RunStart(new DataStatus(), new DataPoint(287), ref state);
        Assert.Same(cc, list.FlatExp);
    }

    [Fact]
    public void ConstantPower_VsPrevious_AddsToThePreviousPower()
    {
        using var ins = new Instrument();
        var state = ins.State;
        (state.P, state.I) = (5, 1);
        var cp = new ExpLoadCP_DVM { Pol = { Value = 2 }, PolType = { Value = eCurrentOrPowerPolType.Prev } };
        cp.RunStart(new DataStatus(), new DataPoint(287), ref state, []);
        // Until polls because the load applies the set point in the background; the pattern wants
        // control mode 2 at index 2 and the previous 5 plus Pol 2, that is 7, at index 3.
        Assert.True(Instrument.Until(() => state.torvavo890.GetStatus(false) is [_, _, 2, 7.0, ..]));
    }

    [Fact]
    public void ConstantVoltage_Compensated_SendsItsSetPoint()
    {
        using var ins = new Instrument();
        var state = ins.State;
        var cv = new ExpLoadCV_DVM { Pol = { Value = 0.6 }, EType = { Value = eVoltageEType.Comp } };
        cv.RunStart(new DataStatus(), new DataPoint(287), ref state, []);
        // The compensated CV shows as control mode 4, with its Pol of 0.6 passed on unchanged.
        Assert.True(Instrument.Until(() => state.torvavo890.GetStatus(false) is [_, _, 4, 0.6, ..]));
    }

    [Fact]
    public void ConstantCurrent_DeltaRate_SavesAChangeAfterAMaximumIntervalSave()
    {
        using var ins = new Instrument();
        var state = ins.State;
        // The fixed rate is off and the delta rate is on, so saves come only from the interval
        // limits and the change in E.
        var cc = new ExpLoadCC_DVM { Daq = { RateTypeFixed = { Value = false }, RateTypeDelta = { Value = true } } };
        cc.RunStart(new DataStatus(), new DataPoint(287), ref state, []);
        var (status, saved) = (new DataStatus(), new List<DataPoint>());
        // Saved at the 10 s maximum, then on the change after the 1 s minimum.
        foreach (var (ms, e) in new[] { (10_000L, 1.0), (12_000L, 1.5) })
        {
            // points is passed by ref, so each pass builds a new list rather than reusing one that
            // RunSave may have replaced.
            var points = Points(ms, e);
            cc.RunSave(status, points[0], ref state, ref points, ref saved);
        }
        Assert.Equal(2, saved.Count);
    }

    [Fact]
    public void SupplyConstantVoltage_Compensated_SendsItsSetPoint_AndNoChangeKeepsTheRange()
    {
        using var ins = new Instrument();
        var state = ins.State;
        // A fixed medium range is set first, so the assertion below can show that the compensated
        // start leaves the range as it was.
        state.RangeI = eRangeI.FixedMed;
        var cv = new ExpPSCV_DVM { Pol = { Value = 0.6 }, EType = { Value = eVoltageEType.Comp } };
        cv.RunStart(new DataStatus(), new DataPoint(287), ref state, []);
        Assert.Equal(eRangeI.FixedMed, state.RangeI);
        Assert.True(Instrument.Until(() => state.torvavo890.GetStatus(false) is [_, _, 4, 0.6, ..]));
    }

    [Fact]
    public void SupplyCurrentScan_JudgesSettlingAndTheTerminateThresholdOnThePotential()
    {
        using var ins = new Instrument();
        var state = ins.State;
        var scan = new ExpPSScanC_DVM { Pol4 = { Value = 10 }, SlopeDeltaUse = { Value = true }, TermType = { Value = eScanTerm.Terminate } };
        scan.RunStart(new DataStatus(), new DataPoint(287), ref state, []);
        var (status, saved) = (new DataStatus(), new List<DataPoint>());
        // The potential rose from 0 to 1 V over dt, while the controlled current stayed at 0.
        var points = Points(10_000, 1);
        // The first call sees a 1 V rise, so the potential has not settled: the step answers
        // Continue and saves nothing.
        Assert.Equal(eGoto.Continue, scan.RunSave(status, points[0], ref state, ref points, ref saved));
        Assert.Empty(saved);
        // Settled at 1 V, above the 0.3 V threshold: the point is taken and the scan goes on.
        points = Points(20_000, 1);
        Assert.Equal(eGoto.Continue, scan.RunSave(status, points[0], ref state, ref points, ref saved));
        Assert.Single(saved);
    }

    /// <summary>
    /// Only the time and the E entry are set; every other reading stays at its default.
    /// </summary>
    static List<DataPoint> Points(long ms, double e)
    {
        var p = new DataPoint(287) { TimeMS = ms };
        p.DataArray[(int)E_DataType.E] = e;
        return [p];
    }

    [Fact]
    public void LoadImpedance_FallingLinearSweepInSteps_Ends()
    {
        using var ins = new Instrument();
        var state = ins.State;
        (state.ExpFRA, Instrument.Info.InstrInfoOptions.EnableLoadFra) = (new ExpFRA_DVM(), true);
        var z = new ExpLoadZFreq_DVM { SweepType = { Value = eZSweepType.Linear }, LinearType = { Value = eZLinearType.StepsPerSweep }, LinearInterval = { Value = 3 } };
        // RunStart runs on a task with a 5 s limit, so a sweep that never ends fails the test
        // instead of hanging it.
        Assert.True(Task.Run(() => z.RunStart(new DataStatus(), new DataPoint(287), ref state, [])).Wait(5000));
    }

    [Fact]
    public void DataFile_NextCycle_WritesTheLinesStillBuffered()
    {
        // Info is read and discarded before the DataFile is made, since this test opens no
        // Instrument.
        _ = Instrument.Info;
        var file = new DataFile();
        string dir = Directory.CreateTempSubdirectory().FullName;
        // With the Cycle save type the points are buffered; SetCycle(true) then writes them to the
        // base name with _Cycle001 added, so d.txt becomes d_Cycle001.txt.
        file.SetFile(Path.Combine(dir, "d.txt"), false, eSaveType.Cycle, 0, [], "");
        file.AddPoints([new DataPoint(287)]);
        file.AddPoints([new DataPoint(287)]);
        file.SetCycle(true);
        // Each empty point is written as a line reading 0, so the two buffered points give two
        // such lines.
        Assert.Equal(2, File.ReadLines(Path.Combine(dir, "d_Cycle001.txt")).Count(l => l == "0"));
    }
}
