using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace JalteMex.Utils
{
    /// <summary>
    /// Live link to the external impedance viewer: one named shared memory block (TZData) per
    /// impedance channel. The viewer enters itself as a client of a block; each new point is
    /// written to every client's slot and announced to its window with WM_SHAREDDATAPOINT.
    /// </summary>
    public class ZViewIPC
    {
        /// <summary>
        /// The channel numbers the viewer sends in wParam; each channel has two names.
        /// </summary>
        public enum eZShares
        {
            HighImpedance = 0, ZFile = 0,
            Ref1Impedance = 1, ZFileRef1 = 1,
            Ref2Impedance = 2, ZFileRef2 = 2,
            LowImpedance = 3, ePlot = 3,
        }

        static readonly string[] ShareNames = ["ZViewShareHigh", "ZViewShareRef1", "ZViewShareRef2", "ZViewShareLow"];
        static readonly int DataSize = Marshal.SizeOf<TZData>();
        readonly MemoryMappedFile?[] shares = new MemoryMappedFile?[ShareNames.Length];

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Opens the blocks of the channels that are measured and closes the others.
        /// </summary>
        public void UpdateShares(bool high, bool ref1, bool ref2, bool low)
        {
            bool[] wanted = [high, ref1, ref2, low];
            for (int i = 0; i < shares.Length; i++)
            {
                if (wanted[i] && shares[i] == null)
                    shares[i] = MemoryMappedFile.CreateOrOpen(ShareNames[i], DataSize);
                else if (!wanted[i] && shares[i] != null)
                {
                    shares[i]!.Dispose();
                    shares[i] = null;
                }
            }
        }

        /// <summary>
        /// Writes one point to every client of the channel's block and tells each client's window.
        /// A channel whose block is closed is skipped.
        /// </summary>
        public void SetPoint(eZShares share, int pointNo, int count, int range, int error, double freq, double ampl,
            double bias, double time, double za, double zb, double gd = 0)
        {
            MemoryMappedFile? mmf = shares[(int)share];
            if (mmf == null) return;

            using var view = mmf.CreateViewAccessor(0, DataSize);
            byte[] buf = new byte[DataSize];
            view.ReadArray(0, buf, 0, DataSize);
            GCHandle h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                TZData data = Marshal.PtrToStructure<TZData>(h.AddrOfPinnedObject());
                int clients = Math.Min(data.ClientCount, data.ClientArray.Length);
                for (int c = 0; c < clients; c++)
                {
                    ref TZClient cl = ref data.ClientArray[c];
                    cl.PointNo = pointNo; cl.PointCount = count; cl.Range = range; cl.Error = error;
                    cl.Freq = freq; cl.Ampl = ampl; cl.Bias = bias; cl.Time = time;
                    cl.Za = za; cl.Zb = zb; cl.GD = gd;
                }
                Marshal.StructureToPtr(data, h.AddrOfPinnedObject(), false);
                view.WriteArray(0, buf, 0, DataSize);
                for (int c = 0; c < clients; c++)
                    PostMessage(data.ClientArray[c].ClientHandle, smConstants.WM_SHAREDDATAPOINT, (int)share, pointNo);
            }
            finally
            {
                h.Free();
            }
        }

        public static void CloseShares(ZViewIPC? z)
        {
            z?.UpdateShares(false, false, false, false);
        }
    }
}
