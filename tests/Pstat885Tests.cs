using ExeServer;
using HarmonyLib;
using static JalteMex.S890.IMessages;

namespace Tests;

/// <summary>
/// The 885's steps and readings through Pstat885, with its HID exchange patched, in memory, to keep
/// each command and give the replies set here: no 885 is on this machine.
/// </summary>
public class Pstat885Tests
{
    static readonly List<string> sent = [];
    static readonly Dictionary<HID_885G, string> replies = [];

    static Pstat885Tests() => new Harmony("tests.pstat885").Patch(AccessTools.Method(typeof(Pstat885), "OutIn"),
        new HarmonyMethod(typeof(Pstat885Tests), nameof(Exchange)));

    static bool Exchange(HID_885G cmd, string outS, ref string __result)
    {
        sent.Add(cmd == 0 ? outS : $"{(char)cmd} {outS}".TrimEnd());
        // The HS model's serial is asked for with the bare text "n".
        __result = replies.GetValueOrDefault(cmd, cmd == 0 && outS == "n" ? "7" : "A");
        return false;
    }

    static Pstat885 Open(string model)
    {
        sent.Clear();
        replies.Clear();
        replies[HID_885G.ID] = model;
        replies[HID_885G.VER] = "100";
        replies[HID_885G.RSNUM_GTYPE] = "7";
        var pstat = new Pstat885(null!);
        AccessTools.Field(typeof(Pstat885), "m_Load").SetValue(pstat, new LoadShared());
        return pstat;
    }

    [Fact]
    public void GRom_ArmsEachLimitByItsOwnLetter_AndAStaircaseStepTakesItsSamples()
    {
        var pstat = Open("8852");
        pstat.SetLimits(new MsgSet885Limits { UseShutdownMaxI = 1, UseShutdownMinE = 1 });
        pstat.SetAddPStatic(new MsgSet885AddPStatic { Duration = 1, Interval = 0.1 });
        pstat.SetAddPCycle(new MsgSet885AddPCycle { ScanType = 1, DataType = 1, Rate1 = 1, StepTime = 0.5 });
        pstat.SetAddPCycle(new MsgSet885AddPCycle { ScanType = 1, DataType = 1, Rate1 = 1000, StepTime = 0.1 });
        pstat.DoStart();
        pstat.DoNext();
        Assert.Contains("j A 1", sent);
        Assert.Contains("j E 1", sent);
        // One point a step: 0.5 s of 1 ms samples.
        pstat.DoNext();
        Assert.Contains("X 500", sent);
        // A thousand points in 0.1 s would be no sample each; the 10 ms minimum holds.
        sent.Clear();
        pstat.DoNext();
        Assert.Contains("X 10", sent);
    }

    [Fact]
    public void OtherRom_AnOverloadResetsItsLatch()
    {
        var pstat = Open("886");
        pstat.SetAddOC(new MsgSet885AddOC { Duration = 1, Interval = 0.1 });
        pstat.DoStart();
        pstat.DoNext();
        replies[HID_885G.STATUS] = "000001";
        replies[HID_885G.READEI] = "0 0 0 0";
        sent.Clear();
        pstat.DoMeasure();
        Assert.Contains("V", sent);
    }
}
