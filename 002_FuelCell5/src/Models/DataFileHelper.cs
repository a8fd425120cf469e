/*
 * Holds the data-file settings of an experiment as observable parameters that can be copied, saved
 * to and loaded from one config section, and summarised in one line. SaveToConfig and
 * LoadFromConfig use the same keys, and both store comments as a line count plus numbered keys.
 * After construction every parameter is assumed non-null, as the ! operators show.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;
using FuelCell5.ViewModels;

namespace FuelCell5.Models;

public partial class DataFileHelper : ObservableValidator
{
    // parameters
    [ObservableProperty] private ParamS? dataName;
    [ObservableProperty] private ParamB? dataAppend;
    [ObservableProperty] private ParamC? dataSaveMultiple;
    [ObservableProperty] private ParamI? dataSaveNth;
    [ObservableProperty] private ParamS? dataDescription;
    [ObservableProperty] private ParamS? dataComments;

    // sidebar
    [ObservableProperty] private bool isNotBaseFileName;
    
    public DataFileHelper()
    {
        DataName = new ParamS("", "Data File", "Data File", "", "");
        DataAppend = new ParamB(false, "Data Append", "Append", "Data Append", "Append or Overwrite existing file");
        DataSaveMultiple = new ParamC(eSaveType.Single, "Save Multiple", "Save", "Save in", "",
            ["Single File", "Separate Files"],
            [eSaveType.Single, eSaveType.Separate]);
        DataSaveNth = new ParamI(1, "Save N", "N", "Save every Nth repeat", "", 1, ">=", 1000, "<=");
        DataDescription = new ParamS("", "Description", "", "Description", "Customized description displayed in experiment list");
        DataComments = new ParamS("", "Comment", "", "Comment", "Comments saved to the data file");
    }

    /// <summary>
    /// Builds each parameter from the matching one in prev through its copy constructor, so both
    /// objects start with the same values.
    /// </summary>
    public DataFileHelper(DataFileHelper prev)
    {
        DataName = new ParamS(prev.DataName!);
        DataAppend = new ParamB(prev.DataAppend!);
        DataSaveMultiple = new ParamC(prev.DataSaveMultiple!);
        DataSaveNth = new ParamI(prev.DataSaveNth!);
        DataDescription = new ParamS(prev.DataDescription!);
        DataComments = new ParamS(prev.DataComments!);
    }

    [RelayCommand]
    private void ValidateFile(object sender)
    {
        // Replaces the entered name with the result of ExpUtils.ExpandDataFileWithDefaultPath.
        DataName!.Value = ExpUtils.ExpandDataFileWithDefaultPath(DataName.Value);
    }

    public void LoadFromConfig(TORVAVOConfig cfg, string sec)
    {
        // File
        DataName!.Value = cfg.Read(DataName.Value!, sec, DataName.NameSave!);
        DataAppend!.Value = cfg.Read(DataAppend.Value, sec, DataAppend.NameSave!);
        // The current value is cast to eSaveType so the read and its default use the enum type,
        // matching how SaveToConfig writes it.
        DataSaveMultiple!.Value =
            cfg.Read((eSaveType)DataSaveMultiple.Value!, sec, DataSaveMultiple.NameSave!);
        DataSaveNth!.Value = cfg.Read(DataSaveNth!.Value, sec, DataSaveNth.NameSave!);

        DataDescription!.Value = cfg.Read(DataDescription.Value!, sec, DataDescription.NameSave!);
        // comment array
        {
            // Reads the count from "Comment Lines", then keys NameSave+"1" to NameSave+n. Missing
            // or empty lines are skipped when joining, so stored lines "a", "", "b" give "a" and
            // "b" joined by Environment.NewLine.
            var nLines = cfg.Read(0, sec, "Comment Lines");
            var comments = "";
            for (var i = 0; i < nLines; i++)
            {
                var line = cfg.Read("", sec, DataComments!.NameSave + (i + 1));
                if (line.Length > 0)
                {
                    if (comments.Length > 0) comments += Environment.NewLine;
                    comments += line;
                }
            }

            DataComments!.Value = comments;
        }
    }

    public void SaveToConfig(TORVAVOConfig cfg, string sec)
    {
        // File
        cfg.Write(DataName!.Value!, sec, DataName.NameSave!);
        cfg.Write(DataAppend!.Value, sec, DataAppend.NameSave!);
        cfg.Write((eSaveType)DataSaveMultiple!.Value!, sec, DataSaveMultiple.NameSave!);
        cfg.Write(DataSaveNth!.Value, sec, DataSaveNth.NameSave!);

        cfg.Write(DataDescription!.Value!, sec, DataDescription.NameSave!);
        // comment array
        {
            var comments = DataComments!.Value!.Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                .ToList();
            // Splitting an empty string yields one empty element, so this turns it into a count of
            // 0 instead of 1.
            if (comments.Count == 1 && comments[0].Length == 0) comments.Clear();
            cfg.Write(comments.Count, sec, "Comment Lines");
            // Blank lines still count and keep their index but are not written; on load they read
            // as empty and are dropped.
            for (var i = 0; i < comments.Count; i++)
                if (comments[i].Length > 0) cfg.Write(comments[i], sec, DataComments!.NameSave + (i + 1));
        }
    }

    public string GetDescription()
    {
        // An empty name means no data file is written.
        if (DataName!.Value!.Length == 0) return "(Data Not Saved)";

        var s = DataSaveMultiple!.Text ?? "";
        // Shows " N:" with the count only above 1, e.g. "<save text> N:3: run.txt(Append)" for
        // path C:\d\run.txt with append on.
        if (DataSaveNth!.Value > 1) s += " N:" + DataSaveNth.Text;

        s += ": " + Path.GetFileName(DataName.Text);
        if (DataAppend!.Value) s += "(Append)";


        return s;
    }
}
