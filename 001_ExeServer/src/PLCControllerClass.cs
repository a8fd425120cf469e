/*
 * Holds configuration and live state for one external controller reached by address, and derives
 * set point, limit, hot and watchdog states from it. LoadComms reads Address, Model, SetMode,
 * SetPoint and Decimal to build controller commands, and Value holds the latest reading. Reading
 * IsWatchdogAlarm is not side-effect free, because each read can arm or reset the watchdog fields.
 */
using System;

namespace ExeServer
  {
  public class PLCControllerClass
    {

    public int Address;
    public E_PLCModel Model;
    public int FollowChannel = -1;
    public double FollowMultiplier = 1.0;
    public double FollowOffset;
    public double SetPointOnValue;
    public double SetPointOffValue;
    public bool SetPointIsOn;
    public double SetPointRamp;
    public double SetPoint
      {
      get
        {
        if( !SetPointIsOn )
          return SetPointOffValue;
        return SetPointOnValue;
        }
      }
    public static readonly char[] SetTChar = new char[] { '0', 'F', 'A', 'C', '1', '2', '3', '4', '5', '6' };

    public int Decimal;
    public double SetScale = 1.0;
    public E_PLCSetMode SetMode;
    public double SetOffset;

    public double ReadScale = 1.0;
    public E_PLCReadMode ReadMode;
    public double ReadOffset;

    public double Value;

    public bool AlarmsShutOffTemp = true;
    /// <summary>
    /// Raised only while the set point is on and the address is positive; each bound counts only
    /// when it is enabled.
    /// </summary>
    public bool IsLimitAlarm
      {
      get
        {
        bool lOut = false;
        if( SetPointIsOn && Address > 0 )
          lOut = ( AlarmMinEnable && Value < AlarmMinTMP ) || (AlarmMaxEnable && Value > AlarmMaxTMP );
        return lOut;
        }
      }
    /// <summary>
    /// Depends on the on set point being above 15, not on the measured Value.
    /// </summary>
    public bool IsHot
      {
      get
        {
        if( SetPointIsOn && Address > 0 )
          return SetPointOnValue > 15;
        return false;
        }
      }

    public bool AlarmMaxEnable = true;
    public double AlarmMinTMP;
    public bool AlarmMinEnable;
    public double AlarmMaxTMP = 50;

    public bool WatchdogEnable;
    public bool WatchdogActive;
    public double WatchdogLastTMP;
    public DateTime WatchdogNextTimeDT;
    public double WatchdogDeltaTMP = 2;
    public double WatchdogDeltaTimeSec = 60;
    public double WatchdogLimitTMP = 40;

    /// <summary>
    /// Arms while on, below WatchdogLimitTMP, and with the set point more than
    /// max(WatchdogDeltaTMP, 3) above Value. Once armed, each read after the interval checks the
    /// rise since the last sample. Example: armed at 20 with delta 2, a reading of 21 after 60 s
    /// rose only 1, so it alarms. Any read outside the condition disarms it.
    /// </summary>
    public bool IsWatchdogAlarm
      {
      get
        {
        bool lOut = false;
        if(WatchdogEnable && Address > 0)
          {


          if( SetPointIsOn && Value < WatchdogLimitTMP && SetPoint > Value + WatchdogDeltaTMP  && SetPoint > Value + 3)
            {
            if( WatchdogActive )
              {
              if( DateTime.UtcNow > WatchdogNextTimeDT )
                {
                lOut = ( Value - WatchdogLastTMP ) < WatchdogDeltaTMP;
                WatchdogLastTMP = Value;
                WatchdogNextTimeDT = DateTime.UtcNow.AddSeconds( WatchdogDeltaTimeSec );
                }
              }
            else
              {
              WatchdogLastTMP = Value;
              WatchdogNextTimeDT = DateTime.UtcNow.AddSeconds( WatchdogDeltaTimeSec );
              WatchdogActive = true;
              }
            }
          else
            WatchdogActive = false;
          }
        return lOut;
        }
      }
    }
  }
