using System;
using System.IO;

namespace FuelCell5.Models
{
    public partial class DataFile
    {
        /// <summary>
        /// Appends the buffered lines (header and data) to the run's data file and empties the
        /// buffer. When the file cannot be written, for example while another program holds it
        /// open, the lines stay buffered for the next save and false is returned.
        /// </summary>
        private bool saveToFile()
        {
            if (fFileName == "")
                return false;
            if (fHeader.Count == 0)
                return true;
            try
            {
                File.AppendAllLines(fFileName, fHeader);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
            fLastSavedPoints += fHeader.Count;
            fHeader.Clear();
            return true;
        }
    }
}
