// Stand-in for LibUsbDotNet (USB access), which no registry here serves, and for the 890 load that
// sits on that USB link. It shows one device of the VID/PID the caller looks for when the
// environment variable EXESERVER_USB_SERIAL gives its serial number, and none otherwise. Each
// command line written to the device is kept in Lines; each is answered as LoadCommsUsb expects:
// "READ2H <first> <count>" with <count> zero-valued records, a line starting with a key of Replies
// with its value, anything else with "OK".
using System.Collections.Concurrent;
using System.Text;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public class UsbDeviceFinder
    {
        public int Vid { get; set; }
        public int Pid { get; set; }
    }

    public enum ReadEndpointID : byte { Ep01 = 0x81 }

    public enum WriteEndpointID : byte { Ep02 = 0x02 }
}

namespace LibUsbDotNet
{
    public enum Error { Success = 0, Timeout = -7 }

    public class UsbEndpointReader
    {
        readonly LibUsb.UsbDevice dev;
        internal UsbEndpointReader(LibUsb.UsbDevice aDev) => dev = aDev;

        /// <summary>Copies up to one buffer of the pending reply; count is 0 when nothing is pending.</summary>
        public Error Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = dev.TakeReply(buffer);
            return transferLength > 0 ? Error.Success : Error.Timeout;
        }
    }

    public class UsbEndpointWriter
    {
        readonly LibUsb.UsbDevice dev;
        internal UsbEndpointWriter(LibUsb.UsbDevice aDev) => dev = aDev;

        public Error Write(byte[] buffer, int timeout, out int transferLength)
        {
            dev.Receive(buffer);
            transferLength = buffer.Length;
            return Error.Success;
        }
    }
}

namespace LibUsbDotNet.LibUsb
{
    public class UsbDeviceInfo
    {
        public string SerialNumber { get; init; } = "";
        public string Manufacturer { get; init; } = "";
        public string Product { get; init; } = "";
    }

    public class UsbInterfaceInfo
    {
        public int Number { get; init; }
    }

    public class UsbConfigInfo
    {
        public List<UsbInterfaceInfo> Interfaces { get; } = [new UsbInterfaceInfo()];
    }

    public interface IUsbDevice
    {
        UsbDeviceInfo Info { get; }
        List<UsbConfigInfo> Configs { get; }
        bool TryOpen();
        void Close();
        bool ClaimInterface(int interfaceID);
        UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID);
        UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);
    }

    /// <summary>The simulated 890 load.</summary>
    public class UsbDevice : IUsbDevice
    {
        public const string SerialVariable = "EXESERVER_USB_SERIAL";

        /// <summary>Every command line written to the device, in order ("SC " frames included).</summary>
        public ConcurrentQueue<string> Lines { get; } = new();

        /// <summary>Replies by line start, for the devices on the load's RS-485 bus (a test sets "SC Z01i" to "880").</summary>
        public ConcurrentDictionary<string, string> Replies { get; } = new();

        readonly ConcurrentQueue<byte> reply = new();

        public UsbDeviceInfo Info { get; }
        public List<UsbConfigInfo> Configs { get; } = [new UsbConfigInfo()];

        public UsbDevice(string serial) =>
            Info = new UsbDeviceInfo { SerialNumber = serial, Manufacturer = "Stand-in", Product = "890 load" };

        public bool TryOpen() => true;
        public void Close() { }
        public bool ClaimInterface(int interfaceID) => true;
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID) => new(this);
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID) => new(this);

        internal void Receive(byte[] buffer)
        {
            string line = Encoding.ASCII.GetString(buffer);
            Lines.Enqueue(line);
            string answer = Replies.FirstOrDefault(r => line.StartsWith(r.Key)).Value ?? "OK";
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A point is six 4-digit hex fields, each followed by a separator but the last.
            if (parts.Length == 3 && parts[0] == "READ2H" && int.TryParse(parts[2], out int count))
                answer = string.Join(" ", Enumerable.Repeat("0000", 6 * count));
            foreach (byte b in Encoding.ASCII.GetBytes(answer))
                reply.Enqueue(b);
        }

        internal int TakeReply(byte[] buffer)
        {
            int n = 0;
            while (n < buffer.Length && reply.TryDequeue(out byte b))
                buffer[n++] = b;
            return n;
        }
    }

    public class UsbDeviceCollection : List<IUsbDevice> { }

    public class UsbContext : IDisposable
    {
        static readonly ConcurrentDictionary<string, UsbDevice> devices = new();

        /// <summary>The device whose serial EXESERVER_USB_SERIAL gives, if the finder asks for the load's VID/PID.</summary>
        public UsbDeviceCollection FindAll(UsbDeviceFinder finder)
        {
            UsbDeviceCollection found = new();
            string serial = Environment.GetEnvironmentVariable(UsbDevice.SerialVariable);
            if (!string.IsNullOrEmpty(serial) && finder.Vid == 0x3EB && finder.Pid == 0x8007)
                found.Add(devices.GetOrAdd(serial, s => new UsbDevice(s)));
            return found;
        }

        public void Dispose() { }
    }
}
