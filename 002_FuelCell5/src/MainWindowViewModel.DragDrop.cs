/*
 * Lets experiment nodes be moved by drag and drop within the experiment tree, and declares
 * observable properties for the main window's state. CanDropToItem decides whether a drop is
 * allowed, using the drag data formats and the target item's AllowDrop or AllowInsert flag.
 * DropToItem handles data in the "Nodes" format. For each dragged node it places a copy made by
 * ExpUtils.CreateExp at the target through MoveOrInsertChildNode, then deletes the original from
 * the tree through RemoveChildNodeFrom. Insertion sets instrInfoOptions.Modified.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using FuelCell5.ViewModels;
using Microsoft.Win32;
using MvvmDialogs;
using MvvmDialogs.FrameworkDialogs;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using MvvmDialogs.FrameworkDialogs.SaveFile;
using JalteMex;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Media;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DragNDrop;

namespace FuelCell5;
public partial class MainWindowViewModel : ObservableObject
{

    // Before calling DoDragDrop, the source should grab some data off of the dragging object, and get it into the form of a DataObject. The DataObject, when you call DoDragDrop, is "the drag data".
    private bool CanDropToItem(object parameter)
    {
        var dropParameters = (DropParameters)parameter;
        var item = dropParameters.DropToItem;
        var data = dropParameters.Data;
        // Rejects drags whose data object carries neither the "NewNode" nor the "Nodes" format.
        if (!data.GetDataPresent("NewNode") && !data.GetDataPresent("Nodes"))
            return false;
        int index = dropParameters.Index;
        // A target without an ExpItem data context, including a null target, accepts the drop,
        // which then lands in the root list.
        if (item?.DataContext is not ExpItem dropToExpItem)
            return true;
        // Index -1 means dropping onto the item itself, so AllowDrop decides; any other index is
        // an insert position, so AllowInsert decides.
        if (index == -1)
            return dropToExpItem.AllowDrop;
        return dropToExpItem.AllowInsert;
    }
    private void DropToItem(object parameter) // for Drag&Drop
    {
        var dropParameters = (DropParameters)parameter;
        var dropToItem = dropParameters.DropToItem;
        var data = dropParameters.Data;
        int index = dropParameters.Index;
        var dropToExpItem = dropToItem?.DataContext as ExpItem;
        if (data.GetDataPresent("Nodes") && data.GetData("Nodes") is IEnumerable<ExpItem> nodes)
            foreach (var node in nodes)
            {
                var newNode = ExpUtils.CreateExp(node);
                // IsInSubtree stops a node from being dropped onto itself or one of its own
                // descendants; such nodes are neither copied nor removed.
                if (newNode is not null && !IsInSubtree(node, dropToExpItem))
                {
                    // The copy is placed first, then the original is searched for across the whole
                    // tree starting at Experiments.
                    MoveOrInsertChildNode(dropToExpItem, index, newNode);
                    // remove source node
                    RemoveChildNodeFrom(Experiments, node);
                }
            }
    }
    /// <summary>
    /// Returns true when item is root or lies anywhere beneath it, found by depth-first recursion
    /// over expItems; a null item, meaning a root-level drop, yields false.
    /// </summary>
    private static bool IsInSubtree(ExpItem root, ExpItem? item)
    {
        if (item is null)
            return false;
        if (root == item)
            return true;
        foreach (var child in root.expItems)
            if (IsInSubtree(child, item))
                return true;
        return false;
    }
    private void RemoveChildNodeFrom(ObservableCollection<ExpItem> chld, ExpItem target)
    {
        // Walks backward so that removing an entry does not shift indices still to be visited;
        // children are searched before their parent is compared.
        for (int i = chld.Count - 1; i >= 0; --i)
        {
            if (chld[i].expItems.Count > 0)
                RemoveChildNodeFrom(chld[i].expItems, target);
            if (chld[i] == target)
            {
                chld[i].expItems.Clear();
                chld.Remove(chld[i]);
                // Stops at the first match in this collection.
                return;
            }
            instrInfoOptions.Modified = true;
        }
    }
    private void MoveOrInsertChildNode(ExpItem? node, int index, ExpItem newNode)
    {
        // A null node stands for the top level, so the root Experiments collection is used.
        ObservableCollection<ExpItem> chld = node is null ? Experiments : node.expItems;
        // Example: index -1 with node A appends newNode as A's last child and records A as its
        // parent; index 0 inserts it first among A's children.
        if (index == -1)
        {
            chld.Add(newNode);
            newNode.parent = node;
        }
        else
            chld.Insert(index, newNode);
        instrInfoOptions.Modified = true;
    }
    [ObservableProperty] private MeterList meters = null;
    [ObservableProperty] private bool _expListNeedsFocus = false;
    [ObservableProperty] private string loadLabel = null;
    [ObservableProperty] private bool _isPointListExpanded = false;
    [ObservableProperty] private bool _isPointListCollapsed = false;
    [ObservableProperty] private int? _dataPointCount = 0;
    [ObservableProperty] private string? _dataPointTime = "Go process";
    [ObservableProperty] private string? _dataPointBackCount = "";
    [ObservableProperty] private string? _dataPointBackTime = "";
    [ObservableProperty] private string? _dataPointTimeRemaining = "";
    [ObservableProperty] private string? _dataPointTimeTotal = "";
    [ObservableProperty] private string? _dataStatusMessage = "";
    [ObservableProperty] private int _experimentsFlatIndex = -1;
}
