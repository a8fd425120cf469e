/*
 * Declares a four-edge integer rectangle and combinable Windows SetThreadExecutionState flags.
 */
using System;

namespace JalteMex.Utils
{
	public struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[Flags]
	public enum EXECUTION_STATE : uint
	{
		ES_AWAYMODE_REQUIRED = 0x00000040,
		/// <summary>
		/// Top bit, hence the uint base type.
		/// </summary>
		ES_CONTINUOUS = 0x80000000,
		ES_DISPLAY_REQUIRED = 0x00000002,
		ES_SYSTEM_REQUIRED = 0x00000001
	}
}//ns
