/*
 * Turns instrument alarm bit masks into timestamped entries in an observable list of alarms,
 * newest first, with an optional bell and an optional external program. One dictionary maps
 * members of three flag enums (sources, digital inputs and actions) to display text. CheckAlarms
 * builds one action text from the action bits, then calls AddAlarm once for each set source or
 * digital bit. UpdateDictionary refreshes three digital texts from the options, and the text-alarm
 * helper only builds an entry.
 */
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

public class AlarmGenerator : ObservableObject
{
    /// <summary>
    /// Built once in the constructor and reused for every alarm.
    /// </summary>
    private readonly SoundPlayer myPlayer;
    /// <summary>
    /// Read once when the generator is created; the sound switch, the external program and the
    /// custom bit texts all come from this object.
    /// </summary>
    private readonly InstrInfoOptions infoStore = InstrInfo.GetOptions;
    /// <summary>
    /// Keys are typed as Enum so that three enums share one table; a boxed enum equals only a value
    /// of the same enum type, so equal numbers from different enums never collide. Looking up a
    /// member with no entry throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Enum, string> _alarmStrings = new()
    {
        { S.E_AlarmSources.MinE, "Cell Potential Under Limits" },
        { S.E_AlarmSources.ShutDownE, "Cell Potential Under Shut Down Limits" },
        { S.E_AlarmSources.MaxI, "Cell Current Over Limits" },
        { S.E_AlarmSources.ShutDownI, "Cell Current Over Shut Down Limits" },
        { S.E_AlarmSources.MaxP, "Cell Power Over Limits" },
        { S.E_AlarmSources.ShutDownP, "Cell Power Over Shut Down Limits" },
        { S.E_AlarmSources.ShutDownCellTMP, "Cell Temperature Exceeded Limits" },
        { S.E_AlarmSources.Gpib, "USB/Gpib Communications Error" },
		{ S.E_AlarmSources.ReformateA, "Invalid Anode Fuel Flow: Requested flow > flow controller size" },
        { S.E_AlarmSources.ReformateC, "Invalid Cathode Fuel Flow: Requested flow > flow controller size" },
        { S.E_AlarmSources.FRAOverload, "FRA input overload, Impedance value will not be accurate" },
		{ S.E_AlarmSources.LoadLimit, "Desired current/voltage cannot be applied, the total current is being limited by the lead resistance or low cell voltage" },
		{ S.E_AlarmSources.BackPressure, "Back Pressure or Differential Pressure Exceeded Limits" },
		{ S.E_AlarmSources.ShutdownAnodeTMP, "Anode Temperature Exceeded Limits" },
		{ S.E_AlarmSources.ShutdownCathodeTMP, "Cathode Temperature Exceeded Limits" },
		{ S.E_AlarmSources.ShutdownAuxTMP, "Aux Temperature Exceeded Limits" },
		{ S.E_AlarmSources.StackMonitor, "Stack Monitor Alarm" },
		{ S.E_AlarmSources.PSTATOverload, "PSTAT Overload, Step Terminated" },
		{ S.E_AlarmSources.PSTATMinI, "Cell Current < PSTAT/PS Min I" },
		{ S.E_AlarmSources.PSTATMaxI, "Cell Current > PSTAT/PS Max I" },
		{ S.E_AlarmSources.PSTATMinE, "Cell Potential < PSTAT/PS Min E" },
		{ S.E_AlarmSources.PSTATMaxE, "Cell Potential > PSTAT/PS Max E" },
		{ S.E_AlarmSources.WatchdogTMP, "Temperature Rise Slower Than Watchdog Limit" },
		{ S.E_AlarmSources.Unused1, "Unused1" },
		{ S.E_AlarmSources.Unused2, "Unused2" },
		{ S.E_AlarmSources.Unused3, "Unused3" },
		{ S.E_AlarmSources.Unused4, "Unused4" },
		{ S.E_AlarmSources.Unused5, "Unused5" },
		{ S.E_AlarmSources.DataNotSaved, "Data Not Saved. Data File Locked or Missing"},	//#10000000
		{ S.E_AlarmSources.FRAMissing, "FRA communications failure, Impedance measurements will be skipped" },	//#20000000
		{ S.E_AlarmSources.AuxLimits, "Aux Alarm Limit" },	//#40000000
		{ S.E_AlarmSources.ShutdownDP, "Dewpoint Maximum Exceeded. Set Background to dry gas" },	//#80000000
		{ S.E_AlarmDigitals.EStop, "Emergency stop switch is pressed"},
		{ S.E_AlarmDigitals.InertGas, "Inert Gas Pressure Lost"},
		{ S.E_AlarmDigitals.CathodeGas, "Cathode Gas Pressure Lost, Cell Gases Purged"},
		{ S.E_AlarmDigitals.AnodeGas, "Anode Gas Pressure Lost, Cell Gases Purged"},
		{ S.E_AlarmDigitals.LoadTemp, "Load Temperature Exceeded Limits, Load Removed"},
		{ S.E_AlarmDigitals.Bit5, "unused bit5"},	//#20
		{ S.E_AlarmDigitals.Bit6, "unused bit6"},	//#40
		{ S.E_AlarmDigitals.Bit7, "unused bit7"},	//#80
        { S.E_AlarmActions.LoadRemoved, "Load Removed" },
        { S.E_AlarmActions.GasRemoved, "Fuel Removed" },
        { S.E_AlarmActions.LoadReduced, "Load Reduced" },
        { S.E_AlarmActions.TempRemoved, "Temperature Removed" },
        { S.E_AlarmActions.Notify, "Alarm Notification" },	//#16
        { S.E_AlarmActions.PressureRemoved, "Pressure Removed" },	//#32
		{ S.E_AlarmActions.Standby, "Standby Mode Activated" }, //#64
		{ S.E_AlarmActions.TempRemovedCell, "Cell Temperature Removed" },	//#128
		{ S.E_AlarmActions.TempRemovedAnode, "Anode Temperature Removed" }, //#256
		{ S.E_AlarmActions.TempRemovedCathode, "Cathode Temperature Removed" }, //#512
		{ S.E_AlarmActions.TempRemovedAux, "Aux Temperature Removed" },	//#1024
		{ S.E_AlarmActions.TempRemovedOther, "Temperature Removed" },	//#2048
        { S.E_AlarmActions.Background, "Apply Background Settings" }	//#4096
    };

    /// <summary>
    /// The resource name is the executing assembly's name plus ".sounds.Bell_mono.wav", so the wave
    /// file must be embedded in this assembly under that name.
    /// </summary>
    public AlarmGenerator()
    {
        Assembly myAssy = Assembly.GetExecutingAssembly();
        Stream resourceStream = myAssy.GetManifestResourceStream(myAssy.GetName().Name + ".sounds.Bell_mono.wav");
        myPlayer = new SoundPlayer(resourceStream);
    }

    public void UpdateDictionary()
    {
        // AlarmText must have at least eight entries, since index 7 is read. Later checks use the
        // new texts; entries already in the list keep their old text.
        _alarmStrings[S.E_AlarmDigitals.Bit5] = infoStore.AlarmText[5];
        _alarmStrings[S.E_AlarmDigitals.Bit6] = infoStore.AlarmText[6];
        _alarmStrings[S.E_AlarmDigitals.Bit7] = infoStore.AlarmText[7];
    }

    private void AddAlarm(string str, string action, ObservableCollection<Alarm> alarms)
    {
        // Inserting at index 0 keeps the newest entry at the top; the timestamp is DateTime.Now in
        // the current culture's default format.
        alarms.Insert(0, new Alarm(DateTime.Now.ToString(), str, action));
        // Any nonzero AlarmSounds value turns the bell on.
        if (infoStore.AlarmSounds != 0)
        {
            myPlayer.Play();
        }
        // This is a substring test, so "Load Removed, Alarm Notification" starts no program, while
        // an empty action can start one. A process starts for each entry added, so three set
        // source bits start it three times.
        if (infoStore.AlarmExternalExe != "" && !action.Contains("Alarm Notification"))
        {
            Process proc = Process.Start(infoStore.AlarmExternalExe, "");
            // Both inserts go to index 0, so from the top the list reads: process ID, program
            // name, then the alarm itself.
            alarms.Insert(0, new Alarm(DateTime.Now.ToString(), "External Alarm Program called: " + infoStore.AlarmExternalExe, ""));
            alarms.Insert(0, new Alarm(DateTime.Now.ToString(), $"External Alarm ID: {proc.Id}", ""));
        }
    }

    public void CheckAlarms(DataStatus ds, ObservableCollection<Alarm> alarms)
    {
        // All action texts are joined with a comma before any entry is added. For example,
        // LoadRemoved plus Notify gives "Load Removed, Alarm Notification".
        string action = "";
        // Built once, so every source and digital entry from this call carries the same action
        // text.
        if (ds.AlarmActions != 0)
        {
            // The enums have no zero member (HasFlag of a zero member is always true), so every
            // value Enum.GetValues yields is a single bit with a dictionary entry.
            foreach (S.E_AlarmActions action1 in Enum.GetValues(typeof(S.E_AlarmActions)))
                if (ds.AlarmActions.HasFlag(action1))
                    action = action + (action != "" ? ", " : "") + _alarmStrings[action1];
        }
        if (ds.AlarmSources != 0)
        {
            // Enum.GetValues yields members in ascending order and each entry goes to the top, so
            // the highest set bit ends up first.
            foreach (S.E_AlarmSources source in Enum.GetValues(typeof(S.E_AlarmSources)))
                if (ds.AlarmSources.HasFlag(source))
                    AddAlarm(_alarmStrings[source], action, alarms);
            // Added after the loop, so the channel entry sits above every source entry from this
            // call; its empty action can still start the external program.
            if (ds.AlarmSources.HasFlag(S.E_AlarmSources.AuxLimits))
                AddAlarm($"Aux Alarm On Channel: {ds.AlarmAux892Channel}: {ds.AlarmAux892Name}", "", alarms);
        }
        // Digital entries are added last, so they appear above the source entries.
        if (ds.AlarmDigitals != 0)
            foreach (S.E_AlarmDigitals digital in Enum.GetValues(typeof(S.E_AlarmDigitals)))
                if (ds.AlarmDigitals.HasFlag(digital))
                    AddAlarm(_alarmStrings[digital], action, alarms);
    }

    /// <summary>
    /// A member missing from the table throws before anything is added.
    /// </summary>
    public void GenerateSingleAlarm(Enum en, string action, ObservableCollection<Alarm> alarms) => AddAlarm(_alarmStrings[en], action, alarms);

    /// <summary>
    /// Nothing is inserted, no sound plays and no program starts; the caller must add the entry to
    /// a list.
    /// </summary>
    public Alarm GenerateTextAlarm(TextAlarmInfo si) => new (DateTime.Now.ToString(), si.AlarmText, si.ActionText);
}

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
