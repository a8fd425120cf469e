/*
 * Single shared holder of instrument-wide data: parameter limits for load, PSTAT and PS modes,
 * options, the acquisition object and the history buffer. The lone instance is created by the
 * static initializer, and GetInstance and GetOptions return it. The private constructor sets every
 * limit, picks a writable data directory, and only then builds the options from that directory and
 * sizes the history buffer from those options. HBAddDataPoint and HBClear pass straight through to
 * the buffer, and IncrMyVar guards its counter with a static lock.
 */
using System.IO;
using System.Security.AccessControl;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

/* Structures used to store instrument specific info */

namespace FuelCell5.Models;

public sealed class InstrInfo
{
    /// <summary>
    /// Static shortcut to the options of the shared instance.
    /// </summary>
    public static InstrInfoOptions GetOptions => _instance.InstrInfoOptions;
    public InstrInfoOptions InstrInfoOptions;
    public AcquireClass Acquire;

    /* Load mode limits. */
    public ParamLimits<double> LoadRateI;
    public ParamLimits<double> LoadRateINeg;
    public ParamLimits<double> LoadRateIRange;
    public ParamLimits<double> LoadRateE;
    public ParamLimits<double> LoadRateENeg;
    public ParamLimits<double> LoadRateP;
    public ParamLimits<double> LoadRatePNeg;
    public ParamLimits<double> LoadRateInterval;
    public ParamLimits<double> LoadZFreq;

    /* PSTAT mode limits. */
    public ParamLimits<double> PstatRateI;
    public ParamLimits<double> PstatRateE;
    public ParamLimits<double> PstatRateP;
    public ParamLimits<double> PstatRateInterval;
    public ParamLimits<double> PstatZFreq;

    /* PS mode limits. */
    public ParamLimits<double> PSRateI;
    public ParamLimits<double> PSRateINeg;
    public ParamLimits<double> PSRateE;
    public ParamLimits<double> PSRateENeg;
    public ParamLimits<double> PSRateP;
    public ParamLimits<double> PSRatePNeg;
    public ParamLimits<double> PSRateInterval;

    /* Other limits. */
    public ParamLimits<double> RateCellTemp;
    public ParamLimits<double> RateAnodeTemp;
    public ParamLimits<double> RateCathodeTemp;

    public HistoryBuffer historyBuffer;

    /// <summary>
    /// Increment it only through IncrMyVar so updates from several threads are not lost.
    /// </summary>
    public int myVar;

    /* Increments myVar in a multi-thread safe manner.  */
    public void IncrMyVar()
    {
        lock (myVarLock)
        {
            myVar++;
        }
    }

    /* -------------------------------------------------- */

    private InstrInfo()
    {
        // Counts constructor runs; with one static instance it ends at 1.
        _instanceCount++;
        LoadRateI = new(0.0, ">=", 10.0, "<=");
        // Each Neg limit mirrors the max of its positive limit: LoadRateI max 10 gives -10 to 10.
        LoadRateINeg = new(-LoadRateI.MaxVal, ">=", LoadRateI.MaxVal, "<=");
        LoadRateIRange = new(0.0, ">=", 10.0, "<=");
        LoadRateE = new(-20.0, ">=", 20.0, "<=");
        LoadRateENeg = new(-LoadRateE.MaxVal, ">=", LoadRateE.MaxVal, "<=");
        LoadRateP = new(0.0, ">=", 100.0, "<=");
        LoadRatePNeg = new(-LoadRateP.MaxVal, ">=", LoadRateP.MaxVal, "<=");
        LoadRateInterval = new(0.1, ">=", 1000000.0, "<=");
        LoadZFreq = new(0.001, ">=", 20000.0, "<=");
        PstatRateI = new(-2.0, ">=", 2.0, "<=");
        PstatRateE = new(-5.0, ">=", 5.0, "<=");
        PstatRateP = new(-10.0, ">=", 10.0, "<=");
        PstatRateInterval = new(0.01, ">=", 1000000.0, "<=");
        PstatZFreq = new(0.001, ">=", 40000, "<=");
        PSRateI = new(0.0, ">=", 65.0, "<=");
        PSRateINeg = new(-PSRateI.MaxVal, ">=", PSRateI.MaxVal, "<=");
        PSRateE = new(0.0, ">=", 5.0, "<=");
        PSRateENeg = new(-PSRateE.MaxVal, ">=", PSRateE.MaxVal, "<=");
        PSRateP = new(0.0, ">=", 100.0, "<=");
        PSRatePNeg = new(-PSRateP.MaxVal, ">=", PSRateP.MaxVal, "<=");
        PSRateInterval = new(1.0, ">=", 1000000.0, "<=");
        RateCellTemp = new(-100.0, ">=", 2000.0, "<=");
        RateAnodeTemp = new(-10.0, ">=", 200.0, "<=");
        RateCathodeTemp = new(-10.0, ">=", 200.0, "<=");

        // The working directory is used if any Allow rule grants write data. Otherwise
        // C:\FuelCell5 is used if it exists; if not, a warning is shown and the process exits with
        // code 1.
        string dataDirPath = Directory.GetCurrentDirectory();
        if (!DirectoryHasWritePermissions(dataDirPath))
        {
            if (!Path.Exists(@"C:\FuelCell5"))
            {
                MsgUtils.WarnBox("The 'Start in' location for the FuelCell5 shortcut is not set correctly.\nCreate the folder '" + dataDirPath + "' or change the 'Start in' location and try again.", "Invalid Folder");
                Environment.Exit(1);
            }

            dataDirPath = @"C:\FuelCell5";
        }

        InstrInfoOptions = new(dataDirPath);
        Acquire = new();
        // One column per E_DataType value, as given by its Count member.
        historyBuffer = new(InstrInfoOptions.HistoryBufferSize, (int)E_DataType.Count);
    }

    /* -------------------------------------------------- */

    bool DirectoryHasWritePermissions(string directoryPath)
    {
        // Returns true as soon as any Allow rule granting write data rights is found for any
        // account. Any exception while reading the ACL counts as no permission.
        bool hasWritePermissions = false;

        try
        {
            DirectoryInfo folderInfo = new(directoryPath);
            FileSystemSecurity folderAcc = folderInfo.GetAccessControl();
            // Both explicit and inherited rules are read, with accounts resolved as NTAccount
            // names.
            AuthorizationRuleCollection accessRules = folderAcc.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));

            foreach (FileSystemAccessRule rule in accessRules)
            {
                // Bitwise test, so a rule granting WriteData among other rights also counts.
                if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & FileSystemRights.WriteData) != 0)
                {
                    hasWritePermissions = true;
                    break;
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            hasWritePermissions = false;
        }
        catch (Exception)
        {
            hasWritePermissions = false;
        }

        return hasWritePermissions;
    }

    /* -------------------------------------------------- */

    public void HBAddDataPoint(DataPoint dp, eHistoryBufferType hbt)
    {
        // The buffer type selects which of the history buffers receives the point.
        historyBuffer.AddDataPoint(dp, hbt);
    }

    /* -------------------------------------------------- */

    public void HBClear(eHistoryBufferType hbt)
    {
        // Clears only the buffer of the given type.
        historyBuffer.Clear(hbt);
    }

    /* -------------------------------------------------- */

    private static int _instanceCount = 0;
    public static InstrInfo GetInstance { get => _instance; }

    /* A private instace of InstrInfo. */
    private static readonly InstrInfo _instance = new();

    /* An object used to lock myVar. */
    private static readonly object myVarLock = new();
}
