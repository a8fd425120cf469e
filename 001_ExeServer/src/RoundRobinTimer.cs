/*
 * Hands out channel numbers one at a time, at least ChannelIntervalMS apart. A new pass over the
 * list starts at most once per RecycleIntervalMS, timed by a stopwatch started in the constructor.
 * Callers poll GetChannel and get -1 whenever nothing is due.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace ExeServer
  {
  public class RoundRobinTimer
    {
    public RoundRobinTimer( long aRecycleIntervalMS, long aChannelIntervalMS, List<int> aChannels )
      {
      RecycleIntervalMS = aRecycleIntervalMS;
      ChannelIntervalMS = aChannelIntervalMS;
      Channels = aChannels;
      MillisecondsRecycleReady = RecycleIntervalMS;
      PerformTimer.Start();
      }

    /// <summary>
    /// Example with channels [1,2], recycle 1000 and channel 100: t=0 gives 1, t=100 gives 2, and
    /// calls from then until t=1000 give -1. At t=1000 the pass restarts and the next recycle time
    /// becomes 2000.
    /// </summary>
    public int GetChannel()
      {
      if( Channels.Count == 0 )
        return -1;

      long l_milliseconds = PerformTimer.ElapsedMilliseconds;
      if( ChannelIndex >= Channels.Count && l_milliseconds >= MillisecondsRecycleReady )
        {
        ChannelIndex = 0;
        MillisecondsChannelReady = System.Math.Max( MillisecondsChannelReady, l_milliseconds );
        MillisecondsRecycleReady += RecycleIntervalMS;
        if( MillisecondsRecycleReady < l_milliseconds )
          MillisecondsRecycleReady = l_milliseconds + RecycleIntervalMS;
        }

      if( l_milliseconds < MillisecondsChannelReady )
        return -1;

      if( ChannelIndex >= Channels.Count)
        return -1;

      int lDevice = Channels[ChannelIndex];
      ChannelIndex++;
      MillisecondsChannelReady += ChannelIntervalMS;

      return lDevice;
      }
    readonly Stopwatch PerformTimer = new Stopwatch();

    long MillisecondsRecycleReady = 0;
    long MillisecondsChannelReady = 0;
    readonly long RecycleIntervalMS = 1000;
    readonly long ChannelIntervalMS = 100;
    int ChannelIndex = 0;
    readonly List<int> Channels;
    }
  }
