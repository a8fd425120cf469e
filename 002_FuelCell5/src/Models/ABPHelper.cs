/*
 * Keeps the pressure settings (enable flag, units, limits, anode and cathode scale and offset) as
 * observable values and moves them to and from a TORVAVOConfig. GetIni reads each key with the
 * current value as fallback, relabels the fields for the stored units, and clears either
 * scale-input value that matches the default for those units. SetIni always writes the enable
 * value, and writes the remaining keys only when that value is 3, putting the default scale input
 * back for any side that was cleared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;
using System;

namespace FuelCell5.Models {
	public partial class ABPHelper : ObservableValidator {
		[ObservableProperty]
		bool isBPEnabled;
		/// <summary>
		/// Raw EnablePressure value; 3 means enabled, and SetIni derives 3 or 0 from IsBPEnabled.
		/// </summary>
		private int altIniSys_sect;
		[ObservableProperty]
		ParamC bPUnits;
		[ObservableProperty]
		ParamF bPLimits;
		[ObservableProperty]
		ParamF bPAnodeScale;
		/// <summary>
		/// Read from AnodePressureScaleInput; 0 marks it as the default for the current units,
		/// which SetIni writes in its place.
		/// </summary>
		private double v_iniSys_an_scaleC;
		private int altIniSys_offsetC;
		private int altIniSys_iCtrl_ang;
		[ObservableProperty]
		ParamF bPAnodeOffset;
		[ObservableProperty]
		ParamF bPCathodeScale;
		private double v_iniSys_ca_scaleC;
		private int altIniSys_iCtrl_ca_offsetC;
		private int altIniSys_iCtrl_ca_ang;
		[ObservableProperty]
		ParamF bPCathodeOffset;

		/// <summary>
		/// Only Value changes on these objects, not the property reference, so the generated setter
		/// raises nothing and each change is announced by hand. Switching to psig caps the limit at
		/// 50 and turns a scale of 345 into 50; switching to kPa turns 50 back into 345; scales
		/// with any other value are kept. The argument is not used.
		/// </summary>
		[RelayCommand]
		private void BPUnitsChanged(object? o) {
			ePressureUnits ePUnit = (ePressureUnits)BPUnits.Value;
			string pUnit = ePUnit == ePressureUnits.psig ? "PSI" : "kPa";
			if (ePUnit == ePressureUnits.psig) {
				if (BPLimits.Value > 50) {
					BPLimits.Value = 50;
					OnPropertyChanged(nameof(BPLimits));
				}
				if (BPAnodeScale.Value == 345) {
					BPAnodeScale.Value = 50;
					OnPropertyChanged(nameof(BPAnodeScale));
				}
				if (BPCathodeScale.Value == 345) {
					BPCathodeScale.Value = 50;
					OnPropertyChanged(nameof(BPCathodeScale));
				}
			}
			else {
				if (BPAnodeScale.Value == 50) {
					BPAnodeScale.Value = 345;
					OnPropertyChanged(nameof(BPAnodeScale));
				}
				if (BPCathodeScale.Value == 50) {
					BPCathodeScale.Value = 345;
					OnPropertyChanged(nameof(BPCathodeScale));
				}
			}
			BPLimits.NameLong = "Pressure Limits (" + pUnit + ")";
			BPAnodeScale.NameLong = "Anode Controller Scaling (" + pUnit + ")";
			BPAnodeOffset.NameLong = "Anode Controller Offset (" + pUnit + ")";
			BPCathodeScale.NameLong = "Cathode Controller Scaling (" + pUnit + ")";
			BPCathodeOffset.NameLong = "Cathode Controller Offset (" + pUnit + ")";
		}

		/// <summary>
		/// Units start as kPa, so every label built here ends in "(kPa)"; the addresses 38 and 39
		/// and both 420 flags of 1 serve as fallbacks for GetIni.
		/// </summary>
		public ABPHelper() {
			IsBPEnabled = false;
			altIniSys_sect = 0;
			altIniSys_iCtrl_ang = 38;
			altIniSys_iCtrl_ca_ang = 39;
			altIniSys_offsetC = 1;
			altIniSys_iCtrl_ca_offsetC = 1;
			BPUnits = new(ePressureUnits.kPa, "", "", "Pressure Units", "", new string[] { "PSI", "kPa" }, new System.Enum[] { ePressureUnits.psig, ePressureUnits.kPa });
			string pUnit = ((ePressureUnits)BPUnits.Value) == ePressureUnits.psig ? "PSI" : "kPa";
			BPLimits = new(300, "", "", "Pressure Limits (" + pUnit + ")", "", 0, ">=", 1000, "<=");
			BPAnodeScale = new(345, "", "", "Anode Controller Scaling (" + pUnit + ")", "", 0, ">=", 1000, "<=");
			BPAnodeOffset = new(0, "", "", "Anode Controller Offset (" + pUnit + ")", "", -1000, ">=", 1000, "<=");
			BPCathodeScale = new(345, "", "", "Cathode Controller Scaling (" + pUnit + ")", "", 0, ">=", 1000, "<=");
			BPCathodeOffset = new(0, "", "", "Cathode Controller Offset (" + pUnit + ")", "", -1000, ">=", 1000, "<=");
			v_iniSys_an_scaleC = 0;
			v_iniSys_ca_scaleC = 0;
		}

		public void GetIni(TORVAVOConfig aIni) {
			// Each Read gets the current value as its fallback, so keys missing from the file
			// leave the constructor defaults in place.
			altIniSys_sect = aIni.Read(altIniSys_sect, "System", "EnablePressure");
			IsBPEnabled = altIniSys_sect == 3;
			altIniSys_iCtrl_ang = aIni.Read(altIniSys_iCtrl_ang, "RS485", "AnodePressureAddress");
			altIniSys_iCtrl_ca_ang = aIni.Read(altIniSys_iCtrl_ca_ang, "RS485", "CathodePressureAddress");
			ePressureUnits pUnits = (ePressureUnits)BPUnits.Value;
			BPUnits.Value = aIni.Read(pUnits, "PressureInfo", "PressureUnits");
			// Rename pressure scalings based on units
			BPUnitsChanged(null);
			pUnits = (ePressureUnits)BPUnits.Value;
			// Limits
			BPLimits.Value = aIni.Read(BPLimits.Value, "PressureInfo", "PressureLimits");
			// Anode scale, offset & scaling
			BPAnodeScale.Value = aIni.Read(BPAnodeScale.Value, "PressureInfo", "AnodePressureScale");
			BPAnodeOffset.Value = aIni.Read(BPAnodeOffset.Value, "PressureInfo", "AnodePressureOffset");
			v_iniSys_an_scaleC = aIni.Read(v_iniSys_an_scaleC, "PressureInfo", "AnodePressureScaleInput");
			altIniSys_offsetC = aIni.Read(altIniSys_offsetC, "PressureInfo", "Anode420");
			// Example: kPa with a stored input of 1, or psig with 6.8948, becomes 0, so SetIni
			// writes the default for whichever units are set then.
			if (v_iniSys_an_scaleC == 1 && pUnits == ePressureUnits.kPa)
				v_iniSys_an_scaleC = 0;
			if (v_iniSys_an_scaleC > 6.89 && v_iniSys_an_scaleC < 6.90 && pUnits == ePressureUnits.psig)
				v_iniSys_an_scaleC = 0;
			// Cathode scale, offset & scaling
			BPCathodeScale.Value = aIni.Read(BPCathodeScale.Value, "PressureInfo", "CathodePressureScale");
			BPCathodeOffset.Value = aIni.Read(BPCathodeOffset.Value, "PressureInfo", "CathodePressureOffset");
			// Read and cleared the same way as the anode value.
			v_iniSys_ca_scaleC = aIni.Read(v_iniSys_ca_scaleC, "PressureInfo", "CathodePressureScaleInput");
			altIniSys_iCtrl_ca_offsetC = aIni.Read(altIniSys_iCtrl_ca_offsetC, "PressureInfo", "Cathode420");
			if (v_iniSys_ca_scaleC == 1 && pUnits == ePressureUnits.kPa)
				v_iniSys_ca_scaleC = 0;
			if (v_iniSys_ca_scaleC > 6.89 && v_iniSys_ca_scaleC < 6.90 && pUnits == ePressureUnits.psig)
				v_iniSys_ca_scaleC = 0;
		}

		public void SetIni(TORVAVOConfig aIni) {
			// Enable
			altIniSys_sect = IsBPEnabled ? 3 : 0;
			aIni.Write(altIniSys_sect, "System", "EnablePressure");
			if (altIniSys_sect == 3) {
				// Addresses
				aIni.Write(altIniSys_iCtrl_ang, "RS485", "AnodePressureAddress");
				aIni.Write(altIniSys_iCtrl_ca_ang, "RS485", "CathodePressureAddress");
				// Units
				aIni.Write((ePressureUnits)BPUnits.Value, "PressureInfo", "PressureUnits");
				// Limits
				aIni.Write(BPLimits.Value, "PressureInfo", "PressureLimits");
				aIni.Write(altIniSys_offsetC, "PressureInfo", "Anode420");
				aIni.Write(BPAnodeScale.Value, "PressureInfo", "AnodePressureScale");
				aIni.Write(BPAnodeOffset.Value, "PressureInfo", "AnodePressureOffset");
				// A nonzero value is not written by this method.
				if (v_iniSys_an_scaleC == 0)
					aIni.Write((ePressureUnits)BPUnits.Value == ePressureUnits.kPa ? 1 : 6.8948, "PressureInfo", "AnodePressureScaleInput");
				aIni.Write(altIniSys_iCtrl_ca_offsetC, "PressureInfo", "Cathode420");
				aIni.Write(BPCathodeScale.Value, "PressureInfo", "CathodePressureScale");
				aIni.Write(BPCathodeOffset.Value, "PressureInfo", "CathodePressureOffset");
				if (v_iniSys_ca_scaleC == 0)
					aIni.Write((ePressureUnits)BPUnits.Value == ePressureUnits.kPa ? 1 : 6.8948, "PressureInfo", "CathodePressureScaleInput");
			}
		}
	}
}
