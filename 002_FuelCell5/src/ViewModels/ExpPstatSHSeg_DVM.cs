/*
 * A view model for a modal dialog that edits one step of a potentiostat sequence: open circuit,
 * set potential, set current, hold, or scan to a potential or a current. The parameterless
 * constructor builds the choice lists and limits. The other constructors chain to it, preset one
 * segment type and its values, and build the matching description. The copy constructor lets an
 * existing segment be edited as a separate object. Ok checks only the parameters the chosen
 * segment uses, warns and stays open on failure, and otherwise rebuilds Description and sets
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MvvmDialogs;

using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

using FuelCell5.Models;

using System.Diagnostics.CodeAnalysis;

namespace FuelCell5.ViewModels
{
	public partial class ExpPstatSHSeg_DVM : ObservableValidator, IModalDialogViewModel
	{
		[ObservableProperty]
		private ParamC segmentType;
		[ObservableProperty]
		private bool? dialogResult;
		[ObservableProperty]
		private ParamF polE;
		[ObservableProperty]
		private ParamF polI;
		[ObservableProperty]
		private ParamF holdTime;
		[ObservableProperty]
		private ParamC polEType;
		[ObservableProperty]
		private ParamC polIType;
		[ObservableProperty]
		private ParamF scanRateE;
		[ObservableProperty]
		private ParamF scanRateI;
		[ObservableProperty]
		private string description;

		public ExpPstatSHSeg_DVM()
		{
			// tL and tML are parallel lists: the label at each index belongs with the enum value
			// at the same index, so entries must be added to both in the same order.
			List<string> tL = [];
			List<Enum> tML = [];
			tL.Add("Set to Open Circuit");
			tML.Add(eSegmentType.OC);
			tL.Add("Set to Potential");
			tML.Add(eSegmentType.Pstatic);
			tL.Add("Set to Current");
			tML.Add(eSegmentType.Gstatic);
			tL.Add("Hold Time");
			tML.Add(eSegmentType.Hold);
			tL.Add("Scan to Potential");
			tML.Add(eSegmentType.PScan);
			tL.Add("Scan to Current");
			tML.Add(eSegmentType.GScan);

			SegmentType = new ParamC(eSegmentType.OC, "", "", "", "",
				[.. tL], [.. tML]
				);

			// The instrument's potential and current limit sets are read once here and passed to
			// PolE and PolI.
			var tPIL = InstrInfo.GetInstance.PstatRateI;
			var tPEL = InstrInfo.GetInstance.PstatRateE;

			PolIType = new ParamC(eCurrentOrPowerPolType.Abs,
				"Potential type", "", "", "",
				["Absolute", "vs. Previous"], [eCurrentOrPowerPolType.Abs, eCurrentOrPowerPolType.Prev]);
			PolEType = new ParamC(ePstatVoltagePolType.OC,
				"Potential type", "", "", "",
				["vs. Reference", "vs. Open Circuit", "vs. Previous"], [ePstatVoltagePolType.Ref, ePstatVoltagePolType.OC, ePstatVoltagePolType.Prev]);
			PolE = new ParamF(0.0, "Potential", "", "", "", tPEL);
			PolI = new ParamF(0.0, "Current", "", "", "", tPIL);
			// Going by the comparison arguments, hold time is limited to 0.1 through 1e10, and
			// each scan rate must be above 0 and at most 1e5.
			HoldTime = new ParamF(50.0, "Hold Time", "", "", "", 0.1, ">=", 1e10, "<=");
			ScanRateE = new ParamF(5.0, "Scan Rate E", "", "", "", 0, ">", 1e5, "<=");
			ScanRateI = new ParamF(5.0, "Scan Rate I", "", "", "", 0, ">", 1e5, "<=");

			Description = "Set to Open Circuit";
			DialogResult = false;
		}

		/// <summary>
		/// The description format here matches Ok's switch; for example, ht = 30 gives "Hold Time
		/// [30 Sec]".
		/// </summary>
		public ExpPstatSHSeg_DVM(double ht) : this()
		{
			SegmentType.Value = eSegmentType.Hold;
			HoldTime.Value = ht;
			Description = $"Hold Time [{HoldTime.Value} Sec]";
		}

		/// <summary>
		/// Overloads are told apart by the enum type of the first argument, and a third double
		/// argument selects a scan instead of a static step.
		/// </summary>
		public ExpPstatSHSeg_DVM(ePstatVoltagePolType pt, double pv) : this()
		{
			SegmentType.Value = eSegmentType.Pstatic;
			PolEType.Value = pt;
			PolE.Value = pv;
			Description = $"Set to Potential [{PolE.Value} {PolEType.Text}]";
		}

		public ExpPstatSHSeg_DVM(eCurrentOrPowerPolType pt, double pv) : this()
		{
			SegmentType.Value = eSegmentType.Gstatic;
			PolIType.Value = pt;
			PolI.Value = pv;
			Description = $"Set to Current [{PolI.Value} {PolIType.Text}]";
		}

		public ExpPstatSHSeg_DVM(ePstatVoltagePolType pt, double pv, double sr) : this()
		{
			SegmentType.Value = eSegmentType.PScan;
			PolEType.Value = pt;
			PolE.Value = pv;
			ScanRateE.Value = sr;
			Description = $"Scan to Potential [{PolE.Value} {PolEType.Text}; {ScanRateE.Value} mV/Sec]";
		}

		public ExpPstatSHSeg_DVM(eCurrentOrPowerPolType pt, double pv, double sr) : this()
		{
			SegmentType.Value = eSegmentType.GScan;
			PolIType.Value = pt;
			PolI.Value = pv;
			ScanRateI.Value = sr;
			Description = $"Scan to Current [{PolI.Value} {PolIType.Text}; {ScanRateI.Value} mA/Sec]";
		}

		/// <summary>
		/// Does not chain to this(), so every parameter is rebuilt from prev's instances rather
		/// than sharing them. DialogResult is reset so the copy starts unaccepted.
		/// </summary>
		public ExpPstatSHSeg_DVM(ExpPstatSHSeg_DVM prev)
		{
			SegmentType = new ParamC(prev.SegmentType);
			PolIType = new ParamC(prev.PolIType);
			PolEType = new ParamC(prev.PolEType);
			PolI = new ParamF(prev.PolI);
			PolE = new ParamF(prev.PolE);
			HoldTime = new ParamF(prev.HoldTime);
			ScanRateE = new ParamF(prev.ScanRateE);
			ScanRateI = new ParamF(prev.ScanRateI);
			Description = prev.Description;
			DialogResult = false;
		}

		[RelayCommand]
		void Ok(object? o)
		{
			// A disabled button aborts the command after taking focus.
			if (o != null)
			{
				var tsu = (System.Windows.Controls.Button)o;
				tsu.Focus();
				if (!tsu.IsEnabled) return;
			}

			string tS;
			// A null SegmentType reaches the default branch and passes with no checks.
			switch (SegmentType?.SItem.Id)
			{
				case eSegmentType.OC: tS = ""; break;
				case eSegmentType.Pstatic: tS = PolE.ValidateLimit(PolE.Value) ?? ""; break;
				case eSegmentType.Gstatic: tS = PolI.ValidateLimit(PolI.Value) ?? ""; break;
				case eSegmentType.Hold: tS = HoldTime.ValidateLimit(HoldTime.Value) ?? ""; break;
				// The two messages are joined by a newline, so a result with no errors is a lone
				// newline, which the Trim test treats as empty.
				case eSegmentType.PScan: tS = PolE.ValidateLimit(PolE.Value) + "\n" + ScanRateE.ValidateLimit(ScanRateE.Value) ?? ""; break;
				case eSegmentType.GScan: tS = PolI.ValidateLimit(PolI.Value) + "\n" + ScanRateI.ValidateLimit(ScanRateI.Value) ?? ""; break;
				default: tS = ""; break;
			}
			
			// Any non-blank text counts as a failure, and DialogResult stays unchanged so the
			// dialog remains open.
			if (tS.Trim() != "")
			{
				MsgUtils.WarnBox.Invoke(tS, "Validation");
				return;
			}
			else
			{
				// Rebuilt from the current values. For example, a PScan segment with PolE 0.5,
				// PolEType text "vs. Reference" and rate 5 gives "Scan to Potential [0.5 vs.
				// Reference; 5 mV/Sec]".
				Description = SegmentType.SItem.Id switch
				{
					eSegmentType.OC => "Set to Open Circuit",
					eSegmentType.Pstatic => $"Set to Potential [{PolE.Value} {PolEType.Text}]",
					eSegmentType.Gstatic => $"Set to Current [{PolI.Value} {PolIType.Text}]",
					eSegmentType.Hold => $"Hold Time [{HoldTime.Value} Sec]",
					eSegmentType.PScan => $"Scan to Potential [{PolE.Value} {PolEType.Text}; {ScanRateE.Value} mV/Sec]",
					eSegmentType.GScan => $"Scan to Current [{PolI.Value} {PolIType.Text}; {ScanRateI.Value} mA/Sec]",
					_ => "invalid segment",
				};
				DialogResult = true;
			}
		}
	}
}
