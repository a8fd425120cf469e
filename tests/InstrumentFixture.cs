using System.Reflection;
using FuelCell5.Models;
using HarmonyLib;
using LibUsbDotNet.LibUsb;

namespace Tests;

/// <summary>
/// FuelCell5's InstrInfo (with its AcquireClass and run state) built here, and a LoadCom890 in the
/// run state connected to ExeServer's Server on the LibUsbDotNet USB stand-in. Only the calls this
/// platform refuses on that path are patched, in memory: the acquisition thread's STA apartment,
/// and LoadCom890's COM class lookup, which gives Forwarder instead. The stand-in's serial is
/// process-wide: a test class using this joins [Collection("Load890")] and disposes it. The
/// acquisition thread itself can't run here (its body names WPF's Application), so a test drives
/// the run state's steps (RunStart, RunSave, ExpListFlat) on this thread.
/// </summary>
public sealed class Instrument : IDisposable
{
    public const int Serial = 4321;
    public static InstrInfo Info => info.Value;
    public static AcquireClass Acquire => Info.Acquire;
    public AcquireRunState State => Acquire.runState;
    public readonly UsbDevice Device;

    /// <summary>Writes FuelCell.ini ([Program] and iniRest) in the data folder, reads it and connects.</summary>
    public Instrument(string iniRest = "")
    {
        Environment.SetEnvironmentVariable(UsbDevice.SerialVariable, Serial.ToString());
        Device = (UsbDevice)new UsbContext().FindAll(new() { Vid = 0x3EB, Pid = 0x8007 })[0];
        Device.Lines.Clear();
        File.WriteAllText(Info.InstrInfoOptions.IniFuelCell, $"[Program]\nStationType=890E\nUnlock={Serial}\n{iniRest}");
        Info.InstrInfoOptions.GetIni();
        State.torvavo890 = new LoadCom890();
        State.torvavo890Id = State.torvavo890.Connect(Info.InstrInfoOptions.IniFuelCell, "", "");
        State.torvavo890Available = State.torvavo890Id == Serial;
    }

    public void Dispose() => State.torvavo890.Disconnect();

    /// <summary>Waits up to 5 s for the load to receive the line (without its line end).</summary>
    public bool Sent(string line) => Until(() => Device.Lines.Any(l => l.TrimEnd('\r', '\n') == line));

    public static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) Thread.Sleep(10);
        return done();
    }

    static readonly Lazy<InstrInfo> info = new(() =>
    {
        var harmony = new Harmony("tests.instrument");
        harmony.Patch(typeof(Thread).GetMethod(nameof(Thread.SetApartmentState))!, new HarmonyMethod(SkipApartment));
        harmony.Patch(typeof(Type).GetMethod(nameof(Type.GetTypeFromCLSID), [typeof(Guid)])!, new HarmonyMethod(ForwarderClass));
        harmony.Patch(typeof(Activator).GetMethod(nameof(Activator.CreateInstance), [typeof(Type)])!, new HarmonyMethod(NewForwarder));
        // The folder's access rules can't be read here, so InstrInfo takes its fallback data
        // folder, C:\FuelCell5, which this platform reads as a name in the working folder.
        Directory.CreateDirectory(@"C:\FuelCell5");
        return InstrInfo.GetInstance;
    });

    static bool SkipApartment() => false;

    static readonly Type server890 = typeof(LoadCom890).Assembly.GetType("Elsavio.Server890")!;

    /// <summary>The server's COM class gives Forwarder, and creating it a Forwarder made for Server890.</summary>
    static bool ForwarderClass(Guid clsid, ref Type __result)
    {
        if (clsid != typeof(ExeServer.Server).GUID) return true;
        __result = typeof(Forwarder);
        return false;
    }

    static bool NewForwarder(Type type, ref object __result)
    {
        if (type != typeof(Forwarder)) return true;
        __result = DispatchProxy.Create(server890, typeof(Forwarder));
        return false;
    }

    /// <summary>
    /// Elsavio's Server890 (an embedded interop type, so implemented at run time) forwarding each
    /// call by name to ExeServer's Server; bool replies become the interop's sbyte.
    /// </summary>
    public class Forwarder : DispatchProxy
    {
        readonly IServer890 server = new ExeServer.Server();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            object? reply = typeof(IServer890).GetMethod(method!.Name)!.Invoke(server, args);
            return reply is bool b ? (sbyte)(b ? 1 : 0) : reply;
        }
    }
}
