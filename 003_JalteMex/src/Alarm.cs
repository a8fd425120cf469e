using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace JalteMex
{
    public partial class Alarm : ObservableObject
    {
        [ObservableProperty]
        private string? time;
        
        [ObservableProperty]
        private string? reason;
        
        [ObservableProperty]
        private string? action;

        /// <summary>
        /// Stores the three texts as given and also tries to write a Warning entry to the Windows event
        /// log, so building an Alarm has a side effect beyond the list shown.
        /// </summary>
        public Alarm(string t, string r, string a)
        {
            time = t;
            reason = r;
            action = a;

            try
            {
                System.Diagnostics.EventLog.WriteEntry(System.Diagnostics.Process.GetCurrentProcess().ProcessName ?? "",
                         "Alarm: " + r + " Action: " + a, System.Diagnostics.EventLogEntryType.Warning);
            }
            catch (Exception)
            {
                // The event log entry is optional; the alarm is still built without it.
            }

        }
    }
}
