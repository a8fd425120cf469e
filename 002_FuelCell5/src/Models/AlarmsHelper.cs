/*
 * Holds the alarm settings as bindable parameter objects and moves them to and from a
 * TORVAVOConfigIni file. The constructor gives every setting its default, label and its allowed
 * choices or numeric range. GetIni then overwrites each value from the "Alarms" and "RS485"
 * sections, passing the current value as the default, and SetIni writes them back under the same
 * keys. Three pressure-sensor flags are stored as integers rather than booleans, and SetIni keeps
 * a nonzero stored integer. A generated command plays an embedded bell so the chosen alarm sound
 * can be previewed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Media;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.Models;

public partial class AlarmsHelper : ObservableValidator
{
	/// <summary>
	/// Action for Aux1, picked from the ten alarm modes built in the constructor and stored under
	/// key Mode5.
	/// </summary>
	[ObservableProperty]
	[NotNull]
	private ParamC? aux1Action;

	[ObservableProperty]
	[NotNull]
	private ParamC? aux2Action;

	[ObservableProperty]
	[NotNull]
	private ParamC? aux3Action;

	/// <summary>
	/// Display name for Aux1, defaulting to "Unused" and saved as Text5.
	/// </summary>
	[ObservableProperty]
	[NotNull]
	private ParamS? aux1Name;

	[ObservableProperty]
	[NotNull]
	private ParamS? aux2Name;

	[ObservableProperty]
	[NotNull]
	private ParamS? aux3Name;

	/// <summary>
	/// On when the purge pressure alarm is used; in the ini file it is the integer Mode1, where any
	/// positive value means on.
	/// </summary>
	[ObservableProperty]
	[NotNull]
	private ParamB? alarmPurgePressure;

	[ObservableProperty]
	[NotNull]
	private ParamB? alarmAnodePressure;

	[ObservableProperty]
	[NotNull]
	private ParamB? alarmCathodePressure;

	/// <summary>
	/// Chosen alarm sound: not used, single bell or repeating bell, defaulting to repeating bell.
	/// </summary>
	[ObservableProperty]
	[NotNull]
	private ParamC? alarmSounds;

	[ObservableProperty]
	[NotNull]
	private ParamB? alarmExperimentAction;

	[ObservableProperty]
	[NotNull]
	private ParamB? alarmPressureAction;

	/// <summary>
	/// Plain bool rather than a parameter object, so GetIni and SetIni use it directly instead of
	/// through Value.
	/// </summary>
	[ObservableProperty] private bool alarmTemperatureAction;

	[ObservableProperty] private bool alarmCellWatchdogUse;
		
	[ObservableProperty]
	[NotNull]
	private ParamB? alarmCellMode;

	[ObservableProperty]
	[NotNull]
	private ParamB? alarmAnodeMode;

	[ObservableProperty]
	[NotNull]
	private ParamB? alarmCathodeMode;

	[ObservableProperty]
	[NotNull]
	private ParamF? alarmTemperature;

	[ObservableProperty]
	[NotNull]
	private ParamF? alarmCellWatchdogTemp;

	[ObservableProperty]
	[NotNull]
	private ParamF? alarmCellWatchdogTime;

	[ObservableProperty]
	[NotNull]
	private ParamF? alarmCellWatchdogLimit;


		
	public AlarmsHelper()
	{
		// Labels and enum values are parallel arrays: the label at index i names the mode at index
		// i, so both must change together; for example, index 3 pairs "Remove Load" with
		// eAlarmMode.RemoveLoad.
		var alarmActionList = new []
		{
			"None", "Notify Only", "Reduce Load", "Remove Load", 
			"Remove Load, Reduce Temp.", "Remove Load, Purge Gases", 
			"Remove Load, Purge Gases, Reduce Temp.",
			"Humidifier Alarm, Reduce Humidifier Temp.",
			"Anode Humidifier Alarm, Reduce Anode Temp.",
			"Cathode Humidifier Alarm, Reduce Cathode Temp."
		};
		var alarmActionEnum = new Enum[]
		{
			eAlarmMode.None, eAlarmMode.NotifyOnly, eAlarmMode.ReduceLoad, eAlarmMode.RemoveLoad,
			eAlarmMode.RemLoadRedTemp, eAlarmMode.RemLoadPurGas, eAlarmMode.RemLdPurGasRedTemp,
			eAlarmMode.HumAlmRedHumTemp, eAlarmMode.AHumAlmRedATemp, eAlarmMode.CHumAlmRedCTemp
		};
		// All three Aux actions share the same two arrays and start at eAlarmMode.None.
		Aux1Action = new ParamC(eAlarmMode.None, "", "Aux1 action", "Action", "Aux1 action", alarmActionList, alarmActionEnum);
		Aux2Action = new ParamC(eAlarmMode.None, "", "Aux2 action", "Action", "Aux2 action", alarmActionList, alarmActionEnum);
		Aux3Action = new ParamC(eAlarmMode.None, "", "Aux3 action", "Action", "Aux3 action", alarmActionList, alarmActionEnum);
		AlarmSounds = new ParamC(eAlarmSound.RepeatBell, "", "Use Alarm Beep", "Use Alarm Beep", "Select the sound to use for an Alarm",
			new[] {"Not used", "Single Bell", "Repeat Bell"}, 
			new Enum[] {eAlarmSound.None, eAlarmSound.SingleBell, eAlarmSound.RepeatBell});
		Aux1Name = new ParamS("Unused", "", "","Name", "");
		Aux2Name = new ParamS("Unused", "", "","Name", "");
		Aux3Name = new ParamS("Unused", "", "","Name", "");
		AlarmPurgePressure = new ParamB(true, "", "", "use Purge Gas Pressure Sensor", "");
		AlarmAnodePressure = new ParamB(true, "", "", "use Anode Gas Pressure Sensor", "");
		AlarmCathodePressure = new ParamB(true, "", "", "use Cathode Gas Pressure Sensor", "");
		AlarmExperimentAction = new ParamB(false, "", "", "Alarms Stop Experiment List", "");
		AlarmPressureAction = new ParamB(true, "", "", "Alarms Remove Pressure", "");
		AlarmTemperatureAction = true;
		AlarmCellWatchdogUse = false;
		AlarmCellMode = new ParamB(true, "", "", "Cell", "");
		AlarmAnodeMode = new ParamB(true, "", "", "Anode", "");
		AlarmCathodeMode = new ParamB(true, "", "", "Cathode", "");
		// The numbers after the description are a lower bound with ">=" and an upper bound with
		// "<=", so AlarmTemperature starts at 0 within -100 to 1000.
		AlarmTemperature = new ParamF(0, "", "", "Alarm/Standby Temperature", "", -100, ">=", 1000, "<=");
		// Watchdog defaults are a 2 C rise within 60 seconds, checked below 40 C, as the
		// descriptions state; the time cannot go under 30 seconds and the limit cannot go under 30
		// C.
		AlarmCellWatchdogTemp = new ParamF(2, "", "", "delta (C)", "Alarm when temperature rise is slower than delta C over delta seconds", 1, ">=", 1000, "<=");
		AlarmCellWatchdogTime = new ParamF(60, "", "", "delta (Sec)", "Alarm when temperature rise is slower than delta C over delta seconds", 30, ">=", 1000, "<=");
		AlarmCellWatchdogLimit = new ParamF(40, "", "", "Limit (C)", "Only alarm when temperature is below limit", 30, ">=", 1000, "<=");
	}

	/// <summary>
	/// The toolkit generates a PreviewAlarmSoundCommand property from this method for the view to
	/// bind.
	/// </summary>
	[RelayCommand]
	private void PreviewAlarmSound()
	{
		// Nothing plays when no sound is selected; single and repeat bell both preview the same
		// file once.
		if ((eAlarmSound)AlarmSounds.SItem.Id == eAlarmSound.None) return;
		var sound = "Bell_mono.wav";
		var assembly = Assembly.GetExecutingAssembly();
		// The resource name is the assembly name followed by ".sounds." and the file name, e.g.
		// "FuelCell5.sounds.Bell_mono.wav" for an assembly named FuelCell5.
		var soundPlayer = new SoundPlayer(assembly.GetManifestResourceStream($"{assembly.GetName().Name}.sounds.{sound}")!);
		// SoundPlayer.Play returns without waiting for playback to finish.
		soundPlayer.Play();
	}

 
	/// <summary>
	/// Each read passes the current value as its default, so a key missing from the file keeps the
	/// constructor default.
	/// </summary>
	public void GetIni(TORVAVOConfigIni aIni)
	{
		// Value is cast to eAlarmMode so the reader gets a typed default and returns an
		// eAlarmMode.
		Aux1Action.Value                    = aIni.Read((eAlarmMode)Aux1Action.Value, "Alarms", "Mode5");
		Aux2Action.Value                    = aIni.Read((eAlarmMode)Aux2Action.Value, "Alarms", "Mode6");
		Aux3Action.Value                    = aIni.Read((eAlarmMode)Aux3Action.Value, "Alarms", "Mode7");
		Aux1Name.Value                     = aIni.Read(Aux1Name.Value, "Alarms", "Text5");
		Aux2Name.Value                     = aIni.Read(Aux2Name.Value, "Alarms", "Text6");
		Aux3Name.Value                     = aIni.Read(Aux3Name.Value, "Alarms", "Text7");
		// The pressure flags are integers in the file: the default of 2 makes a missing key read
		// as on, 0 reads as off and any positive number reads as on. Mode2 holds the cathode flag
		// and Mode3 the anode flag.
		AlarmPurgePressure.Value            = aIni.Read(2, "Alarms", "Mode1") > 0;
		AlarmCathodePressure.Value          = aIni.Read(2, "Alarms", "Mode2") > 0;
		AlarmAnodePressure.Value            = aIni.Read(2, "Alarms", "Mode3") > 0;
		AlarmTemperatureAction          = aIni.Read(AlarmTemperatureAction, "Alarms", "TemperatureMode");
		((ParamBase<double>)AlarmTemperature).Value          = aIni.Read(((ParamBase<double>)AlarmTemperature).Value, "Alarms", "Temperature");
		// These three mode flags live in the "RS485" section, not in "Alarms".
		AlarmCellMode.Value             = aIni.Read(AlarmCellMode.Value, "RS485", "CellAlarmMode");
		AlarmAnodeMode.Value            = aIni.Read(AlarmAnodeMode.Value, "RS485", "AnodeAlarmMode");
		AlarmCathodeMode.Value          = aIni.Read(AlarmCathodeMode.Value, "RS485", "CathodeAlarmMode");
		AlarmExperimentAction.Value     = aIni.Read(AlarmExperimentAction.Value, "Alarms", "ExperimentMode");
		AlarmPressureAction.Value       = aIni.Read(AlarmPressureAction.Value, "Alarms", "PressureMode");
		AlarmCellWatchdogUse    = aIni.Read(AlarmCellWatchdogUse, "Alarms", "CellWatchdogUse");
		((ParamBase<double>)AlarmCellWatchdogTemp).Value     = aIni.Read(((ParamBase<double>)AlarmCellWatchdogTemp).Value, "Alarms", "CellWatchdogDeltaTemp");
		((ParamBase<double>)AlarmCellWatchdogTime).Value     = aIni.Read(((ParamBase<double>)AlarmCellWatchdogTime).Value, "Alarms", "CellWatchdogDeltaTime");
		((ParamBase<double>)AlarmCellWatchdogLimit).Value    = aIni.Read(((ParamBase<double>)AlarmCellWatchdogLimit).Value, "Alarms", "CellWatchdogLimitTemp");
		AlarmSounds.Value               = aIni.Read((eAlarmSound)AlarmSounds.Value, "Alarms", "UseAlarmBeep");
	}
		
	/// <summary>
	/// Writes every setting under the same section and key that GetIni reads.
	/// </summary>
	public void SetIni(TORVAVOConfigIni aIni)
	{
		aIni.Write((eAlarmMode)Aux1Action.Value, "Alarms", "Mode5");
		aIni.Write((eAlarmMode)Aux2Action.Value, "Alarms", "Mode6");
		aIni.Write((eAlarmMode)Aux3Action.Value, "Alarms", "Mode7");
		aIni.Write(Aux1Name.Value, "Alarms", "Text5");
		aIni.Write(Aux2Name.Value, "Alarms", "Text6");
		aIni.Write(Aux3Name.Value, "Alarms", "Text7");
		// For each pressure flag the stored integer is read first and kept when nonzero, and a 0
		// or missing entry becomes 2. For example, Mode1 = 5 with the flag on writes 5, and with
		// the flag off writes 0. Because value is reused as the next read's default, a missing
		// Mode2 after Mode1 = 5 also writes 5 when on.
		var value = 0;
		value = aIni.Read(value, "Alarms", "Mode1");
		if (value == 0) value = 2;
		aIni.Write(AlarmPurgePressure.Value ? value : 0, "Alarms", "Mode1");
		value = aIni.Read(value, "Alarms", "Mode2");
		if (value == 0) value = 2;
		aIni.Write(AlarmCathodePressure.Value ? value : 0, "Alarms", "Mode2");
		value = aIni.Read(value, "Alarms", "Mode3");
		if (value == 0) value = 2;
		aIni.Write(AlarmAnodePressure.Value ? value : 0, "Alarms", "Mode3");
		aIni.Write(AlarmTemperatureAction, "Alarms", "TemperatureMode");
		aIni.Write(((ParamBase<double>)AlarmTemperature).Value, "Alarms", "Temperature");
		aIni.Write(AlarmCellMode.Value, "RS485", "CellAlarmMode");
		aIni.Write(AlarmAnodeMode.Value, "RS485", "AnodeAlarmMode");
		aIni.Write(AlarmCathodeMode.Value, "RS485", "CathodeAlarmMode");
		aIni.Write(AlarmExperimentAction.Value, "Alarms", "ExperimentMode");
		aIni.Write(AlarmPressureAction.Value, "Alarms", "PressureMode");
		aIni.Write(AlarmCellWatchdogUse, "Alarms", "CellWatchdogUse");
		aIni.Write(((ParamBase<double>)AlarmCellWatchdogTemp).Value, "Alarms", "CellWatchdogDeltaTemp");
		aIni.Write(((ParamBase<double>)AlarmCellWatchdogTime).Value, "Alarms", "CellWatchdogDeltaTime");
		aIni.Write(((ParamBase<double>)AlarmCellWatchdogLimit).Value, "Alarms", "CellWatchdogLimitTemp");
		// The sound choice is saved as its eAlarmSound value under UseAlarmBeep.
		aIni.Write((eAlarmSound)AlarmSounds.Value, "Alarms", "UseAlarmBeep");
	}
}
