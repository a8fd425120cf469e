/*
 * Each test writes its own FuelCell.ini into a temporary folder, connects Server to the unit whose
 * serial is put in the environment, and sends JSON-serialised messages. It then checks either the
 * command lines recorded on the USB device or the double arrays that UniMsg returns. Async
 * messages are applied later on the load thread, so the checks poll with Until. Dispose
 * disconnects, clears the device's canned replies and deletes the folder. A static constructor
 * patches the chiller's serial input and output with Harmony, so the Huber test can queue replies
 * and read what was written.
 */
using System.Text.Json;
using ExeServer;
using HarmonyLib;
using LibUsbDotNet.LibUsb;
using static JalteMex.S890.IMessages;

namespace Tests;

/// <summary>
/// Sessions and messages through Server as IServer890 to a load on the USB stand-in, which keeps
/// the command lines the load writes. The stand-in's serial is process-wide, so every test class
/// using it shares this collection and none run in parallel.
/// </summary>
[Collection("Load890")]
public class ExeServerTests : IDisposable
{
    /// <summary>
    /// The serial serves as the USB serial in the environment and as the INI's Unlock value;
    /// Connect returns it on success and 0 on refusal.
    /// </summary>
    const int Serial = 4321;
    readonly string dir = Directory.CreateTempSubdirectory("exeserver").FullName;
    readonly IServer890 server = new Server();
    /// <summary>
    /// Set by Connect from the comms device dictionary, or before Connect by the FRA test; it stays
    /// null if a test never connects, hence the dev? in Dispose.
    /// </summary>
    UsbDevice dev;

    /// <summary>
    /// xUnit makes a new instance for each test, so the variable is set before every test.
    /// </summary>
    public ExeServerTests() => Environment.SetEnvironmentVariable(UsbDevice.SerialVariable, Serial.ToString());

    public void Dispose()
    {
        server.Disconnect(Serial);
        // Canned replies are cleared so that answers such as the FRA test's do not carry into a
        // later test.
        dev?.Replies.Clear();
        Directory.Delete(dir, true);
    }

    string Ini(string stationType = "890E", string rest = "")
    {
        string fn = Path.Combine(dir, "FuelCell.ini");
        // Unlock must equal the serial; rest is appended after the Program keys, so it can add
        // more of them or start new sections.
        File.WriteAllText(fn, $"[Program]\nStationType={stationType}\nUnlock={Serial}\n{rest}");
        return fn;
    }

    void Connect(string iniRest = "")
    {
        Assert.Equal(Serial, server.Connect(Ini(rest: iniRest)));
        dev = (UsbDevice)LoadComms.WUH.DevDict[Serial];
    }

    void Send(params MsgAsyncBase[] msgs)
    {
        foreach (var m in msgs)
            Assert.Equal("Ok", server.UniMsgAsync(Serial, JsonSerializer.Serialize(m)));
    }

    /// <summary>
    /// Sync replies are parsed as JSON arrays of doubles.
    /// </summary>
    double[] Get(MsgBase m) => JsonSerializer.Deserialize<double[]>(server.UniMsg(Serial, JsonSerializer.Serialize(m)))!;

    static bool Until(Func<bool> done)
    {
        // Up to 500 tries 10 ms apart, about 5 s, and then one last check gives the result.
        for (int i = 0; i < 500 && !done(); i++) Thread.Sleep(10);
        return done();
    }

    bool Sent(string line) => Until(() => dev.Lines.Contains(line));

    [Fact]
    public void Connect_GivesTheSerialOnce_AndDisconnectFreesTheUnit()
    {
        string ini = Ini();
        Assert.Equal(Serial, server.Connect(ini));
        // A second Connect to a unit already held returns 0 until it is disconnected.
        Assert.Equal(0, server.Connect(ini));
        Assert.True(server.Disconnect(Serial));
        Assert.Equal(Serial, server.Connect(ini));
        Assert.True(server.Disconnect(Serial));
    }

    [Fact]
    public void Connect_RefusesMissingFileAndWrongStationType()
    {
        Assert.Equal(0, server.Connect(Path.Combine(dir, "missing.ini")));
        Assert.Equal(0, server.Connect(Ini("999")));
    }

    [Fact]
    public void GasModeAndRampedFlow_ReachThe890AsFuelMinfSf()
    {
        Connect("[System]\nEnableAnodeGas=1\n");
        Send(new MsgSetGasMode { NewMode = 1 }, new MsgSetGasFlowRamp { AnodeRampRate = 60 },
            new MsgSetGasFlow { AnodeMin = 2, AnodeOffset = 0.5, AnodeSlope = 0.1 });
        Assert.True(Sent("FUEL 1"));
        Assert.True(Sent("MINF A 2.000"));
        Assert.True(Sent("SF A .5000 .1000"));
        // At 60 a minute the ramp steps about 1 a second.
        Assert.Contains(dev.Lines, l => l.StartsWith("MINF A 1."));
        // The main tank's flow is worked out with the gas on.
        Assert.True(Until(() => Get(new MsgGetReformAFlow())[6] > 0));
        // Disconnect zeroes the flows before it returns.
        Assert.True(server.Disconnect(Serial));
        // A zero flow is written as 0.000, not in the .0000 form used for the nonzero values
        // above.
        Assert.Equal("SF A 0.000 0.000", dev.Lines.Last(l => l.StartsWith("SF A")));
    }

    [Fact]
    public void StatusConfigAndPoints_HaveTheLayoutTheClientReads()
    {
        Connect();
        double[] config = Get(new MsgGetConfig());
        // The config has five entries, with the serial at index 1.
        Assert.Equal(5, config.Length);
        Assert.Equal(Serial, config[1]);

        Send(new MsgSetLoadMode { NewMode = 1 }, new MsgSetLoadControl { NewMode = 1, NewValue = 0.7 }, new MsgSetGasMode { NewMode = 1 });
        // Index 5 reads 1 once the async gas mode is applied; indices 2 to 5 then hold control
        // mode 1, value 0.7, a 0 and gas mode 1.
        Assert.True(Until(() => Get(new MsgGetStatus())[5] == 1));
        double[] status = Get(new MsgGetStatus());
        Assert.Equal(15, status.Length);
        Assert.Equal([1, 0.7, 0, 1], status[2..6]);

        // Readings fill the saved points; the status gives the newest index.
        Assert.True(Until(() => Get(new MsgGetStatus())[12] > 0));
        // Point 1 has 16 entries, and index 1 is positive once readings have come in.
        double[] point = Get(new MsgGetCellValue { PointNumber = 1 });
        Assert.Equal(16, point.Length);
        Assert.True(point[1] > 0);
    }

    [Fact]
    public void TemperatureSetting_SendsSett_AndACrossedLimitTakesTheLoadOff()
    {
        Connect("[System]\nEnableCellTemp=1\n[RS485]\nCellAddress=1\n");
        Send(new MsgSetTemperature { Temp1 = 50 }, new MsgSetTemperatureMode { Temp1 = 1 }, new MsgSetLoadMode { NewMode = 1 });
        // Temperature 50 is written as SETT F with four digits, 0050; status index 1 then shows
        // the load on.
        Assert.True(Sent("SETT F 0050"));
        Assert.True(Until(() => Get(new MsgGetStatus())[1] == 1));

        // The stand-in reads 0 degrees, below the new minimum.
        Send(new MsgSetTemperatureMinLimits { Temp1 = 10 });
        Assert.True(Until(() => Get(new MsgGetStatus())[1] == 0));
        // The alarm actions at index 8 are read with ClearAlarms set, and the next polls see them
        // fall back to 0.
        var actions = (JalteMex.S890.E_AlarmActions)(int)Get(new MsgGetStatus(){ ClearAlarms = true })[8];
        Assert.True(actions.HasFlag(JalteMex.S890.E_AlarmActions.LoadRemoved));
        Assert.True(Until(() => Get(new MsgGetStatus())[8] == 0));
    }

    [Fact]
    public void Fra880HfrSetting_SendsItsPointOverRs485()
    {
        // The device is fetched before Connect so that a reply to the SC Z01i query can be canned,
        // which the 880 status then reports.
        dev = (UsbDevice)new UsbContext().FindAll(new() { Vid = 0x3EB, Pid = 0x8007 })[0];
        dev.Replies["SC Z01i"] = "880";
        Connect();
        Assert.Equal(880, Get(new MsgGet880Status())[2]);
        Send(new MsgSetLoadMode { NewMode = 1 }, new MsgSet880HFR { Frequency = 1000, AmplMinI = 1, AmplMaxI = 2, IntegS = 0.01, IntervalS = 0.1 });
        // Frequency 1000 appears as 01000 in the first line; each line ends with a carriage
        // return.
        Assert.True(Sent("SC Z01F 01000 +0\r"));
        Assert.True(Sent("SC Z01I 10\r"));
    }

    [Fact]
    public void BadMessages_GetTheErrorReply_AndDisconnectEndsTheThread()
    {
        Connect();
        // A refused Connect counts too, since the client disconnects after it (sn 0).
        int refs = server.GetRefCount();
        Assert.Equal(0, server.Connect(Path.Combine(dir, "missing.ini")));
        Assert.False(server.Disconnect(0));
        // An unchanged count shows that the refused Connect and the Disconnect of 0 balance out.
        Assert.Equal(refs, server.GetRefCount());

        // Broken JSON and a bare MsgBase both get an error beginning "Message not" on the sync
        // path, and a valid message afterwards is still applied.
        Assert.StartsWith("Message not", server.UniMsg(Serial, "{not json"));
        Assert.StartsWith("Message not", server.UniMsg(Serial, "{\"$type\":\"MsgBase\"}"));
        Assert.Equal("Ok", server.UniMsgAsync(Serial, "{not json"));
        Send(new MsgSetLoadMode { NewMode = 1 });
        Assert.True(Until(() => Get(new MsgGetStatus())[1] == 1));

        Assert.True(server.Disconnect(Serial));
        int count = dev.Lines.Count;
        Thread.Sleep(100);
        // No new lines within 100 ms of Disconnect shows that the load thread has stopped writing.
        Assert.Equal(count, dev.Lines.Count);
    }

    [Fact]
    public void Disconnect_ReturnsInTest890UsbMode_WhereNoLoadThreadRuns()
    {
        Connect("Test890USB=1\n");
        // Run on a task with a 5 s limit, so a Disconnect that waits on a thread that never
        // started fails instead of hanging.
        Assert.True(Task.Run(() => server.Disconnect(Serial)).Wait(5000));
    }

    [Fact]
    public void ImpedanceControlMode_WithTheLoadOn_KeepsTheLoadThreadRunning()
    {
        Connect();
        Send(new MsgSetLoadMode { NewMode = 1 }, new MsgSetLoadControl { NewMode = (int)JalteMex.E_ControlMode.Impedance, NewValue = 0.5 });
        // Status index 2 reads 5 once the impedance control mode is applied.
        Assert.True(Until(() => Get(new MsgGetStatus())[2] == 5));
        // An external alarm set to reduce the load finds no impedance set point to reduce.
        Send(new MsgSetAlarm { AlarmSource = 1, AlarmType = (int)E_AlarmIniActions.ReduceL });
        int count = dev.Lines.Count;
        // More than ten new lines show that the thread keeps writing after the alarm.
        Assert.True(Until(() => dev.Lines.Count > count + 10));
    }

    [Fact]
    public void PumpOnItsOwnValve_WithTheGasOff_TakesItsSlope_AndTheMainChannelKeepsItsOwn()
    {
        // The anode pump is moved to scale channel 2, and no gas mode is sent.
        Connect("[System]\nEnableAnodeGas=1\nEnableAnodePump=1\n[ScaleInfo]\nScalePumpAnodeChannel=2\n");
        Send(new MsgSetPumpFlow { PumpMin = 1, PumpOffset = 2, PumpSlope = 3 });
        // Channel 2 takes PumpOffset 2 and PumpSlope 3 in three-decimal form, while channel A
        // keeps its zeros.
        Assert.True(Sent("SF 2 2.000 3.000"));
        Assert.Equal("SF A 0.000 0.000", dev.Lines.Last(l => l.StartsWith("SF A")));
    }

    [Fact]
    public void StackOfTwo_CountsOnceInTheSlopes_AndAThirdMixRangeTakesTheSecondsOverflow()
    {
        File.WriteAllText(Path.Combine(dir, "FuelMixA.ini"), "[Program]\nReformerType=1\n[TankGas1]\nComponentConc=1000\n" +
            "FlowScale=5\nValveNo=2\nFlowScale2=10\nValveNo2=3\nFlowScale3=20\nValveNo3=4\n");
        Connect("[System]\nEnableAnodeGas=1\n");
        Send(new MsgSetCellType { SurfaceArea = 1, StackNo = 2 }, new MsgSetReformAMode { NewMode = 1 }, new MsgSetReformAFlow { Gas1 = 500 },
            new MsgSetGasMode { NewMode = 1 }, new MsgSetGasFlow { AnodeMin = 40, AnodeOffset = 0.5, AnodeSlope = 0.1 });
        // Half the flow each: 20 on the mix tank's scales 1, 2 and 4 fills 5 V, then 5 V, then 1.25 V.
        Assert.True(Sent("MINF 4 1.250"));
        // With StackNo 2 the offset 0.5 and slope 0.1 go out unchanged, both on valve 2 and on
        // channel A.
        Assert.True(Sent("SF 2 .5000 .1000"));
        Assert.True(Sent("SF A .5000 .1000"));
    }

    [Fact]
    public void SavedPoints_AChangeSavesOnlyFromTheFastMark_AndACurrentChangeSavesAlone()
    {
        int Saves(bool useDeltaE, params (long TimeMS, double E, double I)[] points)
        {
            // A MeasureState built with null is used only for its save logic; useDeltaE chooses
            // saving on a change in E or on a change in I.
            var state = new MeasureState(null!);
            state.SetRate(1, 0.1, 0.1, 0.1, useDeltaE, !useDeltaE);
            foreach (var (t, e, i) in points) state.SavePoint(new DataPoint { TimeMS = t, E = e, I = i });
            // The fake queue index is read as the number of points saved.
            return state.GetFakeQueueIndex();
        }
        // Slow saves at 0 and 1010 (the check reads the previous point's time); the fast mark is
        // then 1100, so the change at 1020 waits.
        Assert.Equal(2, Saves(true, (0, 0, 0), (1000, 0, 0), (1010, 0, 0), (1020, 1, 0)));
        // On current changes the points at 0 and 300 are saved, and the one at 200 is not.
        Assert.Equal(2, Saves(false, (0, 0, 0), (200, 0, 0), (300, 0, 1)));
    }

    // The chiller's serial port patched, in memory: lines written are kept and replies taken in turn.
    static readonly List<string> chillerSent = [];
    static readonly Queue<string> chillerReplies = new();

    static ExeServerTests()
    {
        var harmony = new Harmony("tests.chiller");
        // Both are Harmony prefixes that return false, so the original serial methods never run.
        harmony.Patch(AccessTools.Method(typeof(LoadBase), nameof(LoadBase.OutputAC200)), new HarmonyMethod(typeof(ExeServerTests), nameof(ChillerOut)));
        harmony.Patch(AccessTools.Method(typeof(LoadBase), nameof(LoadBase.InputAC200)), new HarmonyMethod(typeof(ExeServerTests), nameof(ChillerIn)));
    }

    static bool ChillerOut(string str) { chillerSent.Add(str); return false; }

    static bool ChillerIn(ref string str, ref int __result)
    {
        // Harmony writes __result as the patched method's return value, here the reply's length;
        // Dequeue throws if more replies are read than were queued.
        str = chillerReplies.Dequeue();
        __result = str.Length;
        return false;
    }

    [Fact]
    public void Huber240_ReadsItsTemperatureAndLimitsInHundredths_AsItsSetPointIsWritten()
    {
        Connect();
        LoadBase load = LoadBase.LoadsDict[Serial];
        // The load config sits behind the private lh field, which is read by reflection to check
        // the stored limits.
        LoadConfig lc = ((LoadShared)AccessTools.Field(typeof(LoadBase), "lh").GetValue(load)!).lc;
        // Replies are queued in the order the limit read and the set point write take them.
        foreach (string reply in new[] { "{M30F830", "{M311F40", "{M010F0A", "{M0012F2" }) chillerReplies.Enqueue(reply);
        Assert.True(load.DoGetHuber240Limits());
        Assert.Equal((-20.0, 80.0), (lc.ChillerSetpointMin, lc.ChillerSetpointMax));
        // At 38.5 the chiller goes up by twice the cell's 5 below its set point.
        Assert.True(load.DoSetHuber240TMP(new PLCControllerClass { SetPointIsOn = true, SetPointOnValue = 50, Value = 45 }));
        Assert.Equal("{M0012F2", chillerSent.Last());
    }

    [Fact]
    public void ClampPressure_SendsTheChannelThenTheFormattedValue()
    {
        Connect("[System]\nEnablePressure=3\n[PressureInfo]\nClampChannel=2\nClampScale=50\n");
        // The pressures go first: the load thread may act on the mode before a later message reaches it.
        Send(new MsgSetClampPressure { ContactPressure = 10, FuelPressure = 5 }, new MsgSetGasPressureMode { NewMode = 1 });
        // The clamp pressure goes to ClampChannel 2 as an MINF line.
        Assert.True(Sent("MINF 2 1.500"));
    }
}
