// Stand-in for NationalInstruments.NI4882 (GPIB), which no registry here serves: a GPIB bus with
// no board present. Opening a board or a device fails as a missing board does, with a
// GpibException, so callers fall back to their "board not available" path.
namespace NationalInstruments.NI4882
{
    public class GpibException : Exception
    {
        public GpibException(string message) : base(message) { }
    }

    public enum TimeoutValue { None = 0, T1s = 11, T3s = 12, T10s = 13 }

    public class Board
    {
        public Board(int boardNumber) =>
            throw new GpibException($"GPIB board {boardNumber} not present");
    }

    public class Device
    {
        public Device(int boardNumber, byte primaryAddress) =>
            throw new GpibException($"GPIB board {boardNumber} not present");

        public bool ReaddressingEnabled { get; set; }
        public TimeoutValue IOTimeout { get; set; }
        public byte EndOfStringCharacter { get; set; }
        public bool SetEndOnEndOfString { get; set; }
        public bool TerminateReadOnEndOfString { get; set; }
        public bool SetEndOnWrite { get; set; }

        public void Clear() => throw new GpibException("No board");
        public byte SerialPoll() => throw new GpibException("No board");
        public void Write(string data) => throw new GpibException("No board");
        public void Write(byte[] data) => throw new GpibException("No board");
        public byte[] ReadByteArray() => throw new GpibException("No board");
    }
}
