using ExeServer;
using LibUsbDotNet.LibUsb;

namespace Tests;

/// <summary>
/// A session with the COM server, on the USB stand-in for the 890 load. The stand-in's serial is
/// process-wide, so every test class using it shares this collection and none run in parallel.
/// </summary>
[Collection("Load890")]
public class ExeServerTests : IDisposable
{
    const int Serial = 4321;
    readonly string dir = Directory.CreateTempSubdirectory("exeserver").FullName;
    readonly IServer890 server = new Server();

    public ExeServerTests() => Environment.SetEnvironmentVariable(UsbDevice.SerialVariable, Serial.ToString());

    public void Dispose() => Directory.Delete(dir, true);

    string Ini(string stationType)
    {
        string fn = Path.Combine(dir, "FuelCell.ini");
        File.WriteAllText(fn, $"[Program]\nStationType={stationType}\nUnlock={Serial}\n");
        return fn;
    }

    [Fact]
    public void Connect_GivesTheSerialOnce_AndDisconnectFreesTheUnit()
    {
        string ini = Ini("890E");
        Assert.Equal(Serial, server.Connect(ini));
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
}
