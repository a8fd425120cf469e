/*
 * Defines bit-flag sets for alarm handling, the actions taken and the digital inputs or shutdown
 * conditions, which can be combined with bitwise OR.
 */
using System;

namespace JalteMex.S857
{
    [Flags]
    public enum E_AlarmActions
    {
        /// <summary>
        /// Each member holds a distinct bit, whatever its order in the declaration.
        /// </summary>
        PressureRemoved = 32,
        Standby = 64,
        FlowRemoved = 1,
        CellRemoved = 2,
        TempRemoved = 4,
        CellReduced = 8,
        Notify = 16,
    }

    [Flags]
    public enum E_AlarmDigitals
    {
        EStop = 1,
        Aux1 = 2,
        Aux2 = 4,
        Aux3 = 8,
        Aux4 = 16,
        ShutdownMaxV = 32,
        ShutdownMinV = 64,
        ShutdownMaxI = 128,
        ShutdownMinI = 256,
        HostComm = 512,
        unused1 = 1024,
        unused2 = 2048,
    }
}
