using System;
using System.IO;
using System.Numerics;
using System.Text.Json;
using static JalteMex.S890.IMessages;

namespace ExeServer;

public partial class FRA880
{
	#region Constructor
	/// <summary>
	/// Reads ID, version and range calibration from the device and loads or invalidates the cached
	/// cal file. When FRAType is None or the ID is neither 880 nor 881, it returns early and
	/// Available stays false, so DoWork never runs.
	/// </summary>
	public FRA880(string aOwnerName, int aAddress, E_FraType atype, string aFileName,
		OutIn485Delegate outIn485, ScaleIToFRADelegate scaleItoFra, ScaleVToFRADelegate scaleVtoFra,
		SetZAttenDelegate setZAtten, SetZMuxDelegate setZMux, GetZAmplitudeI getZAmplI, GetZAmplitudeV getZAmplV,
		LoadAllowsHFRDelegate loadAllowsHfr, LoadIsCCDelegate loadIsCc)
	{
		Address = aAddress;
		FRAType = atype;
		OwnerName = aOwnerName;
		CalFileName = aFileName;
		FOutIn485 = outIn485;
		FScaleIToFRA = scaleItoFra;
		FScaleVToFRA = scaleVtoFra;
		FSetZAtten = setZAtten;
		FSetZMux = setZMux;
		FGetZAmplitudeI = getZAmplI;
		FGetZAmplitudeV = getZAmplV;
		FLoadAllowsHFR = loadAllowsHfr;
		FLoadIsCC = loadIsCc;

		// Don't do anything if this isn't a FRA Point Machine
		if (FRAType == E_FraType.None)
			return;

		// Get Information About the FRA Measuring Point Hardware
		_ = Send(CMD_880.ID);
		// Only the second ID reply is parsed; the first is discarded.
		RomID = UTILS.ParseOrDef(Send(CMD_880.ID), 0);
		if (RomID == 881)
			_is881 = true;
		else if (RomID == 880)
			_is881 = false;
		else
		{
			MainWindowViewModel.LogErrorMessage($"{OwnerName} FRA ID Error {RomID}");
			return;
		}

		int testVer = UTILS.ParseOrDef(Send(CMD_880.VERSION), 0);
		RomVersion = testVer;
		// Version 208 and above takes the "1" argument on the status query in UpdateStatus.
		_have10KOhmFilter = RomVersion >= 208;
		_messageID = $"FRA Id:{RomID} Ver:{RomVersion} Addr:{Address}";

		// Get Calibration Data
		int maxRead = UTILS.ParseOrDef(Send(CMD_880.RV1CALG, "1"), 1);
		int minRead = UTILS.ParseOrDef(Send(CMD_880.RV1CALS, "1"), 1);
		if (minRead == maxRead)
			MainWindowViewModel.LogErrorMessage($"{OwnerName} Calibration Error 1-1 {maxRead} {minRead}");
		else
			_invFilterLevelCal[0] = 4.5 / (maxRead - minRead);

		maxRead = UTILS.ParseOrDef(Send(CMD_880.RV1CALG, "10"), 1);
		minRead = UTILS.ParseOrDef(Send(CMD_880.RV1CALS, "10"), 1);
		if (minRead == maxRead)
			MainWindowViewModel.LogErrorMessage($"{OwnerName} Calibration Error 1-10 {maxRead} {minRead}");
		else
			_invFilterLevelCal[1] = 0.45 / (maxRead - minRead);

		maxRead = UTILS.ParseOrDef(Send(CMD_880.RV1CALG, "100"), 1);
		minRead = UTILS.ParseOrDef(Send(CMD_880.RV1CALS, "100"), 1);
		if (minRead == maxRead)
			MainWindowViewModel.LogErrorMessage($"{OwnerName} Calibration Error 1-100 {maxRead} {minRead}");
		else
			_invFilterLevelCal[2] = 0.045 / (maxRead - minRead);

		// Range 4 is not read from the device; it is taken as one tenth of range 3.
		_invFilterLevelCal[3] = _invFilterLevelCal[2] / 10.0;

		maxRead = UTILS.ParseOrDef(Send(CMD_880.RV2CALG, "1"), 1);
		minRead = UTILS.ParseOrDef(Send(CMD_880.RV2CALS, "1"), 1);
		if (minRead == maxRead)
			MainWindowViewModel.LogErrorMessage($"{OwnerName} Calibration Error 2-1 {maxRead} {minRead}");
		else
			_invVoltageCal[0] = 4.5 / (maxRead - minRead);

		maxRead = UTILS.ParseOrDef(Send(CMD_880.RV2CALG, "10"), 1);
		minRead = UTILS.ParseOrDef(Send(CMD_880.RV2CALS, "10"), 1);
		if (minRead == maxRead)
			MainWindowViewModel.LogErrorMessage($"{OwnerName} Calibration Error 2-10 {maxRead} {minRead}");
		else
			_invVoltageCal[1] = 0.45 / (maxRead - minRead);

		maxRead = UTILS.ParseOrDef(Send(CMD_880.RV2CALG, "100"), 1);
		minRead = UTILS.ParseOrDef(Send(CMD_880.RV2CALS, "100"), 1);
		if (minRead == maxRead)
			MainWindowViewModel.LogErrorMessage($"{OwnerName} Calibration Error 2-100 {maxRead} {minRead}");
		else
			_invVoltageCal[2] = 0.045 / (maxRead - minRead);

		_invVoltageCal[3] = _invVoltageCal[2] / 10.0;

		// Setup the required variables
		SendOk(CMD_880.STMODE, "I");
		SendOk(CMD_880.MEASURE, "0");
		Send(CMD_880.STATUS);
		Send(CMD_880.V1GAIN, "10");
		Send(CMD_880.V2GAIN, "10");
		Send(CMD_880.V1GAIN, "1");
		Send(CMD_880.V2GAIN, "1");

		// Get cal file and cal record state
		if (_is881)
		{
			_calDate = Send(0, "GCALD");
			try
			{
				if (File.Exists(CalFileName))
				{
					string json = File.ReadAllText(CalFileName);
					Cal881 = JsonSerializer.Deserialize<CalRecord>(json);

					// A cached file whose date differs from the device date is deleted, so the
					// record is rebuilt from the device.
					if (Cal881.CalDate != _calDate)
						File.Delete(CalFileName);
				}

				if (File.Exists(CalFileName))
					MainWindowViewModel.LogStatusMessage(OwnerName + " FRA Cal File Loaded " + CalFileName);
				else
				{
					// A zero download count makes DoWork call DownloadCal once per call, one cal
					// point each time, until CalCount points are held.
					Cal881.CalDownloadCount = 0;
					Cal881.CalDate = _calDate;
					int cc = UTILS.ParseOrDef(Send(0, "CTC"), 0);
					Cal881.CalCount = cc;
				}
			}
			catch (Exception ex)
			{
				MainWindowViewModel.LogErrorMessage(OwnerName + " FRA Cal File Error " + ex.Message);
				Cal881.CalDownloadCount = 0;
				Cal881.CalDate = _calDate;
				Cal881.CalCount = UTILS.ParseOrDef(Send(0, "CTC"), 0);
			}
		}

		// Start using the hardware
		Available = true;
		SaveMsgStatus();
		MainWindowViewModel.LogStatusMessage($"{OwnerName} {_messageID} Connected");
	}

	/// <summary>
	/// Performs periodic FRA measurement activities
	/// </summary>
	/// <param name="lastI">Actual Amps (rms)</param>
	/// <param name="lastE">Actual Volts (rms)</param>
	public void DoWork(long timeMS, double lastE, double lastI)
	{
		if (!Available)
			return;
		// While cal points are still downloading, no measurement step runs.
		if (DownloadCal())
			return;

		// Move to Idle if settle time from last measurement has passed
		if (_fRAState.MeasureStatus == E_FRAStatus.WaitForEnd && timeMS > _fRAState.SettleEndTimeMS)
		{
			_fRAState.MeasureStatus = E_FRAStatus.Idle;
			_fRAState.SettleBetweenTimeMS = timeMS + _timeBetweenPointsMS;
		}

		// Don't do anything yet if time between points has not passed
		if (_fRAState.MeasureStatus == E_FRAStatus.Idle && timeMS < _fRAState.SettleBetweenTimeMS)
			return;

		// Abort flag is set by 880/885 Sweep Clear command
		if (_fRAState.Abort)
		{
			_fRAState.Abort = false;
			// Any measurement in progress is stopped on the hardware. The state still ends in Idle
			// with the owner lock released.
			if (_fRAState.MeasureStatus == E_FRAStatus.MeasureHFR
				|| _fRAState.MeasureStatus == E_FRAStatus.MeasureSweep)
			{
				SendOk(CMD_880.MEASURE, "0");
				_fRAState.MeasureStatus = E_FRAStatus.WaitForEnd;
				_fRAState.SettleEndTimeMS = timeMS + _settleAfterMeasureMS;
				_fRAState.SettleBetweenTimeMS = timeMS + _timeBetweenPointsMS;
			}

			IsOwnerLocked = false;
			_fRAState.MeasureStatus = E_FRAStatus.Idle;
		}

		// FRA Measurement state machine
		switch (_fRAState.MeasureStatus)
		{
			case E_FRAStatus.WaitForHFR:
				// Have we settled?
				if (timeMS >= _fRAState.SettleStartTimeMS)
				{
					// Make sure the Mux/Gain states are changed
					string status = Send(CMD_880.STATUS);

					// Start Measurement if the hardware is ready
					if (status.Length >= 6 && status[1] == '0')
					{
						SendOk(CMD_880.MEASURE, "1");
						_fRAState.MeasureStatus = E_FRAStatus.MeasureHFR;
					}
				}
				break;

			case E_FRAStatus.MeasureHFR:
				// Keep track of the hardware state
				if (!UpdateStatus())
					if (_is881 ? ReadPoint881() : ReadPoint880())
					{
						// Update the next state
						_fRAState.RangeV1Min = 4;
						_fRAState.RangeV2Min = 4;
						_fRAState.ResultHFRPoint.CopyFrom(_fRAState.LastPoint);
						_fRAState.ResultHFRPoint.CopyToMux(_fRAState.MuxIndex);
						_fRAState.LastPoint.CopyToMux(_fRAState.MuxIndex);

						// No more Mux positions to measure, so the HFR point is done
						if (!NextMux(_fRAState.ResultHFRPoint, timeMS))
						{
							_fRAState.ResultHFRPoint.Updated = true;
							_fRAState.HFRNextTimeMS += _fRAState.HFRIntervalMS;

							// We shouldn't be falling behind but just in case
							if (_fRAState.HFRNextTimeMS < timeMS + 2000)
								_fRAState.HFRNextTimeMS = timeMS + 2000;
							_fRAState.MeasureStatus = E_FRAStatus.WaitForEnd;
							_fRAState.SettleEndTimeMS = timeMS + _settleAfterMeasureMS;
							IsOwnerLocked = false;
							_ = FSetZAtten(1);
						}
						else
						{
							_ = SetupPoint(_fRAState.SetHFRPoint, lastE, lastI);
							_fRAState.MeasureStatus = E_FRAStatus.WaitForHFR;
						}
					}
					else
					{
						// Continue measure, settle and measuring endState
						_ = SetupPoint(_fRAState.SetHFRPoint, lastE, lastI);
						_fRAState.MeasureStatus = E_FRAStatus.WaitForHFR;
					}
				break;

			case E_FRAStatus.WaitForSweep:
				// Have we settled?
				if (timeMS >= _fRAState.SettleStartTimeMS)
				{
					// Make sure the Mux/Gain states are changed
					string status = Send(CMD_880.STATUS);

					// Start Measurement if the hardware is ready
					if (status.Length >= 6 && status[1] == '0')
					{
						SendOk(CMD_880.MEASURE, "1");
						_fRAState.MeasureStatus = E_FRAStatus.MeasureSweep;
					}
				}
				break;

			case E_FRAStatus.MeasureSweep:
				// Keep track of the hardware state
				if (!UpdateStatus())
					if (_is881 ? ReadPoint881() : ReadPoint880())
					{
						// Update the next state
						_fRAState.RangeV1Min = 4;
						_fRAState.RangeV2Min = 4;
						_fRAState.ResultSweepPoint.CopyFrom(_fRAState.LastPoint);
						_fRAState.ResultSweepPoint.CopyToMux(_fRAState.MuxIndex);
						_fRAState.LastPoint.CopyToMux(_fRAState.MuxIndex);

						// No more Mux positions to measure
						if (!NextMux(_fRAState.ResultSweepPoint, timeMS))
						{
							// End of one sweep point because all the Mux Positions are done
							_sweepResultBuffer.Enqueue(_fRAState.ResultSweepPoint);
							// The queued point is handed over; the next one is measured into a new object.
							_fRAState.ResultSweepPoint = new FRA880Point();
							// This removes the point just finished. TryPeek below leaves the next
							// one queued until it is done, so a sweep clear also drops the point
							// in progress.
							_sweepAddBuffer.TryDequeue(out _);

							// This is where we decide about the next sweep point and continue or end
							if (_sweepAddBuffer.TryPeek(out _fRAState.SetSweepPoint))
							{
								_ = FirstMux(timeMS);
								_ = SetupPoint(_fRAState.SetSweepPoint, lastE, lastI);
								_fRAState.MeasureStatus = E_FRAStatus.WaitForSweep;
							}
							else
							{
								_fRAState.MeasureStatus = E_FRAStatus.WaitForEnd;
								_fRAState.SettleEndTimeMS = timeMS + _settleAfterMeasureMS;
								_fRAState.SettleBetweenTimeMS = timeMS + _timeBetweenPointsMS;
								IsOwnerLocked = false;
								_ = FSetZAtten(1);
							}
						}
						else
						{
							_ = SetupPoint(_fRAState.SetSweepPoint, lastE, lastI);
							_fRAState.MeasureStatus = E_FRAStatus.WaitForSweep;
						}
					}
					else
					{
						// Continue measure, settle and measuring endState
						_ = SetupPoint(_fRAState.SetSweepPoint, lastE, lastI);
						_fRAState.MeasureStatus = E_FRAStatus.WaitForSweep;
					}
				break;

			case E_FRAStatus.Idle:
				// Idle, but sweep point in the setping queue, so start sweep
				if (_usingSweeps && !_sweepAddBuffer.IsEmpty)
				{
					// When a sweep starts, the HFR result is zeroed and flagged, so clients do not
					// keep showing the old HFR value.
					_fRAState.ResultHFRPoint.Freq = 0;
					_fRAState.ResultHFRPoint.Z = Complex.Zero;
					_fRAState.ResultHFRPoint.Z1 = Complex.Zero;
					_fRAState.ResultHFRPoint.Z2 = Complex.Zero;
					for (int i = 0; i < 3; i++)
						_fRAState.ResultHFRPoint.CopyToMux(i);

					_fRAState.ResultHFRPoint.Updated = true;
					_fRAState.HFRNextTimeMS = timeMS + _fRAState.HFRIntervalMS;

					if (_sweepAddBuffer.TryPeek(out _fRAState.SetSweepPoint))
					{
						_ = FirstMux(timeMS);
						_ = SetupPoint(_fRAState.SetSweepPoint, lastE, lastI);
						_fRAState.MeasureStatus = E_FRAStatus.WaitForSweep;
						IsOwnerLocked = true;
					}
				}
				else if (_hFRApplyAmpCC && FLoadAllowsHFR())
				{
					// Idle, but time to do an HFR point
					if (timeMS > _fRAState.HFRNextTimeMS)
					{
						_ = FirstMux(timeMS);
						_ = SetupPoint(_fRAState.SetHFRPoint, lastE, lastI);
						_fRAState.MeasureStatus = E_FRAStatus.WaitForHFR;
						IsOwnerLocked = true;
					}
				}
				else
				{
					// Idle, reset HFR and wait for next point time or sweep data
					_fRAState.HFRNextTimeMS = timeMS + _fRAState.HFRIntervalMS;
					if (_fRAState.ResultHFRPoint.Freq != 0)
					{
						_fRAState.ResultHFRPoint.Freq = 0;
						_fRAState.ResultHFRPoint.Z = Complex.Zero;
						_fRAState.ResultHFRPoint.Z1 = Complex.Zero;
						_fRAState.ResultHFRPoint.Z2 = Complex.Zero;
						for (int i = 0; i < 3; i++)
							_fRAState.ResultHFRPoint.CopyToMux(i);
						_fRAState.ResultHFRPoint.Updated = true;
					}
				}
				break;

			default:
				break;
		}
		SaveMsgStatus();
		SaveMsgHFRPoint();
	}

	/// <summary>
	/// Decodes the 880F Status Response
	/// Short Version:  Z  07 0 1 000880     0 0 0000000000      0.0      0.0      0.0     0102   000.000  906*906m
	/// Long Version:   Z9904 0 1 000996 1 000601 0 0000000000      0.0      0.0      0.0     0102   000.000  906˚*906˚m 929x0929 100x0100 16100.6 0.29307532  
	/// </summary>
	/// <returns>True if the measurement is still in progress</returns>
	private bool UpdateStatus()
	{
		if (!Available)
			return false;

		// Fixed-position reply: characters 1, 3 and 5 are the measuring and Z1/Z2 overload flags.
		// The 6-character fields from 7 onward hold the V1 and V2 codes and their cal codes.
		string status = (_have10KOhmFilter) ? Send(CMD_880.STATUS, "1") : Send(CMD_880.STATUS);
		if (status.Length >= 6)
		{
			_fRAState.StatusMeasuring = (status[1] == '1');
			_fRAState.StatusZ1Overload = (status[3] == '1');
			_fRAState.StatusZ2Overload = (status[5] == '1');
		}

		// Keep the largest measured codes of V1 and V2 for the range decisions
		_fRAState.MaxCodeV1 = 0; _fRAState.MaxCodeV2=0;
		if (status.Length >= 34)
		{
			// Measure the maximum of the main measurement and the cal signals and store for both V1 and V2
			_fRAState.MaxCodeV1 = Math.Abs(UTILS.ParseOrDef(status.Substring(7, 6), 0));
			_fRAState.MaxCodeV2 = Math.Abs(UTILS.ParseOrDef(status.Substring(14, 6), 0));
			int code = Math.Abs(UTILS.ParseOrDef(status.Substring(21, 6), 0));
			if (code > _fRAState.MaxCodeV1)
				_fRAState.MaxCodeV1 = code;
			code = Math.Abs(UTILS.ParseOrDef(status.Substring(28, 6), 0));
			if (code > _fRAState.MaxCodeV2)
				_fRAState.MaxCodeV2 = code;
		}

		// Stop measure if overloaded while auto ranging
		if ((_fRAState.RangeV1Auto && _fRAState.StatusZ1Overload)
			|| (_fRAState.RangeV2Auto && _fRAState.StatusZ2Overload))
		{
			SendOk(CMD_880.MEASURE, "0");
			_fRAState.StatusMeasuring = false;
		}

		// Read FRA hardware says no more measuring
		return _fRAState.StatusMeasuring;
	}

	/// <summary>
	/// Gets the old hardware measurement point and updates the measurement decision about the next state.
	/// </summary>
	/// <returns> True if the next Mux point is available now</returns>
	private bool ReadPoint880()
	{
		// Get Measurement points
		double rangeCodeMag;
		Complex read1 = default;
		Complex read2 = default;
		string readF = Send(CMD_880.READF);
		if (readF.Length >= 27)
		{
			// Four 6-character signed fields with separators: V1 real and imaginary, then V2 real
			// and imaginary.
			read1 = new Complex(UTILS.ParseOrDef(readF.Substring(0, 6), 0), UTILS.ParseOrDef(readF.Substring(7, 6), 0));
			read2 = new Complex(UTILS.ParseOrDef(readF.Substring(14, 6), 0), UTILS.ParseOrDef(readF.Substring(21, 6), 0));
		}

		// Need this because we may need to do another measurement, so helps us know what measurement we measured
		_fRAState.LastPoint.CopyFrom(_fRAState.NextPoint);

		// If there was an overload try to adjust the range
		bool reLoopStatus = true;
		if (_fRAState.RangeV1Auto)
		{
			rangeCodeMag = read1.Magnitude;

			// Not measuring any more, below the min V1 range and
			// codes less than 1500 mean at the bottom of the current range
			if (!_fRAState.StatusMeasuring
				&& _fRAState.LastPoint.RangeV1 < _fRAState.RangeV1Min
				&& rangeCodeMag < 1500)
			{
				// Don't use this measurment, one range higher, measure again
				_fRAState.NextPoint.RangeV1 = _fRAState.LastPoint.RangeV1 + 1;
				reLoopStatus = false;
			}

			// Greater than use the current V1 range
			if (_fRAState.LastPoint.RangeV1 > 1)
				if (rangeCodeMag > 30000
					|| _fRAState.StatusZ1Overload)
				{
					// Don't use this measurement, one range lower, measure again
					_fRAState.NextPoint.RangeV1 = _fRAState.LastPoint.RangeV1 - 1;
					_fRAState.RangeV1Min = _fRAState.NextPoint.RangeV1;
					reLoopStatus = false;
				}
		}

		if (_fRAState.RangeV2Auto)
		{
			rangeCodeMag = read2.Magnitude;
			if (!_fRAState.StatusMeasuring
				&& _fRAState.LastPoint.RangeV2 < _fRAState.RangeV2Min
				&& rangeCodeMag < 1500)
			{
				_fRAState.NextPoint.RangeV2 = _fRAState.LastPoint.RangeV2 + 1;
				reLoopStatus = false;
			}

			if (_fRAState.LastPoint.RangeV2 > 1)
				if (rangeCodeMag > 30000
					|| _fRAState.StatusZ2Overload)
				{
					_fRAState.NextPoint.RangeV2 = _fRAState.LastPoint.RangeV2 - 1;
					_fRAState.RangeV2Min = _fRAState.NextPoint.RangeV2;
					reLoopStatus = false;
				}
		}

		// Redo a measurement if needed based on range measurements and decisions
		if (!reLoopStatus)
			return false;

		// Scale the readings with the range calibration
		int rangeIndexV1 = _fRAState.LastPoint.RangeV1 - 1;
		int rangeIndexV2 = _fRAState.LastPoint.RangeV2 - 1;
		// Raw code times calibration per code times the owner's scale. The calibration value is
		// zero if that range's calibration failed.
		_fRAState.LastPoint.Z1 = new Complex(
			read1.Real * _invFilterLevelCal[rangeIndexV1] * FScaleIToFRA(),
			read1.Imaginary * _invFilterLevelCal[rangeIndexV1] * FScaleIToFRA());
		_fRAState.LastPoint.Z2 = new Complex(
			read2.Real * _invVoltageCal[rangeIndexV2] * FScaleVToFRA(),
			read2.Imaginary * _invVoltageCal[rangeIndexV2] * FScaleVToFRA());
		if (_fRAState.LastPoint.Z1.Magnitude != 0)
			_fRAState.LastPoint.Z = Complex.Divide(_fRAState.LastPoint.Z2, _fRAState.LastPoint.Z1);
		else
			_fRAState.LastPoint.Z = Complex.Zero;
		// The amplitude is taken from the HFR result point, not from the point just read.
		_fRAState.LastPoint.Ampl = FLoadIsCC() ? _fRAState.ResultHFRPoint.AmplI : _fRAState.ResultHFRPoint.AmplMaxV;
		return true;
	}

	/// <summary> std 881b FRA reading of ReadF
	/// Gets 881B FRA hardware measurement point and updates the measurement decision about the next state
	/// </summary>
	/// <returns> True if  the next Mux point is available now</returns>
	private bool ReadPoint881()
	{
		// Get Measurement points, these will be adjusted by the calibration
		double rangeCodeMag;
		// A short reply is retried once. A second short reply is logged and treated as a repeat
		// measurement.
		string readF = Send(CMD_880.READF, "H");
		if (readF.Length < 47)
			readF = Send(CMD_880.READF, "H");
		if (readF.Length < 47)
		{
			MainWindowViewModel.LogErrorMessage(OwnerName + " FRA ReadF Error " + readF);
			return false;
		}

		// Four 11-character fields: V1 real and imaginary, then V2 real and imaginary.
		Complex read1 = new Complex(UTILS.ParseOrDef(readF.Substring(0, 11), 0), UTILS.ParseOrDef(readF.Substring(12, 11), 0));
		Complex read2 = new Complex(UTILS.ParseOrDef(readF.Substring(24, 11), 0), UTILS.ParseOrDef(readF.Substring(36, 11), 0));

		// Need this because we may need to do another measurement, so helps us know what measurement we measured
		_fRAState.LastPoint.CopyFrom(_fRAState.NextPoint);

		// Now make a decision about the range of the next measurement
		// AND doing another measurement now if needed
		bool reLoopStatus = true;
		if (_fRAState.RangeV1Auto)
		{
			rangeCodeMag = read1.Magnitude;

			// Not measuring any more, below the min V1 range and
			// codes less than 3276 means at the bottom of the current range
			if (!_fRAState.StatusMeasuring
				&& _fRAState.LastPoint.RangeV1 < _fRAState.RangeV1Min
				&& rangeCodeMag < 50000000
				&& _fRAState.MaxCodeV1 < 3276)
			{
				// Don't use this measurement, one range higher, measure again
				_fRAState.NextPoint.RangeV1 = _fRAState.LastPoint.RangeV1 + 1;
				reLoopStatus = false;
			}

			// Greater than use the current V1 range
			if (_fRAState.LastPoint.RangeV1 > 1)
				if (rangeCodeMag > 8000000000
					|| _fRAState.StatusZ1Overload)
				{
					// Don't use this measurement, one range lower, measure again
					_fRAState.NextPoint.RangeV1 = _fRAState.LastPoint.RangeV1 - 1;
					_fRAState.RangeV1Min = _fRAState.NextPoint.RangeV1;
					reLoopStatus = false;
				}
		}

		if (_fRAState.RangeV2Auto)
		{
			// Less than min V2 range already required to be reliable
			// try again one range higher
			rangeCodeMag = read2.Magnitude;
			if (!_fRAState.StatusMeasuring
				&& _fRAState.LastPoint.RangeV2 < _fRAState.RangeV2Min
				&& rangeCodeMag < 50000000)
			{
				_fRAState.NextPoint.RangeV2 = _fRAState.LastPoint.RangeV2 + 1;
				reLoopStatus = false;
			}

			if (_fRAState.LastPoint.RangeV2 > 1)
				if (rangeCodeMag > 8000000000
					|| _fRAState.StatusZ2Overload)
				{
					_fRAState.NextPoint.RangeV2 = _fRAState.LastPoint.RangeV2 - 1;
					_fRAState.RangeV2Min = _fRAState.NextPoint.RangeV2;
					reLoopStatus = false;
				}
		}

		// Redo the measurement due to range change
		if (!reLoopStatus)
			return false;

		// Fill in the overload info for WS query
		_fRAState.LastPoint.OverloadV1 = _fRAState.StatusZ1Overload;
		_fRAState.LastPoint.OverloadV2 = _fRAState.StatusZ2Overload;

		// Find the calibration point at or above this frequency
		int calIndex = 0;
		// The loop finds the first cal point at or above the measured frequency, capped at the
		// last cal point. Above the highest cal frequency, it interpolates between the last two.
		while (calIndex < Cal881.CalCount - 1
				&& _fRAState.LastPoint.Freq > Cal881.CalArray[calIndex].Freq)
			calIndex++;

		// First the V1 Measurement
		int rangeIndex = _fRAState.LastPoint.RangeV1 - 1;
		double mag;
		double moff;
		double poff;
		if (calIndex == 0)
		{
			// At the first cal point, use it for magnitude and offsets, and scale the phase offset
			mag = Cal881.CalArray[calIndex].V1[rangeIndex].Mag;
			moff = Cal881.CalArray[calIndex].V1[rangeIndex].MagOffset;
			// Below the first cal frequency, the phase offset scales with frequency. For example,
			// at half the first cal frequency, half of its offset is used.
			poff = Cal881.CalArray[calIndex].V1[rangeIndex].PhaseOffset * _fRAState.LastPoint.Freq / Cal881.CalArray[calIndex].Freq; // assume linear f dependence of phase
		}
		else
		{
			// Interpolate magnitude and offset on log(f), and the phase offset on f
			double fCoef = (Math.Log10(_fRAState.LastPoint.Freq) - Math.Log10(Cal881.CalArray[calIndex - 1].Freq))
					   / (Math.Log10(Cal881.CalArray[calIndex].Freq) - Math.Log10(Cal881.CalArray[calIndex - 1].Freq));
			mag = Cal881.CalArray[calIndex - 1].V1[rangeIndex].Mag
				  + (Cal881.CalArray[calIndex].V1[rangeIndex].Mag - Cal881.CalArray[calIndex - 1].V1[rangeIndex].Mag) * fCoef;
			moff = Cal881.CalArray[calIndex - 1].V1[rangeIndex].MagOffset
				   + (Cal881.CalArray[calIndex].V1[rangeIndex].MagOffset - Cal881.CalArray[calIndex - 1].V1[rangeIndex].MagOffset) * fCoef;

			// Linear in frequency: between 100 Hz and 1000 Hz, 550 Hz gives fCoef 0.5.
			fCoef = (_fRAState.LastPoint.Freq - Cal881.CalArray[calIndex - 1].Freq) / (Cal881.CalArray[calIndex].Freq - Cal881.CalArray[calIndex - 1].Freq);
			poff = Cal881.CalArray[calIndex - 1].V1[rangeIndex].PhaseOffset
				   + (Cal881.CalArray[calIndex].V1[rangeIndex].PhaseOffset - Cal881.CalArray[calIndex - 1].V1[rangeIndex].PhaseOffset) * fCoef;
		}

		// Apply the calibration to the measured magnitude and phase
		double measuredMag = read1.Magnitude;
		// The gain is applied first, then the offset is subtracted, then the owner's current
		// scale.
		measuredMag = measuredMag * mag - moff;
		measuredMag *= FScaleIToFRA();
		double phase = read1.Phase - poff;
		_fRAState.LastPoint.Z1 = Complex.FromPolarCoordinates(measuredMag, phase);

		// Do the same for V2
		rangeIndex = _fRAState.LastPoint.RangeV2 - 1;
		if (calIndex == 0)
		{
			mag = Cal881.CalArray[calIndex].V2[rangeIndex].Mag;
			moff = Cal881.CalArray[calIndex].V2[rangeIndex].MagOffset;
			poff = Cal881.CalArray[calIndex].V2[rangeIndex].PhaseOffset * _fRAState.LastPoint.Freq / Cal881.CalArray[calIndex].Freq; // assume linear f dependence of phase
		}
		else
		{
			double fCoef = (Math.Log10(_fRAState.LastPoint.Freq) - Math.Log10(Cal881.CalArray[calIndex - 1].Freq))
					   / (Math.Log10(Cal881.CalArray[calIndex].Freq) - Math.Log10(Cal881.CalArray[calIndex - 1].Freq));
			mag = Cal881.CalArray[calIndex - 1].V2[rangeIndex].Mag
				  + (Cal881.CalArray[calIndex].V2[rangeIndex].Mag - Cal881.CalArray[calIndex - 1].V2[rangeIndex].Mag) * fCoef;
			moff = Cal881.CalArray[calIndex - 1].V2[rangeIndex].MagOffset
				   + (Cal881.CalArray[calIndex].V2[rangeIndex].MagOffset - Cal881.CalArray[calIndex - 1].V2[rangeIndex].MagOffset) * fCoef;

			fCoef = (_fRAState.LastPoint.Freq - Cal881.CalArray[calIndex - 1].Freq) / (Cal881.CalArray[calIndex].Freq - Cal881.CalArray[calIndex - 1].Freq);
			poff = Cal881.CalArray[calIndex - 1].V2[rangeIndex].PhaseOffset
				   + (Cal881.CalArray[calIndex].V2[rangeIndex].PhaseOffset - Cal881.CalArray[calIndex - 1].V2[rangeIndex].PhaseOffset) * fCoef;
		}

		// Apply the calibration to the measured magnitude and phase
		measuredMag = read2.Magnitude;
		measuredMag = measuredMag * mag - moff;
		measuredMag *= FScaleVToFRA();
		phase = read2.Phase - poff;
		_fRAState.LastPoint.Z2 = Complex.FromPolarCoordinates(measuredMag, phase);

		// Z is V2 over V1. A zero V1 gives Z of zero instead of dividing by zero.
		if (_fRAState.LastPoint.Z1.Magnitude != 0)
			_fRAState.LastPoint.Z = Complex.Divide(_fRAState.LastPoint.Z2, _fRAState.LastPoint.Z1);
		else
			_fRAState.LastPoint.Z = Complex.Zero;
		_fRAState.LastPoint.Ampl = FLoadIsCC() ? _fRAState.ResultHFRPoint.AmplI : _fRAState.ResultHFRPoint.AmplMaxV;
		return true;
	}

	/// <summary>
	/// Attempts to set the first point in the measurement using the first enabled Mux and Gain Ranges
	/// </summary>
	/// <returns>True if a next point was set</returns>
	private bool FirstMux(long timeMS)
	{
		if (!Available)
			return false;

		// Start from the first Mux position
		_fRAState.MuxIndex = 0;

		// Find the next enabled Mux measurement
		while (_fRAState.MuxIndex < _fRAState.MuxUse.Length && !_fRAState.MuxUse[_fRAState.MuxIndex])
			_fRAState.MuxIndex++;

		// If none are enabled, return false
		if (_fRAState.MuxIndex == _fRAState.MuxUse.Length)
		{
			_fRAState.MuxIndex = 0;
			return false;
		}

		_fRAState.SettleStartTimeMS = timeMS + _settleBeforeMeasureMS;

		// A true return from FSetZMux means the mux actually changed, so the longer settle is
		// used.
		if (FSetZMux(_fRAState.MuxIndex))
			_fRAState.SettleStartTimeMS = timeMS + _settleAfterMuxMS;  // only add extra delay above mux settle if actually changing mux state

		// Restore the V2 range last used at this Mux position
		if (_fRAState.LastPoint.MuxRangeV2[_fRAState.MuxIndex] != _fRAState.LastPoint.RangeV2)
		{
			_fRAState.NextPoint.RangeV2 = _fRAState.LastPoint.MuxRangeV2[_fRAState.MuxIndex];
			// -1 marks the current V2 range as unknown, so a range restored from the mux history
			// counts as a change.
			_fRAState.LastPoint.RangeV2 = -1;
		}

		return true;
	}

	/// <summary>
	/// Attempts to set the next point in the measurement using the next Mux and Gain Ranges
	/// </summary>
	/// <returns>True if a next point was set</returns>
	private bool NextMux(FRA880Point point, long timeMS)
	{
		if (!Available)
			return false;

		int muxstart = _fRAState.MuxIndex;

		// Increment the mux index and clear the results of unused mux positions
		_fRAState.MuxIndex++;

		while (_fRAState.MuxIndex < _fRAState.MuxUse.Length && !_fRAState.MuxUse[_fRAState.MuxIndex])
		{
			point.MuxZ1[_fRAState.MuxIndex] = Complex.Zero;  point.MuxZ2[_fRAState.MuxIndex] = Complex.Zero;  point.MuxZ[_fRAState.MuxIndex] = Complex.Zero;
			_fRAState.MuxIndex++;
		}

		if (_fRAState.MuxIndex == _fRAState.MuxUse.Length)
		{
			_fRAState.MuxIndex = muxstart;
			return false;
		}

		_fRAState.SettleStartTimeMS = timeMS + _settleBeforeMeasureMS;

		if (FSetZMux(_fRAState.MuxIndex))
			_fRAState.SettleStartTimeMS = timeMS + _settleAfterMuxMS;  // only add extra delay above mux settle if actually changing mux state

		// Restore the V2 range last used at this Mux position
		if (_fRAState.LastPoint.MuxRangeV2[_fRAState.MuxIndex] != _fRAState.LastPoint.RangeV2)
		{
			_fRAState.NextPoint.RangeV2 = _fRAState.LastPoint.MuxRangeV2[_fRAState.MuxIndex];
			_fRAState.LastPoint.RangeV2 = -1;
		}

		return true;
	}

	/// <summary>
	/// Sends frequency, ranges, amplitude and integration for the next measurement. The results are
	/// kept in NextPoint.
	/// </summary>
	private bool SetupPoint(FRA880Point point, double lastE, double lastI)
	{
		if (!Available)
			return false;

		// Setup NEXT for hardware, NEXT refers to the NEXT measurement not the current measurement
		_fRAState.NextPoint.Freq = point.Freq; // set frequency from command 

		double newF = _fRAState.NextPoint.Freq;
		double multiplier = 0;
		if (_is881) // 881
		{
			// Limit the frequency and bring it to a 5 digit mantissa with a power of ten multiplier
			if (newF > 100000)
				newF = 100000;
			while (newF > 99999)
			{
				newF /= 10.0;
				multiplier++;
			}
			while (newF < 10000 && multiplier > -6)
			{
				// Higher resolution for lower frequencies using negative powers of 10
				newF *= 10.0;
				multiplier--;
			}
		}
		else // 880
		{
			// Limit the frequency and bring it to a 4 digit mantissa with a power of ten multiplier
			if (newF > 10000)
				newF = 10000;
			while (newF > 10000)
			{
				newF /= 10.0;
				multiplier++;
			}
			while (newF < 1000 && multiplier > -6)
			{
				// Higher resolution for lower frequencies using negative powers of 10
				newF *= 10.0;
				multiplier--;
			}
		}

		// Save for next point
		string plusOrSpace = (multiplier >= 0) ? "+" : "";
		string freq = $"{(int)Math.Round(newF):D5} {plusOrSpace}{multiplier}";
		SendOk(CMD_880.FREQ, freq);

		// Update RANGEV1 if there is new information
		if (point.RangeV1 > 0)
			_fRAState.NextPoint.RangeV1 = point.RangeV1; // set V1 range from the set command if suggested
		if (point.RangeV1 < 0 && _fRAState.RangeV1Min > Math.Abs(point.RangeV1))
			_fRAState.RangeV1Min = Math.Abs(point.RangeV1); // if V1 suggested range during auto is lower, update

		_fRAState.RangeV1Auto = point.RangeV1 <= 0;
		// Range 0 would index before the first range code, so it is raised to 1.
		if (_fRAState.NextPoint.RangeV1 == 0)
			_fRAState.NextPoint.RangeV1 = 1;
		if (_fRAState.NextPoint.RangeV1 > _fRAState.RangeV1Min)
			_fRAState.NextPoint.RangeV1 = _fRAState.RangeV1Min; // if there is a {known} lower limit global min use it
		Send(CMD_880.V1GAIN, _rangeCodes[_fRAState.NextPoint.RangeV1 - 1]);

		// Same for V2
		if (point.RangeV2 > 0)
			_fRAState.NextPoint.RangeV2 = point.RangeV2;
		if (point.RangeV2 < 0 && _fRAState.RangeV2Min > Math.Abs(point.RangeV2))
			_fRAState.RangeV2Min = Math.Abs(point.RangeV2);

		_fRAState.RangeV2Auto = point.RangeV2 <= 0;
		if (_fRAState.NextPoint.RangeV2 == 0)
			_fRAState.NextPoint.RangeV2 = 1;
		if (_fRAState.NextPoint.RangeV2 > _fRAState.RangeV2Min)
			_fRAState.NextPoint.RangeV2 = _fRAState.RangeV2Min; // if there is a {known} lower limit global min use it
		Send(CMD_880.V2GAIN, _rangeCodes[_fRAState.NextPoint.RangeV2 - 1]);

		// Compute the measurement amplitude as a percent of the measured current and convert to the FRA amplitude
		_fRAState.NextPoint.AmplMaxV = point.AmplMaxV;
		_fRAState.NextPoint.AmplPercent = point.AmplPercent;
		_fRAState.NextPoint.AmplMinI = point.AmplMinI;
		_fRAState.NextPoint.AmplMaxI = point.AmplMaxI;
		// For example, 10 % of 20 A gives 2 A, then clamped to the interval from AmplMinI to
		// AmplMaxI. The 1.414 factor below turns rms into peak.
		_fRAState.NextPoint.AmplI = _fRAState.NextPoint.AmplPercent * Math.Abs(lastI) / 100.0;
		if (_fRAState.NextPoint.AmplI < _fRAState.NextPoint.AmplMinI)
			_fRAState.NextPoint.AmplI = _fRAState.NextPoint.AmplMinI;
		if (_fRAState.NextPoint.AmplI > _fRAState.NextPoint.AmplMaxI)
			_fRAState.NextPoint.AmplI = _fRAState.NextPoint.AmplMaxI;

		if (FLoadIsCC()) // I control
			newF = FGetZAmplitudeI(_fRAState.NextPoint.AmplI * 1.414, _fRAState.NextPoint.Freq) * 1000.0;
		else // V control
			newF = (int)(FGetZAmplitudeV(_fRAState.NextPoint.AmplMaxV * 1.414, _fRAState.NextPoint.Freq) * 1000.0);

		// Above 40 the attenuator is removed. Otherwise the attenuator is used and the value is
		// scaled by 100 to keep resolution.
		if (newF > 40.0)
		{
			// if possible reduce atten to 0 and change scale factor
			FSetZAtten(0);
		}
		else
		{
			FSetZAtten(1);
			newF *= 100.0; // we are increasing atten to 40 and scale factor to 100
		}
		// The hardware amplitude is held in 1..4095.
		if (newF < 1) newF = 1; // avoid possible divide by 0 or negative values
		if (newF > 4095) newF = 4095; // max amplitude is 4095

		_fRAState.NextPoint.AmplmV = (int)newF;
		Send(CMD_880.AMP, $"{_fRAState.NextPoint.AmplmV}");

		// Compute the necessary integration cycles to measure the correct frequency in the correct time interval
		// Requested integration time times frequency is roughly the number of cycles of measurement
		_fRAState.NextPoint.IntegC = 1; // default to the smallest value which is fast but noisy
		double maxCycles = _is881 ? 1000000000 : 1000;
		if (point.IntegS > 0) // if there is a minimum integration time
		{
			// the units are Hz*s
			newF = point.IntegS * point.Freq;
			if (newF < 1) newF = 1;
			if (newF > maxCycles) newF = maxCycles;
			_fRAState.NextPoint.IntegC = (int)newF;
		}
		if (_fRAState.NextPoint.IntegC < point.IntegC) // absolute minimum integration cycles from the sweep set command
			_fRAState.NextPoint.IntegC = point.IntegC;

		// Compute the actual integration time based on the actual cycle count divided by the frequency
		_fRAState.NextPoint.IntegS = _fRAState.NextPoint.IntegC / _fRAState.NextPoint.Freq;
		Send(CMD_880.INTCYC, $"{_fRAState.NextPoint.IntegC}");

		return true;
	}
	#endregion Constructor

	#region Delegates
	public delegate double GetZAmplitudeI(double newAmp, double newFreq);
	public delegate double GetZAmplitudeV(double newAmp, double newFreq);
	public delegate bool LoadAllowsHFRDelegate();
	public delegate bool LoadIsCCDelegate();
	public delegate string OutIn485Delegate(string outs);
	public delegate double ScaleIToFRADelegate();
	public delegate double ScaleVToFRADelegate();
	public delegate bool SetZAttenDelegate(int aInt);
	public delegate bool SetZMuxDelegate(int aInt);
	#endregion Delegates

	#region Cal FRA Calibrate Routines
	/// <summary>
	/// Downloads one cal point per call across ranges 1..3. It writes the cache file once all
	/// points are held. Returns true while still downloading.
	/// </summary>
	private bool DownloadCal()
	{
		// See if there are any more downloads required to build the cal record
		if (Cal881.CalDownloadCount >= Cal881.CalCount)		return false;

		// Download the Cal constants for the cal point
		for (int i = 0; i < 3; i++)
		{
			Send(CMD_880.V1GAIN, _rangeCodes[i]);
			Send(CMD_880.V2GAIN, _rangeCodes[i]);

			// Get the frequency of the cal point at the first range only
			if (i == 0)
			{
				// Reply fields that fail to parse become 1.0.
				string[] got = Send(0, $"GCF {Cal881.CalDownloadCount}").Split(' ');
				double[] readGet = new double[got.Length];
				for (int ii = 0; ii < got.Length; ii++)
					readGet[ii] = UTILS.ParseOrDef(got[ii], 1.0);
				if (readGet.Length != 0)
					Cal881.CalArray[Cal881.CalDownloadCount].Freq = readGet[0];
			}

			// Get V1 Magnitude and Offsets for the frequencies and range arrays
			string[] gotP = Send(0, $"GCALP {Cal881.CalDownloadCount} 1").Split(' ');
			double[] readGetP = new double[gotP.Length];
			for (int ii = 0; ii < gotP.Length; ii++)
				readGetP[ii] = UTILS.ParseOrDef(gotP[ii], 1.0);
			if (readGetP.Length > 2)
			{
				// The device magnitude is multiplied by the fixed per-range factor, giving the
				// calibration value per code used by ReadPoint881.
				Cal881.CalArray[Cal881.CalDownloadCount].V1[i].Mag = _invFilterLevelMax[i] * readGetP[0];
				Cal881.CalArray[Cal881.CalDownloadCount].V1[i].PhaseOffset = readGetP[1];
				Cal881.CalArray[Cal881.CalDownloadCount].V1[i].MagOffset = readGetP[2];
			}

			// Repeat for V2
			gotP = Send(0, $"GCALP {Cal881.CalDownloadCount} 2").Split(' ');
			readGetP = new double[gotP.Length];
			for (int ii = 0; ii < gotP.Length; ii++)
				readGetP[ii] = UTILS.ParseOrDef(gotP[ii], 1.0);
			if (readGetP.Length > 2)
			{
				Cal881.CalArray[Cal881.CalDownloadCount].V2[i].Mag = _invFilterLevelMax[i] * readGetP[0];
				Cal881.CalArray[Cal881.CalDownloadCount].V2[i].PhaseOffset = readGetP[1];
				Cal881.CalArray[Cal881.CalDownloadCount].V2[i].MagOffset = readGetP[2];
			}
		}
		Cal881.CalDownloadCount++;

		// Write out the file because done now
		if (Cal881.CalDownloadCount == Cal881.CalCount)
		{
			try
			{
				File.WriteAllText(CalFileName, JsonSerializer.Serialize(Cal881));
				MainWindowViewModel.LogStatusMessage(OwnerName + " FRA Cal File Created " + CalFileName);
			}
			catch (Exception ex)
			{
				MainWindowViewModel.LogErrorMessage(OwnerName + " FRA Cal File Error " + ex.Message);
			}
			// The same gain toggle as the constructor, leaving both gains at 1 after the range
			// switching above.
			Send(CMD_880.V1GAIN, "10");
			Send(CMD_880.V2GAIN, "10");
			Send(CMD_880.V1GAIN, "1");
			Send(CMD_880.V2GAIN, "1");
		}

		return true; // true = staying busy
	}
	#endregion Cal FRA Calibrate Routines

	#region FRA Outputs (WS Transport)
	public E_FRAStatus GetStatus()
	{
		return _fRAState.MeasureStatus;
	}

	public void SaveMsgStatus()
	{
		lock (_status)
		{
			_status[0] = 0;
			_status[1] = Available ? 1 : 0;
			_status[2] = RomID;
			_status[3] = RomVersion / 100.0;
			_status[4] = _hFRApplyAmpCC ? 1 : 0;
			_status[5] = _usingSweeps ? 1 : 0;
			_status[6] = _fRAState.ResultHFRPoint.Updated ? 1 : 0;
			_status[7] = _sweepAddBuffer.Count;
			_status[8] = _sweepResultBuffer.Count;
		}
	}

	public string Get880Status()
	{
		lock (_status)
		{
			return JsonSerializer.Serialize(_status);
		}
	}

	/// <summary>
	/// Copies only a freshly updated HFR point, then clears the flag so the next one is copied only
	/// after a new result.
	/// </summary>
	public void SaveMsgHFRPoint()
	{
		if (_fRAState.ResultHFRPoint.Updated == false)
			return;

		lock (_hfr)
		{
			_hfr[0] = 0;
			_hfr[1] = (_fRAState.ResultHFRPoint.Updated) ? 1.0 : 0;
			_hfr[2] = _fRAState.ResultHFRPoint.Freq;
			_hfr[3] = _fRAState.ResultHFRPoint.Ampl;
			_hfr[4] = _fRAState.ResultHFRPoint.MuxZ1[0].Real;
			_hfr[5] = _fRAState.ResultHFRPoint.MuxZ1[0].Imaginary;
			_hfr[6] = _fRAState.ResultHFRPoint.MuxZ2[0].Real;
			_hfr[7] = _fRAState.ResultHFRPoint.MuxZ2[0].Imaginary;
			_hfr[8] = _fRAState.ResultHFRPoint.MuxZ[0].Real;
			_hfr[9] = _fRAState.ResultHFRPoint.MuxZ[0].Imaginary;
			_hfr[10] = _fRAState.ResultHFRPoint.MuxRangeV1[0];
			_hfr[11] = _fRAState.ResultHFRPoint.MuxRangeV2[0];
			_hfr[12] = _fRAState.ResultHFRPoint.MuxZ1[1].Real;
			_hfr[13] = _fRAState.ResultHFRPoint.MuxZ1[1].Imaginary;
			_hfr[14] = _fRAState.ResultHFRPoint.MuxZ2[1].Real;
			_hfr[15] = _fRAState.ResultHFRPoint.MuxZ2[1].Imaginary;
			_hfr[16] = _fRAState.ResultHFRPoint.MuxZ[1].Real;
			_hfr[17] = _fRAState.ResultHFRPoint.MuxZ[1].Imaginary;
			_hfr[18] = _fRAState.ResultHFRPoint.MuxRangeV1[1];
			_hfr[19] = _fRAState.ResultHFRPoint.MuxRangeV2[1];
			_hfr[20] = _fRAState.ResultHFRPoint.MuxZ1[2].Real;
			_hfr[21] = _fRAState.ResultHFRPoint.MuxZ1[2].Imaginary;
			_hfr[22] = _fRAState.ResultHFRPoint.MuxZ2[2].Real;
			_hfr[23] = _fRAState.ResultHFRPoint.MuxZ2[2].Imaginary;
			_hfr[24] = _fRAState.ResultHFRPoint.MuxZ[2].Real;
			_hfr[25] = _fRAState.ResultHFRPoint.MuxZ[2].Imaginary;
			_hfr[26] = _fRAState.ResultHFRPoint.MuxRangeV1[2];
			_hfr[27] = _fRAState.ResultHFRPoint.MuxRangeV2[2];
			_fRAState.ResultHFRPoint.Updated = false;
		}
	}

	public string Get880HFRPoint()
	{
		lock (_hfr)
		{
			string s = JsonSerializer.Serialize(_hfr);
			// Slot 1 is cleared after serializing, so a second read reports the same point as not
			// new.
			_hfr[1] = 0;
			return s;
		}
	}

	public string Get880SweepPoint()
	{
		int available = _sweepResultBuffer.Count;
		if (available > 0)
		{
			if (_sweepResultBuffer.TryDequeue(out FRA880Point thisPoint))
			{
				// This count includes the point being returned. An empty buffer returns all zeros.
				_sweep[1] = available;
				_sweep[2] = thisPoint.Freq;
				_sweep[3] = thisPoint.Ampl;
				_sweep[4] = thisPoint.MuxZ1[0].Real;
				_sweep[5] = thisPoint.MuxZ1[0].Imaginary;
				_sweep[6] = thisPoint.MuxZ2[0].Real;
				_sweep[7] = thisPoint.MuxZ2[0].Imaginary;
				_sweep[8] = thisPoint.MuxZ[0].Real;
				_sweep[9] = thisPoint.MuxZ[0].Imaginary;
				_sweep[10] = thisPoint.MuxRangeV1[0];
				_sweep[11] = thisPoint.MuxRangeV2[0];
				_sweep[12] = thisPoint.MuxZ1[1].Real;
				_sweep[13] = thisPoint.MuxZ1[1].Imaginary;
				_sweep[14] = thisPoint.MuxZ2[1].Real;
				_sweep[15] = thisPoint.MuxZ2[1].Imaginary;
				_sweep[16] = thisPoint.MuxZ[1].Real;
				_sweep[17] = thisPoint.MuxZ[1].Imaginary;
				_sweep[18] = thisPoint.MuxRangeV1[1];
				_sweep[19] = thisPoint.MuxRangeV2[1];
				_sweep[20] = thisPoint.MuxZ1[2].Real;
				_sweep[21] = thisPoint.MuxZ1[2].Imaginary;
				_sweep[22] = thisPoint.MuxZ2[2].Real;
				_sweep[23] = thisPoint.MuxZ2[2].Imaginary;
				_sweep[24] = thisPoint.MuxZ[2].Real;
				_sweep[25] = thisPoint.MuxZ[2].Imaginary;
				_sweep[26] = thisPoint.MuxRangeV1[2];
				_sweep[27] = thisPoint.MuxRangeV2[2];
				_sweep[28] = thisPoint.OverloadV1 ? 1 : 0;
				_sweep[29] = thisPoint.OverloadV2 ? 1 : 0;
			}
			else
				Array.Clear(_sweep);
		}
		else
			Array.Clear(_sweep);

		SaveMsgStatus();
		return JsonSerializer.Serialize(_sweep);
	}
	#endregion FRA Outputs (WS Transport)

	#region FRA Inputs (WS Transport)
	public void Set880HFR(MsgSet880HFR msg)
	{
		_fRAState.SetHFRPoint.Freq = msg.Frequency;
		// The enable flag below tests the raw message frequency, not this clamped value.
		if (_fRAState.SetHFRPoint.Freq < 0.001) _fRAState.SetHFRPoint.Freq = 0.001;
		if (_fRAState.SetHFRPoint.Freq > 100000) _fRAState.SetHFRPoint.Freq = 100000;
		_fRAState.SetHFRPoint.AmplPercent = msg.AmplPercent;
		if (_fRAState.SetHFRPoint.AmplPercent < 0) _fRAState.SetHFRPoint.AmplPercent = 0;
		if (_fRAState.SetHFRPoint.AmplPercent > 100) _fRAState.SetHFRPoint.AmplPercent = 100;
		_fRAState.SetHFRPoint.AmplMinI = msg.AmplMinI;
		_fRAState.SetHFRPoint.AmplMaxI = msg.AmplMaxI;
		_fRAState.SetHFRPoint.AmplMaxV = msg.AmplMaxV;
		_fRAState.SetHFRPoint.IntegS = msg.IntegS;
		_fRAState.SetHFRPoint.IntegC = msg.IntegC;
		if (_fRAState.SetHFRPoint.IntegC < 1) _fRAState.SetHFRPoint.IntegC = 1;
		_fRAState.SetHFRPoint.RangeV1 = ClampRange(msg.RangeV1);
		_fRAState.SetHFRPoint.RangeV2 = ClampRange(msg.RangeV2);
		_fRAState.HFRIntervalMS = (long)(msg.IntervalS * 1000);
		// HFR is enabled only with a positive frequency and a positive interval.
		_hFRApplyAmpCC = (msg.Frequency > 0 && msg.IntervalS > 0);
	}

	public void Set880SweepClear()
	{
		_sweepAddBuffer.Clear();
		_sweepResultBuffer.Clear();
		_fRAState.Abort = true;
	}

	public void Set880SweepAdd(MsgSet880SweepAdd msg)
	{
		FRA880Point madd = new()
		{
			Freq = msg.Frequency,
			AmplPercent = msg.AmplPercent,
			AmplMinI = msg.AmplMinI,
			AmplMaxI = msg.AmplMaxI,
			AmplMaxV = msg.AmplMaxV,
			IntegS = msg.IntegS,
			IntegC = msg.IntegC,
			RangeV1 = ClampRange(msg.RangeV1),
			RangeV2 = ClampRange(msg.RangeV2)
		};

		_sweepAddBuffer.Enqueue(madd);
	}

	public void Set880_885SweepAdd(MsgSet880_885SweepAdd msg)
	{
		FRA880Point madd = new()
		{
			Freq = msg.Frequency,
			AmplPercent = msg.AmplPercent,
			AmplMinI = msg.AmplMinI,
			AmplMaxI = msg.AmplMaxI,
			AmplMaxV = msg.AmplMaxV,
			IntegS = msg.IntegS,
			IntegC = msg.IntegC,
			RangeV1 = ClampRange(msg.RangeV1),
			RangeV2 = ClampRange(msg.RangeV2)
		};

		_sweepAddBuffer.Enqueue(madd);
	}

	public void Set880SweepMode(MsgSet880SweepMode msg)
	{
		_usingSweeps = (msg.NewMode == 1);
	}

	public void Set880_885SweepMode(MsgSet880_885SweepMode msg)
	{
		_usingSweeps = (msg.NewMode == 1);
	}

	public void Set880Mux(MsgSet880Mux msg)
	{
		_fRAState.MuxUse[0] = msg.UseMain == 1;
		_fRAState.MuxUse[1] = msg.UseRef1 == 1;
		_fRAState.MuxUse[2] = msg.UseRef2 == 1;
	}
	#endregion FRA Inputs (WS Transport)

	#region Utilities
	/// <summary>
	/// Keeps ranges within ±4. The sign carries the fixed-or-auto meaning used in SetupPoint.
	/// </summary>
	private int ClampRange(int range)
	{
		return Math.Clamp(range, -_rangeCodes.Length, _rangeCodes.Length);
	}

	/// <summary>
	/// Command 0 sends str as-is after "Z" and the two-digit address, for example "Z01GCALD".
	/// Returns null when there is no link or the address is not positive.
	/// </summary>
	private string Send(CMD_880 cmd, string str = "")
	{
		if (FOutIn485 is null || Address <= 0)
			return null;

		string outS = (cmd == 0)
			? $"Z{Address:D2}{str}"
			: (str.Length == 0)
				? $"Z{Address:D2}{(char)cmd}"
				: $"Z{Address:D2}{(char)cmd} {str}";
		_deltaTimer.Reset();
		string resp = FOutIn485(outS + "\r").Trim('\r');
		string prefix = (cmd == 0) ? "" : ((char)cmd + " ");
		if (resp == "I" || resp == "E" || resp == "B")
			MainWindowViewModel.LogErrorMessage($"{OwnerName} FRA OutIn {prefix}{outS} {resp}");
		MainWindowViewModel.LogErrorMessageIf($"{OwnerName} FRA OutIn {_deltaTimer.DeltaMS}{prefix}{outS} {resp}");
		return resp;
	}

	private void SendOk(CMD_880 cmd, string str = "")
	{
		if (FOutIn485 is null || Address <= 0)
			return;

		string outS = $"Z{Address:D2}{(char)cmd} {str}";
		_deltaTimer.Reset();
		string resp = FOutIn485(outS + "\r").Trim('\r');
		string prefix = (cmd == 0) ? "" : ((char)cmd + " ");
		// Only "A" or "-999" count as accepted. Any other reply is logged as an error.
		if (resp != "A" && resp != "-999")
			MainWindowViewModel.LogErrorMessage($"{OwnerName} FRA OutOk {prefix}{outS} {resp}");
		MainWindowViewModel.LogErrorMessageIf($"{OwnerName} FRA OutOk {_deltaTimer.DeltaMS}{prefix}{outS} {resp}");
	}
	#endregion Utilities
}
