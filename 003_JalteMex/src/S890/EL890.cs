using System;

namespace JalteMex.S890
{
	/// <summary>
	///This class contains the bit representations (flags) for alarm outputs 
	/// - for 32-bit I/O points.
	/// </summary>
	[Flags]
	public enum E_AlarmActions
	{
		/// <summary>
		/// Values are single bits so several actions can be requested together.
		/// </summary>
		LoadRemoved = 0x0001,
		GasRemoved = 0x0002,
		LoadReduced = 0x0004,
		TempRemoved = 0x0008,
		Notify = 0x0010,
		PressureRemoved = 0x0020,
		Standby = 0x0040,
		TempRemovedCell = 0x0080,
		TempRemovedAnode = 0x0100,
		TempRemovedCathode = 0x0200,
		TempRemovedAux = 0x0400,
		TempRemovedOther = 0x0800,
		Background = 0x1000
	}

	/// <summary>
	///This class contains the bit representation (flags) for alarm statuses for 32-bit
	/// alarm points.
	/// </summary>
	[Flags]
	public enum E_AlarmDigitals
	{
		/// <summary>
		/// Bits five to seven are named only by position.
		/// </summary>
		EStop = 1,
		InertGas = 1 << 1,
		CathodeGas = 1 << 2,
		AnodeGas = 1 << 3,
		LoadTemp = 1 << 4,
		Bit5 = 1 << 5,
		Bit6 = 1 << 6,
		Bit7 = 1 << 7
	}

	/// <summary>
	///This class contains the bit representations (flags) for all alarm 
	/// sources for 32-bit alarm points; more than 1 can be specified simultaneously.
	/// </summary>
	[Flags]
	public enum E_AlarmSources : uint
	{
		/// <summary>
		/// This type shares its name with the enum in the S857 namespace, but the bit assignments
		/// differ, so values from one must not be read as the other.
		/// </summary>
		MinE = 1,
		ShutDownE = 1 << 1,
		MaxI = 1 << 2,
		ShutDownI = 1 << 3,
		MaxP = 1 << 4,
		ShutDownP = 1 << 5,
		ShutDownCellTMP = 1 << 6,
		Gpib = 1 << 7,
		ReformateA = 1 << 8,
		ReformateC = 1 << 9,
		FRAOverload = 1 << 10,
		LoadLimit = 1 << 11,
		BackPressure = 1 << 12,
		ShutdownAnodeTMP = 1 << 13,
		ShutdownCathodeTMP = 1 << 14,
		ShutdownAuxTMP = 1 << 15,
		StackMonitor = 1 << 16,
		PSTATOverload = 1 << 17,
		PSTATMinI = 1 << 18,
		PSTATMaxI = 1 << 19,
		PSTATMinE = 1 << 20,
		PSTATMaxE = 1 << 21,
		WatchdogTMP = 1 << 22,
		/// <summary>
		/// These five bits have no assigned source.
		/// </summary>
		Unused1 = 1 << 23,
		Unused2 = 1 << 24,
		Unused3 = 1 << 25,
		Unused4 = 1 << 26,
		Unused5 = 1 << 27,
		DataNotSaved = 1 << 28,
		FRAMissing = 1 << 29,
		AuxLimits = 1 << 30,
		/// <summary>
		/// The top bit needs the unsigned literal because 1 &lt;&lt; 31 is negative as an int and
		/// cannot be converted to a uint constant.
		/// </summary>
		ShutdownDP = 1u << 31,
	}
}//ns
