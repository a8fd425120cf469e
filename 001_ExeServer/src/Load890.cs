using System.Text.Json;
using System.Threading;
using static JalteMex.S890.IMessages;

namespace ExeServer
{
    /// <summary>
    /// One connected 890 load. It reads its configuration from the client's ini file, and its
    /// thread takes the messages LoadBase.UniMsgAsync queues until MsgTerminate ends it. The
    /// handling of each message and the polling of the devices are in Load890.Messages.cs.
    /// </summary>
    public partial class Load890 : LoadBase
    {
        public Load890(string aFcIni, LoadComms aLoadComms) : base(aLoadComms)
        {
            lh = new LoadShared { lcomms = aLoadComms };
            lh.ls = new LoadState(lh);
            lh.lc = new LoadConfig(aFcIni, lh);
            lcomms.LogName = lh.lc.LogName;
            InitDevices();
        }

        /// <summary>
        /// Entries 1 to 3 are the major, minor and build numbers the client reads.
        /// </summary>
        public static double[] GetVersion()
        {
            return [0, double.Parse(Properties.ThisAssembly.Git.SemVer.Major), double.Parse(Properties.ThisAssembly.Git.SemVer.Minor), double.Parse(Properties.ThisAssembly.Git.SemVer.Patch)];
        }

        /// <summary>
        /// Sends the text to the RS-485 bus behind the 890 and logs the reply. The lock keeps the
        /// exchange apart from the load thread's.
        /// </summary>
        public void SendRS485Direct(string aText)
        {
            lock (lcomms)
                MainWindowViewModel.LogStatusMessage($"{aText.TrimEnd('\r')} -> {lcomms.OutIn485(aText)}");
        }

        /// <summary>
        /// Sends each non-empty line of the text to the 890 and logs its reply.
        /// </summary>
        public void SendLinesDirect(string aText)
        {
            foreach (string line in aText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                lock (lcomms)
                    MainWindowViewModel.LogStatusMessage($"{line} -> {lcomms.OutIn(line)}");
        }

        protected override void Thread_DoWork(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                while (MsgAsyncQueue.TryDequeue(out string json))
                {
                    MsgAsyncBase msg;
                    try
                    {
                        msg = JsonSerializer.Deserialize<MsgAsyncBase>(json);
                    }
                    catch (Exception ex) when (ex is JsonException or NotSupportedException)
                    {
                        MainWindowViewModel.LogErrorMessage($"{lh.lc.LogName}Bad message {json} {ex.Message}");
                        continue;
                    }
                    if (msg is MsgTerminate)
                    {
                        DoDisconnect();
                        return;
                    }
                    lock (lcomms)
                        HandleAsyncMsg(msg);
                }
                lock (lcomms)
                    DoPollCycle();
                Thread.Sleep(1);
            }
            DoDisconnect();
        }

        /// <summary>
        /// Zeroes the gas flows, stops the power supply's and the potentiostat's threads (foreground
        /// threads that would keep the server running) and frees the chiller's port for the next
        /// Connect, then lets LoadBase.Disconnect return.
        /// </summary>
        protected override void DoDisconnect()
        {
            lock (lcomms)
                lh.lg.DoDisconnect();
            ps?.Disconnect();
            pstat?.MsgAsyncQueue.Enqueue(new MsgTerminate());
            ChillerComPort?.Close();
            lock (DisconnectLock)
                IsDisconnected = true;
        }

        // Implemented in Load890.Messages.cs: the devices the load starts, each queued setting, and one
        // round of the load's polling.
        partial void InitDevices();
        partial void HandleAsyncMsg(MsgAsyncBase msg);
        partial void DoPollCycle();
    }
}
