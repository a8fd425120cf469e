/*
 * Builds a tab-separated data file from a list of chosen measurement points: lines are queued in
 * fHeader and passed on by saveToFile. SetPoints should come first, because prepHeader reads
 * PointsUsed and fDateTime. SetFile then picks the output name from the Rp list and save mode and
 * queues a header for a new file. AddPoints turns each DataPoint into one row, and SetCycle moves
 * to the next "_CycleNNN" file or pauses writing. The row count, column count and column labels
 * all come from PointsUsed.
 */
using JalteMex;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FuelCell5.Models
{
    public partial class DataFile
    {
        private string fFileName = "";
        public string FileName { get { return fFileName; } }

        /// <summary>
        /// Stamps fDateTime now, so the header's Time and DateTime lines show when the point list
        /// was set. Until this runs they show DateTime.MinValue.
        /// </summary>
        public void SetPoints(List<Point> aPoints)
        {
            PointsUsed = aPoints;
            fDateTime = DateTime.Now;
        }

        public List<Point> PointsUsed = new();

        private string fExptHeader = "";

        public bool SetFile(string aFileName, bool aAppend, eSaveType aSaveMultiple, int aSaveNth, List<int> aRpList, string aExpHeader)
        {
            // Flushes whatever is still queued for the previous file before the name and counters
            // are reset.
            saveToFile();
            fExptHeader = aExpHeader;
            fLastSavedPoints = 0;
            fLastSavedTimeMS = 0;
            string nameExt = "";
            if (aSaveMultiple == eSaveType.Separate || aSaveMultiple == eSaveType.Cycle)
            {
                foreach (var rp in aRpList)
                {
                    string rpName = rp.ToString();
                    // Zero-pads each value to three digits, so Rp 2 and 15 give "_Rp002_Rp015".
                    while (rpName.Length < 3)
                        rpName = "0" + rpName;
                    nameExt = nameExt + "_Rp" + rpName;
                }
            }
            // Every new file starts at cycle 1 with writing enabled, so the first Cycle-mode name
            // ends "_Cycle001".
            fCycle = 1;
            fCycleValue = true;
            if (aSaveMultiple == eSaveType.Cycle)
            {
                string cycleName = fCycle.ToString();
                while (cycleName.Length < 3)
                    cycleName = "0" + cycleName;
                nameExt = nameExt + "_Cycle" + cycleName;
            }

            string lPathStr = Path.GetDirectoryName(aFileName) ?? Directory.GetCurrentDirectory();
            string lFileName = Path.GetFileNameWithoutExtension(aFileName);
            string lExtension = Path.GetExtension(aFileName);
            if (lFileName == "")
            {
                fFileName = "";
                return false;
            }
            string lOutFileName = Path.Combine(lPathStr, lFileName + nameExt + lExtension);
            // With aSaveNth 5, a last Rp of 7 gives 7 % 5 = 2 and blanks the name, so this run
            // returns false and nothing is written. A last Rp of 10 keeps the file.
            if (aRpList.Count > 0 && aSaveNth > 0 && aRpList.Last() > 1 && aRpList.Last() % aSaveNth != 0)
                lOutFileName = "";
            bool lMustAppend = aAppend;
            // Later Rp steps always append to the file the first step created, whatever aAppend
            // says.
            if (aRpList.Count > 1)
                lMustAppend = true;
            if (aRpList.Count > 0 && aRpList.Last() > 1)
                lMustAppend = true;
            if (lOutFileName != fFileName)
                fHeader.Clear();
            fFileName = lOutFileName;
            if (File.Exists(fFileName) && !lMustAppend)
                File.Delete(fFileName);
            if (fFileName == "")
                return false;
            // An existing file being appended to already has its header, so none is queued.
            if (File.Exists(fFileName))
                return true;
            prepHeader();
            return saveToFile();
        }

        private void prepHeader()
        {
            fHeader.Clear();
            fHeader.Add($"FUELCELL DATA");
            fHeader.Add($"Format: FuelCell5");
            fHeader.Add($"Time: \"{fDateTime}\"");
            fHeader.Add($"DateTime: {fDateTime.ToOADate()}");
            if (fExptHeader != "")
                fHeader.Add(fExptHeader);
            fHeader.Add($"SoftwareInfo: \"{InstrInfo.GetOptions.SoftwareInfo}\"");
            fHeader.Add($"HardwareInfo: \"{InstrInfo.GetOptions.HardwareInfo}\"");
            // The count includes the leading time column. Three points give 4, with DataColumn1 as
            // time and DataColumn2 to 4 holding each point's numeric DataType.
            fHeader.Add($"DataColumnCount: {PointsUsed.Count + 1}");
            string line1 = $"Time (Sec)";
            fHeader.Add($"DataColumn1: 0");
            int jj = 1;
            foreach (var item in PointsUsed)
            {
                if (line1 != "") line1 += "\t";
                line1 += $"{item.FileLabel}";
                jj++;
                int lType = Convert.ToInt32(item.DataType);
                fHeader.Add($"DataColumn{jj}: {lType}");
            }
            fHeader.Add(line1);
            fHeader.Add($"End Comments");
        }

        public void SetCycle(bool useCycle)
        {
            if (useCycle)
            {
                saveToFile();
                // Only names containing "_Cycle" are renumbered, e.g. "run_Cycle001.txt" becomes
                // "run_Cycle002.txt". Other names keep the same file, which then usually exists
                // and gets no new header.
                fCycle++;
                fCycleValue = true;
                fHeader.Clear();
                string lPathStr = Path.GetDirectoryName(fFileName) ?? Directory.GetCurrentDirectory();
                string lFileName = Path.GetFileNameWithoutExtension(fFileName);
                string lExtension = Path.GetExtension(fFileName);
                int jj = lFileName.LastIndexOf("_Cycle");
                if (jj > 0)
                {
                    lFileName = lFileName.Substring(0, jj);
                    string cycleName = fCycle.ToString();
                    while (cycleName.Length < 3)
                        cycleName = "0" + cycleName;
                    lFileName = lFileName + "_Cycle" + cycleName;
                    fFileName = Path.Combine(lPathStr, lFileName + lExtension);
                }


                if (File.Exists(fFileName))
                {
                    return;
                }
                prepHeader();
                saveToFile();
            }
            else
            {
                // Clears the gate that AddPoints checks, so rows are dropped until SetCycle(true)
                // or SetFile runs.
                fCycleValue = false;
            }
        }

        public bool AddPoints(List<DataPoint> dataPoints)
        {
            if (fFileName == "")
                return false;
            if (!fCycleValue)
                return false;
            string lLine = "";
            foreach (var item in dataPoints)
            {
                // The time column is rounded to two decimals with invariant culture, e.g. 12.345
                // becomes "12.35".
                lLine = item.DataArray[(int)E_DataType.TSecond].ToString("0.##", CultureInfo.InvariantCulture);
                foreach (var iPoint in PointsUsed)
                {
                    if (lLine != "") lLine += "\t";
                    if ((E_DataType)iPoint.DataType == E_DataType.CtrlDateTime)
                        lLine += item.DataArray[Convert.ToInt32(iPoint.DataType)].ToString("0.#######", CultureInfo.InvariantCulture);
                    else
                        lLine += Convert.ToSingle(item.DataArray[Convert.ToInt32(iPoint.DataType)]).ToString(CultureInfo.InvariantCulture);
                }
                fHeader.Add(lLine);
            }
            long nowMS = JalteMex.Utils.MathUtils.UtcNowMS();
            // Throttles saves to at most one per fLastSavedDiffMS. Rows added in between stay
            // queued and the method returns true. SetFile resets the timestamp to 0, so the first
            // batch saves at once.
            if (nowMS > fLastSavedTimeMS)
            {
                fLastSavedTimeMS = nowMS + fLastSavedDiffMS;
                return saveToFile();
            }
            return true;
        }

        private long fLastSavedPoints;
        private long fLastSavedTimeMS;
        private long fCycle;
        /// <summary>
        /// Gate for AddPoints: set by SetFile and SetCycle(true), cleared by SetCycle(false).
        /// </summary>
        private bool fCycleValue;
        private long fLastSavedMaxDiffMS = 60000;
        private DateTime fDateTime = DateTime.MinValue;
        private long fLastSavedDiffMS = 1000; // once a second!
        /// <summary>
        /// Pending output lines, header lines and data rows alike, queued until saveToFile.
        /// </summary>
        private List<string> fHeader = new();
    }
}
