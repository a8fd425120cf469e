/*
 * Holds the per-unit state for an FRA measuring point: the delegates through which the owner
 * supplies bus I/O, scaling, attenuation and mux control, the calibration data, and the timing
 * constants used by the measurement state machine. The status and HFR arrays are written by the
 * polling loop and read as JSON under locks on the arrays themselves. Sweep set points and sweep
 * results pass between threads through two concurrent queues.
 */
using System.Collections.Concurrent;

namespace ExeServer;

/// <summary>
/// 881 FRA hardware class.
/// </summary>
public partial class FRA880
{
	#region Fields
	public int Address = 1;
	public string OwnerName = string.Empty;
	public E_FraType FRAType = E_FraType.None;
	public bool IsOwnerLocked;

	#region Owner Delegates

	/// <summary>
	/// Every Send and SendOk goes through this delegate. If it is null, or Address is not positive,
	/// they return without contacting the hardware.
	/// </summary>
	public OutIn485Delegate FOutIn485;
	public ScaleIToFRADelegate FScaleIToFRA;
	public ScaleVToFRADelegate FScaleVToFRA;
	public SetZAttenDelegate FSetZAtten;
	public SetZMuxDelegate FSetZMux;
	public GetZAmplitudeI FGetZAmplitudeI;
	public GetZAmplitudeV FGetZAmplitudeV;
	public LoadAllowsHFRDelegate FLoadAllowsHFR;
	public LoadIsCCDelegate FLoadIsCC;

	#endregion Owner Delegates

	#region Calibration Info

	public string CalFileName = string.Empty;
	public CalRecord Cal881 = new();

	#endregion Calibration Info

	#region Status Messages

	/// <summary>
	/// Goes true when the FRA hardware has been connected.  Should never go back to false.
	/// </summary>
	public bool Available = false;

	private readonly double[] _status = new double[20];
	public int RomVersion { get; private set; } = 0;
	public int RomID { get; private set; } = 0;
	private bool _usingSweeps = false;
	private bool _hFRApplyAmpCC = false;
	private readonly bool _is881 = false;
	private readonly bool _have10KOhmFilter = false;
	private readonly string _messageID;

	#endregion Status Messages

	#region HFR Results

	/// <summary>
	/// Only indices 0–27 are written. Index 1 is the updated flag, which Get880HFRPoint clears
	/// after serializing.
	/// </summary>
	private readonly double[] _hfr = new double[30];

	#endregion HFR Results

	#region Sweep Results

	private readonly double[] _sweep = new double[30];
	/// <summary>
	/// The head of this queue is the sweep point being measured. It is dequeued only after all
	/// enabled mux positions have been measured.
	/// </summary>
	private readonly ConcurrentQueue<FRA880Point> _sweepAddBuffer = new();
	private readonly ConcurrentQueue<FRA880Point> _sweepResultBuffer = new();

	#endregion Sweep Results

	#region FRA Operational Variables

	private readonly string _calDate = "";
	private readonly FRAState _fRAState = new();
	private readonly DeltaTimer _deltaTimer = new();
	private static readonly long _settleBeforeMeasureMS = 200;
	private static readonly long _settleAfterMeasureMS = 300;
	private static readonly long _settleAfterMuxMS = 300;
	private static readonly long _timeBetweenPointsMS = 3000;

	#endregion FRA Operational Variables

	#region Cal Variables and Constants

	/// <summary>
	/// A range of 1–4 selects the gain code at index range−1. ClampRange limits requested ranges to
	/// ±4.
	/// </summary>
	private readonly string[] _rangeCodes = { "1", "10", "100", "1000" };
	private readonly double[] _invFilterLevelMax = new double[] { 9.032501579892059E-09, 9.032501579892059E-10, 9.032501579892058E-11, 9.032501579892058E-12 };
	/// <summary>
	/// Index 3 is index 2 divided by 10, because it is not read from the hardware.
	/// </summary>
	private readonly double[] _invFilterLevelCal = new double[4];
	private readonly double[] _invVoltageCal = new double[4];
	#endregion Cal Variables and Constants

	#endregion Fields
}
