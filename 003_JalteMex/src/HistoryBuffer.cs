/*
 * Keeps a rolling history of sample values for four separate streams, a background and an
 * experiment stream plus a Dot variant of each, with one list per data channel. AddDataPoint
 * routes a DataPoint to one stream and appends element i of its DataArray to that stream's list i.
 * GetHistoricData copies out one channel of one stream, and Clear empties one stream. A stream is
 * emptied on its own when an incoming point's value at index 198 is lower than the previous one
 * for that stream. Each list is trimmed from the front when it reaches capacity.
 */
namespace JalteMex
{

    public class HistoryBuffer
    {
        /// <summary>
        /// Each array holds dtCount lists, one per channel index; every list starts empty in the
        /// constructor.
        /// </summary>
        List<double>[] histBkBuffer;
        List<double>[] histBkBufferDot;

        List<double>[] histExpBuffer;
        List<double>[] histExpBufferDot;

        /// <summary>
        /// Last value at index 198 seen for each stream; AddDataPoint uses it to detect a step
        /// backwards.
        /// </summary>
        double LastTimeBk = 0;
        double LastTimeBkDot = 0;
        double LastTimeExp = 0;
        double LastTimeExpDot = 0;

        readonly int HistoryBufferCapacity;

        /// <summary>
        /// cap is the capacity of each list; dtCount sets how many channel lists each stream has,
        /// and AddDataPoint indexes those lists by DataArray position, so DataArray must have no
        /// more than dtCount elements.
        /// </summary>
        public HistoryBuffer(int cap, int dtCount)
        {
            histBkBuffer = new List<double>[dtCount];
            histBkBufferDot = new List<double>[dtCount];
            histExpBuffer = new List<double>[dtCount];
            histExpBufferDot = new List<double>[dtCount];

            for (int i = 0; i < histBkBuffer.Length; i++)
            {
                histBkBuffer[i] = [];
                histBkBufferDot[i] = [];
                histExpBuffer[i] = [];
                histExpBufferDot[i] = [];
            }

            HistoryBufferCapacity = cap;
        }


        public void AddDataPoint(DataPoint dp, eHistoryBufferType hbt)
        {
            List<double>[]? buffers;
            bool needsClear = false;

            switch (hbt)
            {
                case eHistoryBufferType.Back:
                    buffers = histBkBuffer;
                    // A value below the last one clears this stream before the new point is added;
                    // for example, last value 50 and incoming 3 empties the lists, so the point
                    // with 3 starts a fresh history.
                    if (dp.DataArray[198] < LastTimeBk)
                        needsClear = true;
                    LastTimeBk = dp.DataArray[198];
                    break;
                case eHistoryBufferType.BackDot:
                    buffers = histBkBufferDot;
                    if (dp.DataArray[198] < LastTimeBkDot)
                        needsClear = true;
                    LastTimeBkDot = dp.DataArray[198];
                    break;
                case eHistoryBufferType.Exp:
                    buffers = histExpBuffer;
                    if (dp.DataArray[198] < LastTimeExp)
                        needsClear = true;
                    LastTimeExp = dp.DataArray[198];
                    break;
                case eHistoryBufferType.ExpDot:
                    buffers = histExpBufferDot;
                    if (dp.DataArray[198] < LastTimeExpDot)
                        needsClear = true;
                    LastTimeExpDot = dp.DataArray[198];
                    break;
                default:
                    // Any value outside the four stream types throws before any list is touched.
                    throw new NotImplementedException($"HistoryBuffer type: {hbt}");
            }

            if (needsClear)
            {
                for (int i = 0; i < buffers.Length; i++)
                    buffers[i].Clear();
            }

            // Add new datapoint to History Buffers
            for (int i = 0; i < dp.DataArray.Length; i++)
            {
                // When a list is full, its oldest tenth is dropped at once instead of one entry
                // per add; with cap 1000, a list at 1000 entries loses 100 and holds 901 after the
                // add.
                if (buffers[i].Count >= HistoryBufferCapacity)
                {
                    int ct = HistoryBufferCapacity / 10;
                    buffers[i].RemoveRange(0, ct);
                }

                buffers[i].Add(dp.DataArray[i]);
            }
        }

        public double[] GetHistoricData(int dti, eHistoryBufferType hbt)
        {
            switch (hbt)
            {
                case eHistoryBufferType.Back:
                    // ToArray returns a copy, so the caller keeps a fixed snapshot while new
                    // points arrive.
                    return histBkBuffer[dti].ToArray();
                case eHistoryBufferType.BackDot:
                    return histBkBufferDot[dti].ToArray();
                case eHistoryBufferType.Exp:
                    return histExpBuffer[dti].ToArray();
                case eHistoryBufferType.ExpDot:
                    return histExpBufferDot[dti].ToArray();
                default:
                    throw new NotImplementedException($"HistoryBuffer type: {hbt}");
            }
        }

        /// <summary>
        /// Unlike the automatic clear in AddDataPoint, this leaves the stream's last index-198
        /// value unchanged, so the next point is still compared with it.
        /// </summary>
        public void Clear(eHistoryBufferType hbt)
        {
            switch (hbt)
            {
                case eHistoryBufferType.Back:
                    for (int i = 0; i < histBkBuffer.Length; i++)
                        histBkBuffer[i].Clear();
                    break;
                case eHistoryBufferType.BackDot:
                    for (int i = 0; i < histBkBufferDot.Length; i++)
                        histBkBufferDot[i].Clear();
                    break;
                case eHistoryBufferType.Exp:
                    for (int i = 0; i < histExpBuffer.Length; i++)
                        histExpBuffer[i].Clear();
                    break;
                case eHistoryBufferType.ExpDot:
                    for (int i = 0; i < histExpBufferDot.Length; i++)
                        histExpBufferDot[i].Clear();
                    break;
                default:
                    throw new NotImplementedException($"HistoryBuffer type: {hbt}");
            }
        }
    }
}
