/*
 * Wraps Win32 calls through P/Invoke so the process keeps timer precision and stays awake during
 * work. Callers pair TimeBeginPeriod with TimeEndPeriod of the same value, and
 * SetThreadNoSleep(true) with a later false. VirtualSize reports the desktop spanning every
 * monitor. No state is kept here; each method hands straight to the system.
 */
using System;
using System.Runtime.InteropServices;

namespace JalteMex.Utils
{
    /// <summary>
    /// Win32 calls for timer resolution, power throttling, sleep prevention and the screen size.
    /// </summary>
    public static class WinUtils
    {
        /// <summary>
        /// Sequential layout keeps the three uints in the order SetProcessInformation reads them,
        /// and Marshal.SizeOf gives it the size (12 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        const int ProcessPowerThrottling = 4;
        const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
        const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessInformation(IntPtr hProcess, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, int size);
        [DllImport("kernel32.dll")]
        static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        static extern uint timeBeginPeriod(uint uMilliseconds);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        static extern uint timeEndPeriod(uint uMilliseconds);
        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Opts the process out of execution-speed throttling (EcoQoS), so its timers keep time.
        /// </summary>
        public static void DisableCurrentProcessPowerThrottling()
        {
            // ControlMask names execution speed as the policy being set, and StateMask 0 turns
            // that policy off, so the process is not throttled; Version 1 is the structure version
            // the call expects.
            var state = new PROCESS_POWER_THROTTLING_STATE { Version = 1, ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED, StateMask = 0 };
            SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf(state));
        }

        public static void TimeBeginPeriod(int ms) => timeBeginPeriod((uint)ms);

        public static void TimeEndPeriod(int ms) => timeEndPeriod((uint)ms);

        /// <summary>
        /// True keeps the system awake until called with false.
        /// </summary>
        public static void SetThreadNoSleep(bool noSleep)
        {
            // ES_CONTINUOUS makes the flags persist until the next call, so calling with
            // ES_CONTINUOUS alone clears the system-required and away-mode flags again; the state
            // belongs to the calling thread.
            SetThreadExecutionState(noSleep
                ? EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_AWAYMODE_REQUIRED
                : EXECUTION_STATE.ES_CONTINUOUS);
        }

        /// <summary>
        /// The bounds of the virtual screen, all monitors together.
        /// </summary>
        public static RECT VirtualSize()
        {
            int left = GetSystemMetrics(SM_XVIRTUALSCREEN), top = GetSystemMetrics(SM_YVIRTUALSCREEN);
            // Right and Bottom are origin plus extent; with a monitor left of the primary, left
            // -1920 and width 3840 give Right 1920.
            return new RECT { Left = left, Top = top, Right = left + GetSystemMetrics(SM_CXVIRTUALSCREEN), Bottom = top + GetSystemMetrics(SM_CYVIRTUALSCREEN) };
        }
    }
}
