using System;

namespace JalteMex.S857
{
	/// <summary>
	/// Contains alarm source definitions for the S857, which are used to identify the source of an alarm in the system.
	/// </summary>
	[Flags]
	public enum E_AlarmSources : uint
	{
		/// <summary>
		/// Each value is a single bit so several sources can be combined; new sources must take an
		/// unused bit to avoid overlapping existing ones.
		/// </summary>
		ShutdownCellTMP = 0x0001,
		ShutdownNegTMP = 0x0002,
		ShutdownPosTMP = 0x0004,
		ShutdownAuxTMP = 0x0008,
		ShutdownMinAux = 0x0010,
		ShutdownMaxAux = 0x0020,
		ShutdownMinSOC = 0x0040,
		ShutdownMaxSOC = 0x0080,
		AuxLimits = 0x0100,
		StackMonitor = 0x0200,
		ShutdownNegGasTMP = 0x0400,
		ShutdownPosGasTMP = 0x0800,
		FRAOverload = 0x1000,
		FRAMissing = 0x2000,
		FlowNegative = 0x4000,
		FlowPositive = 0x8000,
		/// <summary>
		/// WatchdogTMP and DataNotSaved lie above the low 16 bits, so storage must hold at least 32
		/// bits.
		/// </summary>
		WatchdogTMP = 0x00010000,
		DataNotSaved = 0x10000000
	}
}//ns
