/*
 * Defines byte-packed sequential layouts for passing a fixed block of ten client records, plus a
 * count and a handle, to or from unmanaged memory with no padding between fields.
 */
using System.Runtime.InteropServices;

namespace JalteMex.Utils
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TZClient
	{
		public int PointNo;
		public int PointCount;
		public int Range;
		public int Error;
		public double Freq;
		public double Ampl;
		public double Bias;
		public double Time;
		public double Za;
		public double Zb;
		public double GD;
		public int ClientHandle;
		public int ClientId;
		/// <summary>
		/// Marshalled as exactly 64 inline bytes, with no text encoding applied.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public byte[] ClientName;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TZData
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public TZClient[] ClientArray;
		public int ClientCount;
		public int MonitorHandle;
	}
}//ns
