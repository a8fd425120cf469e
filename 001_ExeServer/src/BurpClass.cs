using System.Diagnostics;
using static JalteMex.S890.IMessages;
using static System.Math;

namespace ExeServer
{

    /// <summary>
    /// Toggles digital outputs 0 (anode) and 1 (cathode) on a repeating schedule. Each output stays
    /// on for its duration once every interval, while gas is on.
    /// </summary>
    public class BurpClass
    {
        readonly LoadShared suldsh;

        Stopwatch sw = new Stopwatch();
        long burptonA = 0;
        long burptonC = 0;
        long burpAtime = 0;
        long burpCtime = 0;
        long burptonA_set = 0;
        long burptonC_set = 0;
        int tonA = 0;
        int tonC = 0;
        bool burpAfinish = false, burpCfinish = false;
        bool burpAfirst = true;

        public BurpClass(LoadShared ldsh)
        {
            suldsh = ldsh;
            sw.Start();
        }

        public void SetGasBurp(MsgSetGasBurp msg)
        {
            // A negative interval means burp once more, then stop. The magnitude is still used as
            // the period.
            burpAtime = (long)Abs(msg.AnodeBurpInterval * 1000);
            burpCtime = (long)Abs(msg.CathodeBurpInterval * 1000);
            burptonA = (long)(msg.AnodeBurpDuration * 1000);
            burptonC = (long)(msg.CathodeBurpDuration * 1000);
            burpAfinish = (msg.AnodeBurpInterval < 0);
            burpCfinish = (msg.CathodeBurpInterval < 0);
            //  assume setting change is immediate.

            if (burpAtime != 0 && tonA == 0)            // was continuous, now becomes burping.
                burptonA_set = sw.ElapsedMilliseconds + burpAtime;
            if (burpCtime != 0 && tonC == 0)            // was continuous, now becomes burping.
                burptonC_set = sw.ElapsedMilliseconds + burpCtime;
            if (msg.AnodeBurpDuration > burptonA && tonA == 0)
                burptonA_set = sw.ElapsedMilliseconds + burpAtime;
            if (msg.CathodeBurpDuration > burptonC && tonC == 0)
                burptonC_set = sw.ElapsedMilliseconds + burpCtime;
            // A zero interval or zero duration disables scheduling, so the line stays in its
            // current state without pulsing.
            if (burpAtime == 0 || burptonA == 0) burptonA_set = 0;
            if (burpCtime == 0 || burptonC == 0) burptonC_set = 0;
        }

        public void DoGasBurp()
        {
            //  Abs interval = interval between burps
            //  Abs duration = time burp is on

            if (burpAfirst)
            {
                if (suldsh.lc.EnableBurpA)
                    suldsh.lcomms.OutOk($"EXTDO 0 {tonA}");
                if (suldsh.lc.EnableBurpC)
                    suldsh.lcomms.OutOk($"EXTDO 1 {tonC}");
                burpAfirst = false;
                return;                // This causes the very first 'OK'
            }

            bool sfo = false;

            if (suldsh.ls.IsGasOn && suldsh.lc.EnableBurpA && tonA == 0 && burpAtime > 0 && burptonA > 0)
            {
                if (burptonA_set == 0) burptonA_set = sw.ElapsedMilliseconds + burpAtime;
                    //  Only on the first time through the loop after it turns on
                    //  If the gas is turned off and the very same knobs in the same configuration
                    //  are turned back on, then this time shifts as if it were immediate

                if (sw.ElapsedMilliseconds >= burptonA_set) { tonA = 1; sfo = true; }
                    //  time to turn on (may have to wait until turning off)
            }
            else if (tonA == 1)         //  was on and needs to be turned off
            {
                if (!suldsh.ls.IsGasOn || sw.ElapsedMilliseconds >= burptonA_set + burptonA)
                {
                    tonA = 0;  sfo = true;
                    // The next on time counts from the previous on time, not from now. This keeps
                    // the period fixed no matter how late the turn-off was seen.
                    burptonA_set += burpAtime;

                    if (burpAfinish)
                    {
                        burpAfinish = false;
                        burpAtime = 0;
                    }
                }
                    //  Either the gas has turned off or its time to turn off.
            }

            // When gas is off the schedule is reset, so the next gas run waits a full interval
            // before its first burp.
            if (!suldsh.ls.IsGasOn)    // There's no reason to think the same flow setpoint will be used in the next
                //  gas run. Also, our test code is set up that way as well.
                burptonA_set = 0;

            if (sfo) suldsh.lcomms.OutOk($"EXTDO 0 {tonA}");

            sfo = false;

            if (suldsh.ls.IsGasOn && suldsh.lc.EnableBurpC && tonC == 0 && burpCtime > 0 && burptonC > 0)
            {
                if (burptonC_set == 0) burptonC_set = sw.ElapsedMilliseconds + burpCtime;
                if (sw.ElapsedMilliseconds >= burptonC_set) { tonC = 1; sfo = true;
                    // If the due time has passed by more than a second, the cycle restarts from
                    // now instead of firing catch-up burps.
                    if (sw.ElapsedMilliseconds > burptonC_set + 1000)
                        //  this happens if the cathode gas is turned on for the very first time, so we 
                        //       set some state as if it was turned on right at the very beginning.
                        burptonC_set = sw.ElapsedMilliseconds;
                }
            }
            else if (tonC == 1)
            {
                if (!suldsh.ls.IsGasOn || sw.ElapsedMilliseconds >= burptonC_set + burptonC)
                {
                    tonC = 0; sfo = true;
                    burptonC_set += burpCtime;

                    // As with the anode, the cathode's interval is zeroed after the final burp.
                    // Cathode burping then stays stopped until SetGasBurp is called again.
                    if (burpCfinish)
                    {
                        burpCfinish = false;
                        burpCtime = 0;
                    }
                }
            }

            if (!suldsh.ls.IsGasOn)
                burptonC_set = 0;

            if (sfo) suldsh.lcomms.OutOk($"EXTDO 1 {tonC}");

        }
    }
}
