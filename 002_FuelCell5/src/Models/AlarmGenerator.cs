using JalteMex;
using System.IO;
using System.Media;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Reflection;
using FuelCell5.Models;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using S = JalteMex.S890;

namespace FuelCell5.Models;

/// <summary>
/// Builds the alarm log entries from the flag words in a DataStatus. Entries are inserted at index
/// 0, so the collection always reads newest first.
/// </summary>
public class AlarmGenerator : ObservableObject
{
    private readonly SoundPlayer myPlayer;
    private readonly InstrInfoOptions infoStore = InstrInfo.GetOptions;
    /// <summary>
    /// Keys are boxed enum values from three different flag enums, so every single flag that
    /// CheckAlarms can visit must have an entry here or the lookup throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Enum, string> _alarmStrings = new()
    {
        { S.E_AlarmSources.CELL_POTENTIAL_UNDER_LIMIT, "Cell Potential Under Limits" },
        { S.E_AlarmSources.CELL_POTENTIAL_UNDER_SHUT_DOWN_LIMIT, "Cell Potential Under Shut Down Limits" },
        { S.E_AlarmSources.CELL_CURRENT_OVER_LIMIT, "Cell Current Over Limits" },
        { S.E_AlarmSources.CELL_CURRENT_OVER_SHUT_DOWN_LIMIT, "Cell Current Over Shut Down Limits" },
        { S.E_AlarmSources.CELL_POWER_OVER_LIMIT, "Cell Power Over Limits" },
        { S.E_AlarmSources.CELL_POWER_OVER_SHUT_DOWN_LIMIT, "Cell Power Over Shut Down Limits" },
        { S.E_AlarmSources.CELL_TEMP_EXCEED, "Cell Temperature Exceeded Limits" },
        { S.E_AlarmSources.COMM_ERROR, "USB/Gpib Communications Error" },
		{ S.E_AlarmSources.INVALID_FUEL_FLOW_A, "Invalid Anode Fuel Flow: Requested flow > flow controller size" },
        { S.E_AlarmSources.INVALID_FUEL_FLOW_C, "Invalid Cathode Fuel Flow: Requested flow > flow controller size" },
        { S.E_AlarmSources.FRA_OVERLOAD, "FRA input overload, Impedance value will not be accurate" },
		{ S.E_AlarmSources.CURRENT_RESTRAINED, "Desired current/voltage cannot be applied, the total current is being limited by the lead resistance or low cell voltage" },
		{ S.E_AlarmSources.PRESSURE_EXCEED, "Back Pressure or Differential Pressure Exceeded Limits" },
		{ S.E_AlarmSources.ANODE_OVER_TEMP, "Anode Temperature Exceeded Limits" },
		{ S.E_AlarmSources.CATHODE_OVER_TEMP, "Cathode Temperature Exceeded Limits" },
		{ S.E_AlarmSources.AUX_OVER_TEMP, "Aux Temperature Exceeded Limits" },
		{ S.E_AlarmSources.STACK_MONITOR_ALARM, "Stack Monitor Alarm" },
		{ S.E_AlarmSources.OVERLOAD_U, "PSTAT Overload, Step Terminated" },
		{ S.E_AlarmSources.MIN_I, "Cell Current < PSTAT/PS Min I" },
		{ S.E_AlarmSources.MAX_I, "Cell Current > PSTAT/PS Max I" },
		{ S.E_AlarmSources.MIN_E, "Cell Potential < PSTAT/PS Min E" },
		{ S.E_AlarmSources.MAX_E, "Cell Potential > PSTAT/PS Max E" },
		{ S.E_AlarmSources.TEMP_WATCHDOG, "Temperature Rise Slower Than Watchdog Limit" },
		{ S.E_AlarmSources.UNUSED1, "Unused1" },
		{ S.E_AlarmSources.UNUSED2, "Unused2" },
		{ S.E_AlarmSources.UNUSED3, "Unused3" },
		{ S.E_AlarmSources.UNUSED4, "Unused4" },
		{ S.E_AlarmSources.UNUSED5, "Unused5" },
		{ S.E_AlarmSources.FILE_NOT_SAVED, "Data Not Saved. Data File Locked or Missing"},	//#10000000
		{ S.E_AlarmSources.FRA_COMM_ERROR, "FRA communications failure, Impedance measurements will be skipped" },	//#20000000
		{ S.E_AlarmSources.AUX_OVER_LIMIT, "Aux Alarm Limit" },	//#40000000
		{ S.E_AlarmSources.HUMIDIFIER_OVER, "Dewpoint Maximum Exceeded. Set Background to dry gas" },	//#80000000
		{ S.E_AlarmDigitals.EMERGENCY_STOP_SWITCH_ALARM, "Emergency stop switch is pressed"},
		{ S.E_AlarmDigitals.INERT_PRESSURE_LOST, "Inert Gas Pressure Lost"},
		{ S.E_AlarmDigitals.CATHODE_PRESSURE_LOST, "Cathode Gas Pressure Lost, Cell Gases Purged"},
		{ S.E_AlarmDigitals.ANODE_PRESSURE_LOST, "Anode Gas Pressure Lost, Cell Gases Purged"},
		{ S.E_AlarmDigitals.LOAD_TEMP_EXCEED, "Load Temperature Exceeded Limits, Load Removed"},
		{ S.E_AlarmDigitals.UNUSED, "unused bit5"},	//#20
		{ S.E_AlarmDigitals.UNUSED2, "unused bit6"},	//#40
		{ S.E_AlarmDigitals.UNUSED3, "unused bit7"},	//#80
        { S.E_AlarmActions.LOAD, "Load Removed" },
        { S.E_AlarmActions.GAS, "Fuel Removed" },
        { S.E_AlarmActions.I_LIMIT, "Load Reduced" },
        { S.E_AlarmActions.ZERO_I, "Temperature Removed" },
        { S.E_AlarmActions.BEEP, "Alarm Notification" },	//#16
        { S.E_AlarmActions.PRESSURE, "Pressure Removed" },	//#32
		{ S.E_AlarmActions.STANDBY, "Standby Mode Activated" }, //#64
		{ S.E_AlarmActions.TEMP_CELL, "Cell Temperature Removed" },	//#128
		{ S.E_AlarmActions.TEMP_ANODE, "Anode Temperature Removed" }, //#256
		{ S.E_AlarmActions.TEMP_CATHODE, "Cathode Temperature Removed" }, //#512
		{ S.E_AlarmActions.TEMP_AUX, "Aux Temperature Removed" },	//#1024
		{ S.E_AlarmActions.TEMP_DRYER, "Temperature Removed" },	//#2048
        { S.E_AlarmActions.CONFIG, "Apply Background Settings" }	//#4096
    };

    /// <summary>
    /// Loads the bell sound from the embedded resource named after the assembly, so renaming the
    /// assembly or the sounds folder changes the resource name it looks for.
    /// </summary>
    public AlarmGenerator()
    {
        Assembly myAssy = Assembly.GetExecutingAssembly();
        Stream resourceStream = myAssy.GetManifestResourceStream(myAssy.GetName().Name + ".sounds.Bell_mono.wav");
        myPlayer = new SoundPlayer(resourceStream);
    }

    /// <summary>
    /// Replaces the texts of the three spare digital inputs with the configured AlarmText entries 5
    /// to 7, so AlarmText needs at least eight items.
    /// </summary>
    public void UpdateDictionary()
    {
        _alarmStrings[S.E_AlarmDigitals.UNUSED] = infoStore.AlarmText[5];
        _alarmStrings[S.E_AlarmDigitals.UNUSED2] = infoStore.AlarmText[6];
        _alarmStrings[S.E_AlarmDigitals.UNUSED3] = infoStore.AlarmText[7];
    }

    /// <summary>
    /// Adds one entry, then plays the bell and may start the external program. Because each later
    /// insert also goes to index 0, the process id line ends up above the program line, which sits
    /// above the alarm itself.
    /// </summary>
    private void AddAlarm(string str, string action, ObservableCollection<Alarm> alarms)
    {
        alarms.Insert(0, new Alarm(DateTime.Now.ToString(), str, action));
        if (infoStore.AlarmSounds != 0)
        {
            myPlayer.Play();
        }
        // Actions that include the beep text only notify, so the external program is started just
        // for alarms whose actions go beyond notification. An empty AlarmExternalExe turns this
        // off.
        if (infoStore.AlarmExternalExe != "" && !action.Contains("Alarm Notification"))
        {
            // Starts a new process for every alarm that gets here, so one status with three source
            // bits set starts the program three times.
            Process proc = Process.Start(infoStore.AlarmExternalExe, "");
            alarms.Insert(0, new Alarm(DateTime.Now.ToString(), "External Alarm Program called: " + infoStore.AlarmExternalExe, ""));
            alarms.Insert(0, new Alarm(DateTime.Now.ToString(), $"External Alarm ID: {proc.Id}", ""));
        }
    }

    /// <summary>
    /// Turns one status reading into log entries: one per set source bit, plus one per set digital
    /// bit, each carrying the same combined action text.
    /// </summary>
    public void CheckAlarms(DataStatus ds, ObservableCollection<Alarm> alarms)
    {
        // All action texts are joined with a comma before any entry is added. For example, LOAD
        // plus BEEP gives "Load Removed, Alarm Notification".
        string action = "";
        if (ds.AlarmActions != S.E_AlarmActions.NONE)
        {
            // Enum.GetValues also yields NONE. If NONE is zero, HasFlag(NONE) is always true, so
            // NONE would also need a dictionary entry.
            foreach (S.E_AlarmActions action1 in Enum.GetValues(typeof(S.E_AlarmActions)))
                if (ds.AlarmActions.HasFlag(action1))
                    action = action + (action != "" ? ", " : "") + _alarmStrings[action1];
        }
        if (ds.AlarmSources != S.E_AlarmSources.NONE)
        {
            foreach (S.E_AlarmSources source in Enum.GetValues(typeof(S.E_AlarmSources)))
                if (ds.AlarmSources.HasFlag(source))
                    AddAlarm(_alarmStrings[source], action, alarms);
            // The aux channel entry is added after the generic "Aux Alarm Limit" entry and has an
            // empty action, so it never starts the external program.
            if (ds.AlarmSources.HasFlag(S.E_AlarmSources.AUX_OVER_LIMIT))
                AddAlarm($"Aux Alarm On Channel: {ds.AlarmAux892Channel}: {ds.AlarmAux892Name}", "", alarms);
        }
        if (ds.AlarmDigitals != S.E_AlarmDigitals.NONE)
            foreach (S.E_AlarmDigitals digital in Enum.GetValues(typeof(S.E_AlarmDigitals)))
                if (ds.AlarmDigitals.HasFlag(digital))
                    AddAlarm(_alarmStrings[digital], action, alarms);
    }

    /// <summary>
    /// Throws KeyNotFoundException when the value passed in has no entry, for example a combination
    /// of several flags.
    /// </summary>
    public void GenerateSingleAlarm(Enum en, string action, ObservableCollection<Alarm> alarms) => AddAlarm(_alarmStrings[en], action, alarms);

    /// <summary>
    /// Only builds the entry. Unlike AddAlarm, it does not insert it, play the bell or start the
    /// external program.
    /// </summary>
    public Alarm GenerateTextAlarm(TextAlarmInfo si) => new (DateTime.Now.ToString(), si.AlarmText, si.ActionText);
}

/// <summary>
/// Holds the alarm and action texts for GenerateTextAlarm.
/// </summary>
public struct TextAlarmInfo
{
    public string AlarmText;
    public string ActionText;

    public TextAlarmInfo(string at, string act)
    {
        AlarmText = at;
        ActionText = act;
    }
}
