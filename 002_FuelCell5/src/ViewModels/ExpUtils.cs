/*
 * Static helpers for the experiment list, which is a tree of ExpItem view-models. Root items have
 * a null parent and sit in the list passed in, while Repeat and Insert begin items hold children
 * in expItems. The helpers create or clone items by type, edit the tree (rename data files,
 * delete, paste, move, select all, copy a selection) and read and write the ini-style file. On
 * disk the tree is flattened into numbered ExpIndex sections, with end markers after each
 * container's children, and ReadSubTree rebuilds the tree from them. Many of the methods read and
 * change the shared options object returned by InstrInfo.GetOptions.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Utils;
using JalteMex.DialogLib.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Point = JalteMex.Point;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// Stateless: every member is static, and state lives only in the collections passed in and in
    /// InstrInfo.GetOptions.
    /// </summary>
    public class ExpUtils
    {
        /// <summary>
        /// Builds a fresh item with default settings for a type, as ReadSubTree needs before it
        /// loads a section. A few constructors are given the true flag, the existing Aux
        /// view-models from the main window model, or its dialog service. None, and any type not
        /// listed, fall to the default and return null, so callers must check the result.
        /// </summary>
        public static ExpItem? CreateExp(Models.eExpType expType)
        {
            InstrInfoOptions options = InstrInfo.GetOptions;
            switch (expType)
            {
                case Models.eExpType.Cell: return new ExpCell_DVM(true);
                case Models.eExpType.Fuel: return new ExpFuel_DVM(true);
                case Models.eExpType.Press: return new ExpPress_DVM(true);
                case Models.eExpType.FRA: return new ExpFRA_DVM(true);
                case Models.eExpType.PstatLimits: return new ExpPstatLimits_DVM();
                // Both Aux types are given the main window model's existing ExpAux892Limits or
                // ExpAuxPLC object as their first argument.
                case Models.eExpType.Aux892Limits: return new ExpAux892Limits_DVM(InstrInfo.GetOptions.Mwvm.ExpAux892Limits, true);
                case Models.eExpType.AuxPLC: return new ExpAuxPLC_DVM(InstrInfo.GetOptions.Mwvm.ExpAuxPLC, true);
                case Models.eExpType.ArbControl: return new ExpArbControl_DVM();

                case Models.eExpType.OCP: return new ExpLoadOC_DVM();
                case Models.eExpType.ConstC: return new ExpLoadCC_DVM();
                case Models.eExpType.ConstP: return new ExpLoadCP_DVM();
                case Models.eExpType.ConstV: return new ExpLoadCV_DVM();
                case Models.eExpType.ScanC: return new ExpLoadScanC_DVM();
                case Models.eExpType.ScanV: return new ExpLoadScanV_DVM();
                case Models.eExpType.ZFreq: return new ExpLoadZFreq_DVM();
                case Models.eExpType.PstatOCP: return new ExpPstatOC_DVM();
                case Models.eExpType.PstatConstV: return new ExpPstatCV_DVM();
                case Models.eExpType.PstatConstC: return new ExpPstatCC_DVM();
                case Models.eExpType.PstatScanC: return new ExpPstatScanC_DVM();
                case Models.eExpType.PstatScanV: return new ExpPstatScanV_DVM();
                case Models.eExpType.PstatSH: return new ExpPstatSH_DVM(options.Mwvm.dialogService);
                case Models.eExpType.PstatZFreq: return new ExpPstatZFreq_DVM();

                // RepeatBegin is constructed with the argument 2.
                case Models.eExpType.RepeatBegin: return new ExpRepeat_DVM(2);
                case Models.eExpType.RepeatEnd: return new ExpRepeatEnd_DVM();
                case Models.eExpType.InsertBegin: return new ExpInsert_DVM(options.Mwvm.dialogService);
                case Models.eExpType.InsertEnd: return new ExpInsertEnd_DVM();
                case Models.eExpType.External: return new ExpExternal_DVM(options.Mwvm.dialogService);
                case Models.eExpType.Marker: return new ExpMarker_DVM();
                case Models.eExpType.Shutdown: return new ExpShutdown_DVM();

                case Models.eExpType.PsOCP: return new ExpPSOC_DVM();
                case Models.eExpType.PsConstC: return new ExpPSCC_DVM();
                case Models.eExpType.PsConstV: return new ExpPSCV_DVM();
                case Models.eExpType.PsScanC: return new ExpPSScanC_DVM();
                case Models.eExpType.PsScanV: return new ExpPSScanV_DVM();
                case Models.eExpType.PsLimits: return new ExpPSLimits_DVM();

                default: return null;
            }
        }
        /// <summary>
        /// Clones an item through the copy constructor that matches its ExpType. Each cast assumes
        /// that the runtime class agrees with ExpType; a mismatch throws InvalidCastException.
        /// RepeatEnd is not copied but is built new. Unlisted types return null.
        /// </summary>
        public static ExpItem? CreateExp(ExpItem prev)
        {
            switch (prev.ExpType)
            {
                case Models.eExpType.Cell: return new ExpCell_DVM((ExpCell_DVM)prev, true);
                case Models.eExpType.Fuel: return new ExpFuel_DVM((ExpFuel_DVM)prev, true);
                case Models.eExpType.Press: return new ExpPress_DVM((ExpPress_DVM)prev, true);
                case Models.eExpType.FRA: return new ExpFRA_DVM((ExpFRA_DVM)prev, true);
                case Models.eExpType.PstatLimits: return new ExpPstatLimits_DVM((ExpPstatLimits_DVM)prev);
                case Models.eExpType.Aux892Limits: return new ExpAux892Limits_DVM((ExpAux892Limits_DVM)prev, true);
                case Models.eExpType.AuxPLC: return new ExpAuxPLC_DVM((ExpAuxPLC_DVM)prev, true);
                case Models.eExpType.ArbControl: return new ExpArbControl_DVM((ExpArbControl_DVM)prev);
                
                case Models.eExpType.OCP: return new ExpLoadOC_DVM((ExpLoadOC_DVM)prev);
                case Models.eExpType.ConstC: return new ExpLoadCC_DVM((ExpLoadCC_DVM)prev);
                case Models.eExpType.ConstP: return new ExpLoadCP_DVM((ExpLoadCP_DVM)prev);
                case Models.eExpType.ConstV: return new ExpLoadCV_DVM((ExpLoadCV_DVM)prev);
                case Models.eExpType.ScanC: return new ExpLoadScanC_DVM((ExpLoadScanC_DVM)prev);
                case Models.eExpType.ScanV: return new ExpLoadScanV_DVM((ExpLoadScanV_DVM)prev);
                case Models.eExpType.ZFreq: return new ExpLoadZFreq_DVM((ExpLoadZFreq_DVM)prev);
                case Models.eExpType.PstatOCP: return new ExpPstatOC_DVM((ExpPstatOC_DVM)prev);
                case Models.eExpType.PstatConstV: return new ExpPstatCV_DVM((ExpPstatCV_DVM)prev);
                case Models.eExpType.PstatConstC: return new ExpPstatCC_DVM((ExpPstatCC_DVM)prev);
                case Models.eExpType.PstatScanC: return new ExpPstatScanC_DVM((ExpPstatScanC_DVM)prev);
                case Models.eExpType.PstatScanV: return new ExpPstatScanV_DVM((ExpPstatScanV_DVM)prev);
                case Models.eExpType.PstatSH: return new ExpPstatSH_DVM((ExpPstatSH_DVM)prev);
                case Models.eExpType.PstatZFreq: return new ExpPstatZFreq_DVM((ExpPstatZFreq_DVM)prev);

                case Models.eExpType.RepeatBegin: return new ExpRepeat_DVM((ExpRepeat_DVM)prev);
                case Models.eExpType.RepeatEnd: return new ExpRepeatEnd_DVM();
                case Models.eExpType.InsertBegin: return new ExpInsert_DVM((ExpInsert_DVM)prev);
                case Models.eExpType.InsertEnd: return new ExpInsertEnd_DVM((ExpInsertEnd_DVM)prev);
                case Models.eExpType.External: return new ExpExternal_DVM((ExpExternal_DVM)prev);
                case Models.eExpType.Marker: return new ExpMarker_DVM((ExpMarker_DVM)prev);
                case Models.eExpType.Shutdown: return new ExpShutdown_DVM((ExpShutdown_DVM)prev);
                
                case Models.eExpType.PsOCP: return new ExpPSOC_DVM((ExpPSOC_DVM)prev);
                case Models.eExpType.PsConstC: return new ExpPSCC_DVM((ExpPSCC_DVM)prev);
                case Models.eExpType.PsConstV: return new ExpPSCV_DVM((ExpPSCV_DVM)prev);
                case Models.eExpType.PsScanC: return new ExpPSScanC_DVM((ExpPSScanC_DVM)prev);
                case Models.eExpType.PsScanV: return new ExpPSScanV_DVM((ExpPSScanV_DVM)prev);
                case Models.eExpType.PsLimits: return new ExpPSLimits_DVM((ExpPSLimits_DVM)prev);

                default: return null;
            }
        }
        /// <summary>
        /// Turns a user-entered data-file name into the name to store, depending on whether a base
        /// data file is in use. In base-data mode only the bare name is returned, with no directory
        /// or extension. Otherwise the result is a full path whose extension is .fcd.
        /// </summary>
        public static string ExpandDataFileWithDefaultPath(string aDataFile)
        {
            InstrInfoOptions options = InstrInfo.GetOptions;

            if (options.BaseDataFileUse)
            {
                // Example: "C:\data\run.fcd" gives "run".
                string aFile = Path.GetFileNameWithoutExtension(aDataFile) ?? string.Empty;

                return aFile;
            }
            else
            {
                // Empty input returns an empty string and leaves DataFileDir unchanged.
                if (aDataFile.Length == 0) return "";
                string aDir = Path.GetDirectoryName(aDataFile) ?? string.Empty;

                // Side effect: a name that includes a directory becomes the new default
                // DataFileDir, so later bare names resolve to the last directory used.
                if (aDir == "") aDir = options.DataFileDir;
                else options.DataFileDir = aDir;

                string aFile = Path.GetFileName(aDataFile);
                string aExt = Path.GetExtension(aDataFile);
                // The comparison ignores case, so "run.FCD" keeps its name. Any other extension is
                // kept and .fcd is added after it: "run.txt" becomes "run.txt.fcd", and
                // "C:\data\run" becomes "C:\data\run.fcd".
                if (string.Compare(aExt, ".fcd", true) == 0) aExt = "";
                else aExt = ".fcd";

                return Path.Combine(aDir, aFile + aExt);
            }
        }
        /// <summary>
        /// Replaces only the last occurrence of find. For example, "a_b_b" with find "b" and
        /// replace "c" gives "a_b_c". If find is absent, source is returned unchanged.
        /// </summary>
        static string ReplaceLast(string source, string find, string replace)
        {
            int index = source.LastIndexOf(find);

            // does item exist
            if (index == -1) return source;

            return source
              .Remove(index, find.Length)
              .Insert(index, replace);
        }
        /// <summary>
        /// Chooses between replacing every occurrence and replacing only the last one.
        /// </summary>
        static string ReplaceText(string source, string find, string replace, bool replaceAllInstances)
        {
            if (replaceAllInstances) return source.Replace(find, replace);

            return ReplaceLast(source, find, replace);
        }
        /// <summary>
        /// Rewrites the DataName of items by text replacement and returns how many items actually
        /// changed, not how many replacements were made. An empty oldtext returns 0 at once, which
        /// guards against calls to Replace or LastIndexOf with an empty pattern.
        /// </summary>
        public static int ReplaceFileNameSelected(ObservableCollection<ExpItem> expList, ObservableCollection<ExpItem> selectedList, string oldtext, string newtext,
            bool replaceAllLines, bool replaceAllInstances)
        {
            if (string.IsNullOrEmpty(oldtext)) return 0;

            int cnt = 0;

            if (replaceAllLines)
            {
                // With replaceAllLines, every item in the flattened view of the whole tree is
                // edited, whatever is selected.
                ExpListFlat findlist = new ExpListFlat(expList);
                foreach (ExpItem i in findlist.ExpList)
                {
                    string current = i.DataFileH.DataName.Value;
                    i.DataFileH.DataName.Value = ReplaceText(current, oldtext, newtext, replaceAllInstances);
                    // An item counts only if its name differs after the replacement, so a
                    // replacement with identical text adds nothing.
                    if (current != i.DataFileH.DataName.Value) cnt++;
                }
                return cnt;
            }

            // Otherwise the edit set is the selected items plus the descendants that AddChildren
            // adds. Dictionary.Add throws if the same item appears twice in selectedList.
            Dictionary<ExpItem, ExpItem> usedDict = new Dictionary<ExpItem, ExpItem>();
            ExpListFlat hierarchialList = new ExpListFlat(expList);
            foreach (ExpItem item in selectedList) usedDict.Add(item, item);
            foreach (ExpItem item in selectedList) AddChildren(item, usedDict);

            foreach (KeyValuePair<ExpItem, ExpItem> i in usedDict)
            {
                ExpItem find = i.Key;
                string current = find.DataFileH.DataName.Value;
                find.DataFileH.DataName.Value = ReplaceText(current, oldtext, newtext, replaceAllInstances);
                if (current != find.DataFileH.DataName.Value) cnt++;
            }
            return cnt;
        }
        /// <summary>
        /// Removes the selected items and the descendants that AddChildren adds. Each item is
        /// detached from its parent's expItems, or from the root list when its parent is null. A
        /// descendant whose container is also deleted is removed from that detached container too.
        /// </summary>
        public static void DeleteSelected(ObservableCollection<ExpItem> expList, ObservableCollection<ExpItem> selectedList)
        {
            ExpListFlat hierarchialList = new ExpListFlat(expList);
            Dictionary<ExpItem, ExpItem> usedDict = new Dictionary<ExpItem, ExpItem>();
            foreach (ExpItem item in selectedList) usedDict.Add(item, item);
            foreach (ExpItem item in selectedList) AddChildren(item, usedDict);

            foreach (KeyValuePair<ExpItem, ExpItem> i in usedDict)
            {
                ExpItem item = i.Key;
                if (item.parent != null) item.parent.expItems.Remove(item);
                else expList.Remove(item);
            }
        }
        /// <summary>
        /// Pastes a clipboard list relative to the first selected item. With nothing selected, the
        /// paste items themselves, not copies, are appended to the root. Otherwise each item is
        /// cloned by CreateExp, and items whose clone is null are skipped.
        /// </summary>
        public static void PasteList(ObservableCollection<ExpItem> expList, ObservableCollection<ExpItem> selectedList, ObservableCollection<ExpItem> pasteList)
        {
            if (selectedList.Count == 0)
            {
                foreach (ExpItem item in pasteList) expList.Add(item);
                return;
            }
            // Only the first selected item serves as the anchor; any other selections are ignored.
            ExpItem selected = selectedList[0];
            foreach (ExpItem item in pasteList)
            {
                ExpItem? newItem = CreateExp(item);
                if (newItem != null)
                {
                    if (selected.parent != null)
                    {
                        newItem.parent = selected.parent;
                        // The index is looked up again for each item, so every clone lands just
                        // before the anchor. Pasting A then B gives A, B, anchor, which keeps the
                        // paste order.
                        int iSel = selected.parent.expItems.IndexOf(selected);
                        selected.parent.expItems.Insert(iSel, newItem);
                    }
                    else
                    {
                        // A root anchor that accepts drops (AllowDrop) receives the clones as its
                        // last children, not as siblings.
                        if (selected.AllowDrop)
                        {
                            newItem.parent = selected;
                            selected.expItems.Add(newItem);
                        }
                        else
                        {
                            newItem.parent = null;
                            int iSel = expList.IndexOf(selected);
                            // The anchor must be in the root list here; if it is not, an exception
                            // is thrown.
                            if (iSel == -1) throw new Exception("Selected item not found in the list " + selected.ToString());
                            expList.Insert(iSel, newItem);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Moves the first selected item one step up within the tree, and the selection ends up
        /// holding only that item. At the top of its list, the item leaves its container and goes
        /// just before the container in the list above it. A root item at the top does not move.
        /// When the previous sibling is a Repeat or Insert begin, the item goes into that container
        /// as its last child. Otherwise it swaps places with the previous sibling.
        /// </summary>
        public static void MoveUp(ObservableCollection<ExpItem> expList, ObservableCollection<ExpItem> selectedList)
        {
            if (selectedList.Count == 0) return;
            ExpItem selected = selectedList[0];
            selectedList.Clear();
            selectedList.Add(selected);
            ObservableCollection<ExpItem> currentList = expList;
            // The sibling list is the parent's expItems, or the root list for a root item.
            if (selected.parent is not null) currentList = selected.parent.expItems;
            int index = currentList.IndexOf(selected);
            ObservableCollection<ExpItem> previousList = currentList;
            int previousIndex = index - 1;

            if (previousIndex < 0)
            {
                if (selected.parent is null) return;
                // If at top of list
                if (selected.parent.parent is null)
                {
                    ExpItem parent = selected.parent;
                    // The selection is cleared before the collections change and restored
                    // afterwards, so it again holds only the moved item.
                    selectedList.Clear();
                    currentList.Remove(selected);
                    selected.parent = null;
                    // Inserting at the parent's index puts the item just before its former
                    // container.
                    expList.Insert(expList.IndexOf(parent), selected);
                    selectedList.Add(selected);
                    return;
                }
                // move out of list
                previousList = selected.parent.parent.expItems;
                // Deeper nesting: the item moves up one level into the grandparent's list, just
                // before its former parent, and its parent link is updated to match.
                previousIndex = previousList.IndexOf(selected.parent);
                selectedList.Clear();
                currentList.Remove(selected);
                selected.parent = selected.parent.parent;
                previousList.Insert(previousIndex, selected);
                selectedList.Add(selected);
                return;
            }
            ExpItem? previous = previousList[previousIndex];
            // Entering a container from below makes the item that container's last child.
            if (previous is ExpRepeat_DVM || previous is ExpInsert_DVM)
            {
                currentList.Remove(selected);
                selected.parent = previous;
                previous.expItems.Add(selected);
                return;
            }
            else
            {
                // ObservableCollection.Move swaps positions with one change notification, and
                // parent links are left as they are.
                currentList.Move(index, index - 1);
            }
        }
        /// <summary>
        /// Mirror of MoveUp. At the bottom of its list the item goes just after its container. When
        /// the next sibling is a Repeat or Insert begin, the item becomes its first child.
        /// Otherwise it swaps with the next sibling.
        /// </summary>
        public static void MoveDown(ObservableCollection<ExpItem> expList, ObservableCollection<ExpItem> selectedList)
        {
            if (selectedList.Count == 0) return;
            ExpItem selected = selectedList[0];
            selectedList.Clear();
            selectedList.Add(selected);
            ObservableCollection<ExpItem> currentList = expList;
            if (selected.parent is not null) currentList = selected.parent.expItems;
            int index = currentList.IndexOf(selected);
            ObservableCollection<ExpItem> previousList = currentList;
            // Despite its name, previousIndex here holds the index of the next sibling.
            int previousIndex = index + 1;

            if (previousIndex >= previousList.Count)
            {
                if (selected.parent is null) return;
                // If at top of list
                if (selected.parent.parent is null)
                {
                    ExpItem parent = selected.parent;
                    selectedList.Clear();
                    currentList.Remove(selected);
                    selected.parent = null;
                    // The +1 places the item just after its former container at the root.
                    expList.Insert(expList.IndexOf(parent) + 1, selected);
                    selectedList.Add(selected);
                    return;
                }
                // move out of list
                previousList = selected.parent.parent.expItems;
                // Just after the former parent in the grandparent's list.
                previousIndex = previousList.IndexOf(selected.parent) + 1;
                selectedList.Clear();
                currentList.Remove(selected);
                selected.parent = selected.parent.parent;
                previousList.Insert(previousIndex, selected);
                selectedList.Add(selected);
                return;
            }
            ExpItem? previous = previousList[previousIndex];
            if (previous is ExpRepeat_DVM || previous is ExpInsert_DVM)
            {
                currentList.Remove(selected);
                selected.parent = previous;
                // Index 0 puts the item at the top of the container, which keeps its position
                // visually just below the begin item.
                previous.expItems.Insert(0, selected);
                return;
            }
            else
            {
                currentList.Move(index, index + 1);
            }
        }
        /// <summary>
        /// Builds a detached copy holding only the selected items, for a copy or paste buffer. The
        /// whole root list is cloned with CreateExp first. Selected items are then found in the
        /// clone by their position in the flattened order, the kept set is widened with
        /// AddChildren, and RemoveUnselected prunes everything else.
        /// </summary>
        public static ObservableCollection<ExpItem> DeepCopySelected(ObservableCollection<ExpItem> expList, ObservableCollection<ExpItem> selectedList)
        {
            ObservableCollection<ExpItem> copy = new ObservableCollection<ExpItem>();
            List<ExpItem> selectedItems = new List<ExpItem>();

            Dictionary<ExpItem, ExpItem> usedDict = new Dictionary<ExpItem, ExpItem>();

            foreach (ExpItem itemL in expList)
            {
                // The clone must reproduce the same tree shape, so that flat indices in the
                // original and the copy refer to matching items.
                ExpItem? itemC = CreateExp(itemL);
                copy.Add(itemC);
            }

            ExpListFlat flatList = new ExpListFlat(expList);
            ExpListFlat copyFlatList = new ExpListFlat(copy);

            foreach (ExpItem item in selectedList)
            {
                // Selection is mapped by position: the nth item of the flattened original
                // corresponds to the nth item of the flattened copy.
                int index = flatList.IndexOf(item);
                ExpItem find = copyFlatList.ItemAt(index);
                selectedItems.Add(find);
            }
            foreach (ExpItem item in selectedItems) usedDict.Add(item, item);
            foreach (ExpItem item in selectedItems) AddChildren(item, usedDict);

            // Pruning happens after all selections are known, so a container that is not kept can
            // still hand its kept children up a level.
            RemoveUnselected(copy, usedDict);
            return copy;
        }
        /// <summary>
        /// Selects every item in the tree. Root items are marked first, and no root item is also a
        /// child, so AddChildren finds no marked child under any root and adds every descendant.
        /// The selection then receives all items in the dictionary's enumeration order.
        /// </summary>
        public static void SelectAll(ObservableCollection<ExpItem> expList, ObservableCollection<ExpItem> selectedList)
        {
            Dictionary<ExpItem, ExpItem> usedDict = new Dictionary<ExpItem, ExpItem>();

            foreach (ExpItem item in expList) usedDict.Add(item, item);
            foreach (ExpItem item in expList) AddChildren(item, usedDict);
            selectedList.Clear();
            foreach (KeyValuePair<ExpItem, ExpItem> item in usedDict) selectedList.Add(item.Key);
        }
        /// <summary>
        /// Widens a selection downward and returns whether item is in usedDict. If item is marked,
        /// its children are visited first. If at least one direct child is already marked, only
        /// those marked branches are kept. If none is marked, every child is added and visited in
        /// turn, so the whole subtree is taken. Example: with Repeat{a,b} and only Repeat selected,
        /// a and b are added. If a is selected as well, b is not added.
        /// </summary>
        static bool AddChildren(ExpItem item, Dictionary<ExpItem, ExpItem> usedDict)
        {
            bool ret = false;
            if (usedDict.ContainsKey(item))
            {
                foreach (ExpItem aItem in item.expItems)
                    if (AddChildren(aItem, usedDict)) ret = true;
                if (!ret)
                {
                    foreach (ExpItem aItem in item.expItems)
                    {
                        usedDict.Add(aItem, aItem);
                        AddChildren(aItem, usedDict);
                    }
                }
            }
            if (usedDict.ContainsKey(item)) ret = true;
            return ret;
        }

        /// <summary>
        /// Prunes the tree in place so that only items in usedDict remain. It walks backward, and
        /// each child list is pruned before its owner is tested. An unmarked item is replaced by
        /// its already pruned children, in order, at its own position. Example: [Repeat{a,b}] with
        /// only a and b kept gives [a,b]. Going backward means the children spliced in at i+1 are
        /// never visited again.
        /// </summary>
        static void RemoveUnselected(ObservableCollection<ExpItem> expList, Dictionary<ExpItem, ExpItem> usedDict)
        {
            for (int i = expList.Count - 1; i >= 0; i--)
            {
                ExpItem item = expList[i];
                RemoveUnselected(item.expItems, usedDict);
                if (!usedDict.ContainsKey(item))
                {
                    for (int k = item.expItems.Count - 1; k >= 0; k--)
                        expList.Insert(i + 1, item.expItems[k]);
                    expList.RemoveAt(i);
                }
            }
        }

        static bool ReadHistory(TORVAVOConfig cfg)
        {
            InstrInfoOptions options = InstrInfo.GetOptions;

            return true;
        }
        /// <summary>
        /// Reads sections ExpIndex1, ExpIndex2 and so on until a section's type reads as None. A
        /// missing section reads as None by default, so the first gap ends the list. Each section
        /// is loaded into a fresh item; sections whose type CreateExp does not build are skipped,
        /// but the loop goes on.
        /// </summary>
        static bool ReadSubTree(TORVAVOConfig cfg, ObservableCollection<ExpItem> expl)
        {
            int cnt = 0;
            eExpType expType = eExpType.None;
            ExpItem? expItem;
            List<ExpItem> expCreateList = new List<ExpItem>();
            List<ExpItem> expParentList = new List<ExpItem>();
            do
            {
                cnt++;
                string aSection = "ExpIndex" + cnt.ToString();
                expType = cfg.Read<Models.eExpType>(Models.eExpType.None, aSection, "Experiment Type");

                expItem = CreateExp(expType);
                if (expItem != null)
                {
                    expItem.LoadFromConfig(cfg, aSection);
                    expCreateList.Add(expItem);
                }
            }
            while (expType != eExpType.None);

            // The target list is cleared only after all sections have been read.
            expl.Clear();
            foreach (ExpItem item in expCreateList)
            {
                // A stack rebuilds the nesting. Begin items are added to the current container and
                // then pushed, end markers pop the stack and are dropped, and other items go under
                // the top of the stack or at the root. Example: Repeat, Cell, RepeatEnd, Marker
                // gives Repeat{Cell}, Marker. An end marker with an empty stack makes Last throw
                // InvalidOperationException.
                if (item is ExpRepeatEnd_DVM || item is ExpInsertEnd_DVM) expParentList.Remove(expParentList.Last());
                else
                {
                    if (expParentList.Count > 0) expParentList.Last().Add(item);
                    else expl.Add(item);
                    if (item is ExpRepeat_DVM || item is ExpInsert_DVM) expParentList.Add(item);
                }
            }
            return true;
        }
        /// <summary>
        /// Closes the current graph windows from last to first, empties the list, and then opens
        /// the windows described in the file.
        /// </summary>
        static bool ReloadWindows(TORVAVOConfig cfg, List<Window> winlist, Collection<Point> col)
        {
            for (int i = winlist.Count - 1; i >= 0; i--) winlist[i].Close();
            winlist.Clear();
            return LoadWindows(cfg, winlist, col);
        }
        /// <summary>
        /// Creates and shows one graph window for each GraphIndexN section, starting at 1. The loop
        /// stops at the first section whose Width reads as 0, which is also what a missing section
        /// gives. Left, Top and Height are not reset between sections, so a key missing from one
        /// section keeps the previous section's value.
        /// </summary>
        static bool LoadWindows(TORVAVOConfig cfg, List<Window> winlist, Collection<Point> col)
        {
            int cnt = 0;
            double left = 0,top = 0,width = 0,height = 0;
            while (true)
            {
                string aSection = "GraphIndex" + (++cnt).ToString();
                // Width alone is reset to 0 before each read, so that a missing section ends the
                // loop instead of repeating the last window.
                width = 0;
                left = cfg.Read<double>(left, aSection, "Left");
                top = cfg.Read<double>(top, aSection, "Top");
                width = cfg.Read<double>(width, aSection, "Width");
                height = cfg.Read<double>(height, aSection, "Height");
                RECT screen = WinUtils.VirtualSize();
                double right = screen.Right - screen.Left;
                double bottom = screen.Bottom - screen.Top;
                if (width == 0) break;
                // Clamps the window to the size of the virtual screen. For example, with a width
                // of 1920, left 1800 and width 400, left becomes 1520. Only the right and bottom
                // edges are checked.
                if (left + width > right) left = right - width;
                if (top + height > bottom) top = bottom - height;
                // The window is created before the type is checked. For a type that is neither
                // vsTime nor XvsY, an empty window is still shown.
                Window win1 = new Window();
                E_GraphType aGraphType = cfg.Read<E_GraphType>(E_GraphType.vsTime, aSection, "Type");
                if (aGraphType == E_GraphType.vsTime)
                {
                    int i1 = 0;
                    List<Enum> list = new List<Enum>();
                    GraphVsTime_DVM graph = new GraphVsTime_DVM(col, InstrInfo.GetInstance.historyBuffer, InstrInfo.GetOptions.Mwvm.dialogService, InstrInfo.GetOptions.GraphBufferSize, E_DataType.Count);
                    graph.TimeUnitsChanged(InstrInfo.GetInstance.InstrInfoOptions.DisplayTimeUnits);

                    graph.BackVsExpCmb.Value = cfg.Read<E_GraphDataMode>(E_GraphDataMode.ExpData, aSection, graph.BackVsExpCmb.NameSave);
                    graph.XScaleMode.Value = cfg.Read<E_GraphScaleMode>(E_GraphScaleMode.Linear, aSection, graph.XScaleMode.NameSave);
                    graph.YScaleMode.Value = cfg.Read<E_GraphScaleMode>(E_GraphScaleMode.Linear, aSection, graph.YScaleMode.NameSave);
                    graph.GraphScrollMode = cfg.Read<E_GraphScrollMode>(E_GraphScrollMode.AutoScale, aSection, "GraphScrollMode");
                    // The four mode flags are derived from the one stored GraphScrollMode, so
                    // exactly one of them is set for each of the four values.
                    graph.AutoScrollMode = graph.GraphScrollMode == E_GraphScrollMode.AutoScroll;
                    graph.AutoScaleMode = graph.GraphScrollMode == E_GraphScrollMode.AutoScale;
                    graph.XAxisSpan.Value = cfg.Read<double>(100, aSection, graph.XAxisSpan.NameSave);
                    graph.ManualMode = graph.GraphScrollMode == E_GraphScrollMode.Manual;
                    graph.FixedMode = graph.GraphScrollMode == E_GraphScrollMode.Fixed;

                    E_DataType list1;
                    // Axis1, Axis2 and so on are read until a value converts to 0; only positive
                    // values become plots.
                    do
                    {
                        string aAxisSection = "Axis" + (++i1).ToString();
                        list1 = cfg.Read<E_DataType>(E_DataType.TSecond, aSection, aAxisSection);
                        if ((int)list1 >0) list.Add(list1);
                    }
                    while ((int)list1 != 0);
                    graph.AddPointPlots(list);

                    // Runs once, after all loaded settings are in place.
                    graph.ModeSelectedChangedCommand.Execute(null);
                    win1.Content = graph;
                }
                // For an XvsY graph, the X and Y data types and the fixed axis range are restored
                // as well. The range defaults to 0 to 1 on both axes when its keys are missing.
                if (aGraphType == E_GraphType.XvsY)
                {
                    GraphXvsY_DVM graph = new GraphXvsY_DVM(col, InstrInfo.GetInstance.historyBuffer, InstrInfo.GetOptions.Mwvm.dialogService, InstrInfo.GetOptions.GraphBufferSize, E_DataType.Count,
                        E_DataType.GraphSecond,E_DataType.GraphMinute,E_DataType.GraphHour);

                    graph.BackVsExpCmb.Value = cfg.Read(E_GraphDataMode.ExpData, aSection, graph.BackVsExpCmb.NameSave);
                    graph.XScaleMode.Value = cfg.Read(E_GraphScaleMode.Linear, aSection, graph.XScaleMode.NameSave);
                    graph.YScaleMode.Value = cfg.Read(E_GraphScaleMode.Linear, aSection, graph.YScaleMode.NameSave);
                    graph.GraphScrollMode = cfg.Read(E_GraphScrollMode.AutoScale, aSection, "GraphScrollMode");
                    graph.AutoScrollMode = graph.GraphScrollMode == E_GraphScrollMode.AutoScroll;
                    graph.AutoScaleMode = graph.GraphScrollMode == E_GraphScrollMode.AutoScale;
                    graph.ManualMode = graph.GraphScrollMode == E_GraphScrollMode.Manual;
                    graph.FixedMode = graph.GraphScrollMode == E_GraphScrollMode.Fixed;
                    graph.XList.Value = cfg.Read<E_DataType>(E_DataType.TSecond, aSection, graph.XList.NameSave);
                    graph.YList.Value = cfg.Read<E_DataType>(E_DataType.TSecond, aSection, graph.YList.NameSave);

                    graph.RangeMinMax.XMin = cfg.Read<double>(0, aSection, "RangeXMin");
                    graph.RangeMinMax.XMax = cfg.Read<double>(1, aSection, "RangeXMax");
                    graph.RangeMinMax.YMin = cfg.Read<double>(0, aSection, "RangeYMin");
                    graph.RangeMinMax.YMax = cfg.Read<double>(1, aSection, "RangeYMax");
                    graph.ModeSelectedChangedCommand.Execute(null);
                    graph.XorYSelChngCommand.Execute(null);

                    win1.Content = graph;
                }

                win1.Left = left;
                win1.Top = top;
                win1.Width = width;
                win1.Height = height;
                win1.Show();
                // Only windows that were shown are tracked, which lets ReloadWindows and WriteFC
                // find them later.
                winlist.Add(win1);
            }
            return true;
        }
        /// <summary>
        /// Loads the BaseData settings into the shared options. A missing or empty File leaves the
        /// current BaseDataFile unchanged; Use defaults to false and RunNo to 1.
        /// </summary>
        static bool ReadOptions(TORVAVOConfig cfg)
        {
            InstrInfoOptions options = InstrInfo.GetOptions;
            options.BaseDataFileUse = cfg.Read<bool>(false, "BaseData", "Use");
            string s = cfg.Read<string>("", "BaseData", "File");
            if (s.Length > 0) options.BaseDataFile = s;
            options.BaseDataFileRunNo = cfg.Read<int>(1, "BaseData", "RunNo");
            return true;
        }
        /// <summary>
        /// Restores the main window's rectangle and maximized flag, using the current option values
        /// as defaults. It then pulls the window back so that its right and bottom edges fit on the
        /// virtual screen, as LoadWindows does for graphs.
        /// </summary>
        static bool ReadWindows(TORVAVOConfig cfg)
        {
            InstrInfoOptions options = InstrInfo.GetOptions;

            options.MainLeft = cfg.Read<int>(options.MainLeft, "MainWindow", "Left");
            options.MainTop = cfg.Read<int>(options.MainTop, "MainWindow", "Top");
            options.MainWidth = cfg.Read<int>(options.MainWidth, "MainWindow", "Width");
            options.MainHeight = cfg.Read<int>(options.MainHeight, "MainWindow", "Height");
            options.MainMaximized = cfg.Read<bool>(options.MainMaximized, "MainWindow", "Maximized");
            // If the window isnt contained on the screen move it to the nearest edge
            RECT screen = WinUtils.VirtualSize();
            double right = screen.Right - screen.Left;
            double bottom = screen.Bottom - screen.Top;
            if (options.MainLeft + options.MainWidth > right) options.MainLeft = (int)(right - options.MainWidth);
            if (options.MainTop + options.MainHeight > bottom) options.MainTop = (int)(bottom - options.MainHeight);
            return true;
        }

        /// <summary>
        /// Converts the legacy line-based text format into (value, section, key) cells that a
        /// TORVAVOConfigIni can read. A missing file gives an empty list. A "File Type:" line
        /// produces System/Version 1.0, which is the version ReadFC requires for this format. Each
        /// "Experiment Type:" line opens a new section: the first three are ExpCell, ExpFuel and
        /// ExpBack, and later ones are ExpIndex1, ExpIndex2 and so on. Every later line that has a
        /// colon becomes a key in the current section.
        /// </summary>
        public static List<Vsk> ConvertFC3(string aFileName)
        {
            List<Vsk> cell = new List<Vsk>();
            if (File.Exists(aFileName))
            {
                List<string> lines = File.ReadLines(aFileName).ToList();
                int n = 0; // general index
                int graphIndex = 0;
                int expIndex = 0;
                int findex = 0; // index for searching
                string sect = "";
                bool isSH = false;
                int Hindex = 0;
                foreach (string ss in lines)
                {
                    findex = ss.IndexOf("File Type:");
                    if (findex >= 0) cell.Add(new Vsk("1.0", "System", "Version"));
                    findex = ss.IndexOf("BaseData Use:");
                    if (findex >= 0 && ss.IndexOf(":") >= 0)
                    {
                        findex = ss.IndexOf(":");
                        // The value is everything after the first colon, with leading spaces,
                        // colons and tabs trimmed.
                        cell.Add(new Vsk(ss.Substring(findex).TrimStart(' ', ':', '\t'), "BaseData", "Use"));
                    }
                    findex = ss.IndexOf("BaseData File:");
                    if (findex >= 0 && ss.IndexOf(":") >= 0)
                    {
                        findex = ss.IndexOf(":");
                        cell.Add(new Vsk(ss.Substring(findex).TrimStart(' ', ':', '\t'), "BaseData", "File"));
                    }
                    findex = ss.IndexOf("BaseData RunNo:");
                    if (findex >= 0 && ss.IndexOf(":") >= 0)
                    {
                        findex = ss.IndexOf(":");
                        cell.Add(new Vsk(ss.Substring(findex).TrimStart(' ', ':', '\t'), "BaseData", "RunNo"));
                    }
                    findex = ss.IndexOf("Experiment Type:");
                    if (findex >= 0)
                    {
                        expIndex++;
                        // Section names depend only on the order in which Experiment Type lines
                        // appear in the file.
                        if (expIndex == 1) sect = "ExpCell";
                        else if (expIndex == 2) sect = "ExpFuel";
                        else if (expIndex == 3) sect = "ExpBack";
                        else
                        {
                            n++;
                            sect = "ExpIndex" + n.ToString();
                        }
                        if (ss.IndexOf("FCGraph No:") >= 0)
                        {
                            n++;
                            sect = "GraphIndex" + graphIndex.ToString();
                        }
                    }
                    findex = ss.IndexOf(":");
                    // Lines before the first Experiment Type line only yield the explicit BaseData
                    // and System entries, because sect is still empty there.
                    if (findex >= 0 && sect.Length > 0)
                    {
                        // The key runs from the second character up to and including the first
                        // colon, and the colon and surrounding blanks are then trimmed. Example: "
                        // Exp Name: test" gives colon index 10, key "Exp Name" (renamed to
                        // "Description" below) and value "test".
                        string skey = ss.Substring(1, findex).TrimStart(' ').TrimEnd(' ', ':', '\t');
                        string sval = ss.Substring(findex).TrimStart(' ', ':', '\t');
                        if (skey == "Experiment Type")
                        {
                            // The Experiment Type line itself is also stored as a key. Its value
                            // decides whether the segment renaming below applies, and the segment
                            // counter restarts for each experiment.
                            isSH = sval == "443";
                            Hindex = 0;
                        }
                        if (isSH)// for pstat sh old names
                        {
                            if (skey == "Segment Type")
                            {
                                // Each "Segment Type" line starts a new numbered segment, and the
                                // following Potential, Potential Type, Potential Time and Scan
                                // Rate keys get that number. For example, the first segment's keys
                                // become SegType1, PolVal1, PolType1, HoldTime1 and ScanRate1.
                                Hindex++;
                                skey = $"SegType{Hindex}";
                            }
                            if (skey == "Potential") skey = $"PolVal{Hindex}";
                            if (skey == "Potential Type") skey = $"PolType{Hindex}";
                            if (skey == "Potential Time") skey = $"HoldTime{Hindex}";
                            if (skey == "Scan Rate") skey = $"ScanRate{Hindex}";
                        }
                        skey = skey.Replace("Data Comment #", "Comment");
                        skey = skey.Replace("Freq #", "Freq");
                        skey = skey.Replace("Exp Name", "Description");
                        cell.Add(new Vsk(sval, sect, skey));
                    }
                }
            }
            return cell;
        }
        /// <summary>
        /// Loads a whole saved file into the experiment list, the options and the graph windows.
        /// The ".fc3" test is case-sensitive. Legacy files must report version exactly 1 and
        /// restore only options and experiments. The steps run in order and stop at the first one
        /// that returns false.
        /// </summary>
        public static bool ReadFC(string aFileName, ObservableCollection<ExpItem> expl, List<Window> winlist, Collection<Point> col)
        {
            bool ret;
            if (aFileName.EndsWith(".fc3"))
            {
                List<Vsk> cells = ConvertFC3(aFileName);
                TORVAVOConfig cfg = new TORVAVOConfigIni(aFileName, cells, false);
                ret = cfg.Read<double>(0, "System", "Version") == 1;
                if (ret) ret = ReadOptions(cfg);
                if (ret) ret = ReadSubTree(cfg, expl);
                return ret;
            }
            TORVAVOConfig cfgs = new TORVAVOConfigIni(aFileName, false);
            // An ini file is accepted if its version is at least 5, or if it has an ExpBack
            // section with an experiment type.
            ret = cfgs.Read<double>(0, "System", "Version") >= 5 || cfgs.Read<Models.eExpType>(eExpType.None, "ExpBack", "Experiment Type") !=eExpType.None;
            if (ret) ret = ReadWindows(cfgs); 
            if (ret) ret = ReadOptions(cfgs); 
            // The existing graph windows are closed and replaced before the experiment list is
            // read.
            if (ret) ret = ReloadWindows(cfgs,winlist,col);
            if (ret) ret = ReadSubTree(cfgs, expl);
            return ret;
        }
        /// <summary>
        /// Like ReadFC, but replaces only the experiment list. Options and windows are not touched.
        /// In the ini branch the result reflects only the version check.
        /// </summary>
        public static bool ReadFCExpOnly(string aFileName, ObservableCollection<ExpItem> expl)
        {
            bool ret;
            if (aFileName.EndsWith(".fc3"))
            {
                List<Vsk> cells = ConvertFC3(aFileName);
                TORVAVOConfig cfg = new TORVAVOConfigIni(aFileName, cells, false);
                ret = cfg.Read<double>(0, "System", "Version") == 1;
                if (ret) ret = ReadSubTree(cfg, expl);
                return ret;
            }
            else
            {
                TORVAVOConfig cfg = new TORVAVOConfigIni(aFileName, false);
                ret = cfg.Read<double>(0, "System", "Version") >= 5 || cfg.Read<Models.eExpType>(eExpType.None, "ExpBack", "Experiment Type") != eExpType.None;
                if (ret) ReadSubTree(cfg, expl);
                return ret;
            }
        }


        /// <summary>
        /// Appends an item in depth-first order. After a Repeat or Insert begin's children it adds
        /// a new matching end marker, which gives the flat form that ReadSubTree turns back into a
        /// tree. Example: Repeat{Cell, Insert{Marker}} gives Repeat, Cell, Insert, Marker,
        /// InsertEnd, RepeatEnd.
        /// </summary>
        static bool FlattenItem(ref List<ExpItem> expList, ExpItem item)
        {
            expList.Add(item);
            if (item is ExpRepeat_DVM || item is ExpInsert_DVM)
            {
                foreach (ExpItem child in item.expItems) FlattenItem(ref expList, child);
                if (item is ExpRepeat_DVM) expList.Add(new ExpRepeatEnd_DVM()); 
                if (item is ExpInsert_DVM) expList.Add(new ExpInsertEnd_DVM());
            }
            return true;
        }
        /// <summary>
        /// Writes the flattened list to sections ExpIndex1 to ExpIndexN. No terminating section is
        /// written; the reader stops at the first missing section, because a missing type reads as
        /// None.
        /// </summary>
        public static bool SaveExpList(TORVAVOConfig cfg, ObservableCollection<ExpItem> expl)
        {
            List<ExpItem> expList = new List<ExpItem>();
            int cnt = 0;
            foreach (ExpItem item in expl) FlattenItem(ref expList, item);

            foreach (ExpItem item in expList)
            {
                ++cnt;
                string aSection = "ExpIndex" + cnt.ToString();
                item.SaveToConfig(cfg, aSection);
            }
            return true;
        }

        /// <summary>
        /// Writes version 5 so that ReadFC accepts the file. Manual scrolling is saved as
        /// AutoScale, so manual scrolling is not restored on reload.
        /// </summary>
        public static bool WriteFC(string aFileName,ObservableCollection<ExpItem> expl, List<Window> winlist)
        {
            // Sections are written in this order: System, MainWindow, BaseData, the six ExpBack_
            // settings, the experiment list and then the graph windows. Save is called once at the
            // end.
            TORVAVOConfig cfg = new TORVAVOConfig(aFileName, false);
            cfg.Write("FuelCell", "System", "Software");
            cfg.Write<double>(5, "System", "Version");
            // SoftwareInfo and HardwareInfo are stored inside literal double quotes.
            cfg.Write<string>("\"" + InstrInfo.GetOptions.SoftwareInfo + "\"", "System", "SoftwareInfo");
            cfg.Write<string>("\"" + InstrInfo.GetOptions.HardwareInfo + "\"", "System", "HardwareInfo");

            InstrInfoOptions options = InstrInfo.GetOptions;
            cfg.Write(options.MainLeft, "MainWindow", "Left");
            cfg.Write(options.MainTop, "MainWindow", "Top");
            cfg.Write(options.MainWidth, "MainWindow", "Width");
            cfg.Write(options.MainHeight, "MainWindow", "Height");
            cfg.Write(options.MainMaximized, "MainWindow", "Maximized");

            cfg.Write<bool>(options.BaseDataFileUse, "BaseData", "Use");
            cfg.Write<string>(options.BaseDataFile, "BaseData", "File");
            cfg.Write<int>(options.BaseDataFileRunNo, "BaseData", "RunNo");

            // Each main-window experiment object writes its own named section through
            // SaveToConfig.
            ExpItem expBack = InstrInfo.GetOptions.Mwvm.ExpBack;
            expBack.SaveToConfig(cfg, "ExpBack_Control");
            ExpItem expCell = InstrInfo.GetOptions.Mwvm.ExpCell;
            expCell.SaveToConfig(cfg, "ExpBack_Cell");
            ExpItem expFuel = InstrInfo.GetOptions.Mwvm.ExpFuel;
            expFuel.SaveToConfig(cfg, "ExpBack_Fuel");
            ExpItem expPress = InstrInfo.GetOptions.Mwvm.ExpPress;
            expPress.SaveToConfig(cfg, "ExpBack_Pressure");
            ExpItem expFRA = InstrInfo.GetOptions.Mwvm.ExpFRA;
            expFRA.SaveToConfig(cfg, "ExpBack_FRA");
            ExpItem expLimits = InstrInfo.GetOptions.Mwvm.ExpPstatLimits;
            expLimits.SaveToConfig(cfg, "ExpBack_PstatLimits");

            SaveExpList(cfg, expl);

            int cnt = 0;
            // One counter numbers both graph types, so GraphIndexN follows the order of the
            // windows in winlist. Windows whose content is neither graph type are skipped and use
            // no number.
            foreach (Window w in winlist)
            {
                if (w.Content is GraphVsTime_DVM)
                {
                    GraphVsTime_DVM? graph = w.Content as GraphVsTime_DVM;
                    if (graph != null)
                    {

                        int index = 0;
                        string section = $"GraphIndex{++cnt}";
                        cfg.Write<E_GraphType>(graph.GraphType, section, "Type");
                        cfg.Write<double>(w.Left, section, "Left");
                        cfg.Write<double>(w.Top, section, "Top");
                        cfg.Write<double>(w.Width, section, "Width");
                        cfg.Write<double>(w.Height, section, "Height");
                        cfg.Write<E_GraphDataMode>((E_GraphDataMode)graph.BackVsExpCmb.Value, section, "DataMode");
                        E_GraphScrollMode oldscrollmode = graph.GraphScrollMode;
                        if (oldscrollmode == E_GraphScrollMode.Manual) oldscrollmode = E_GraphScrollMode.AutoScale;
                        cfg.Write<E_GraphScrollMode>(oldscrollmode, section, "GraphScrollMode");
                        cfg.Write<double>(graph.XAxisSpan.Value, section, graph.XAxisSpan.NameSave);
                        // Each data series writes its Y data type as Axis1, Axis2 and so on, the
                        // keys that LoadWindows reads back into the plot list.
                        foreach (BaseGraphData element in graph.AllData)
                        {
                            string axission = $"Axis{++index}";
                            cfg.Write<int>(element.dataTypeY, section, axission);
                        }
                    }
                }
                if (w.Content is GraphXvsY_DVM)
                {
                    GraphXvsY_DVM? graph = w.Content as GraphXvsY_DVM;
                    if (graph != null)
                    {
                        string section = $"GraphIndex{++cnt}";
                        cfg.Write<E_GraphType>(graph.GraphType, section, "Type");
                        cfg.Write<double>(w.Left, section, "Left");
                        cfg.Write<double>(w.Top, section, "Top");
                        cfg.Write<double>(w.Width, section, "Width");
                        cfg.Write<double>(w.Height, section, "Height");
                        cfg.Write<E_GraphDataMode>((E_GraphDataMode)graph.BackVsExpCmb.Value, section, graph.BackVsExpCmb.NameSave);
                        cfg.Write<E_GraphScaleMode>((E_GraphScaleMode)graph.XScaleMode.Value, section, graph.XScaleMode.NameSave);
                        cfg.Write<E_GraphScaleMode>((E_GraphScaleMode)graph.YScaleMode.Value, section, graph.YScaleMode.NameSave);
                        cfg.Write<double>(graph.RangeMinMax.XMin, section, "RangeXMin");
                        cfg.Write<double>(graph.RangeMinMax.XMax, section, "RangeXMax");
                        cfg.Write<double>(graph.RangeMinMax.YMin, section, "RangeYMin");
                        cfg.Write<double>(graph.RangeMinMax.YMax, section, "RangeYMax");

                        E_GraphScrollMode oldscrollmode = graph.GraphScrollMode;
                        if (oldscrollmode == E_GraphScrollMode.Manual) oldscrollmode = E_GraphScrollMode.AutoScale;
                        cfg.Write<E_GraphScrollMode>(oldscrollmode, section, "GraphScrollMode");
                        cfg.Write<E_DataType>((E_DataType)graph.XList.Value, section, "XAxis");
                        cfg.Write<E_DataType>((E_DataType)graph.YList.Value, section, "YAxis");
                    }
                }
            }
            cfg.Save();
            return true;
        }
        /// <summary>
        /// Writes the same System header as WriteFC, with version 5, followed by only the
        /// experiment list, so ReadFCExpOnly can read the file.
        /// </summary>
        public static bool WriteFCExpOnly(string aFileName, ObservableCollection<ExpItem> expl)
        {
            TORVAVOConfig cfg = new TORVAVOConfig(aFileName, false);
            cfg.Write("FuelCell", "System", "Software");
            cfg.Write<double>(5, "System", "Version");
            cfg.Write<string>("\""+InstrInfo.GetOptions.SoftwareInfo+"\"", "System", "SoftwareInfo");
            cfg.Write<string>("\""+InstrInfo.GetOptions.HardwareInfo+"\"", "System", "HardwareInfo");

            SaveExpList(cfg, expl);
            cfg.Save();
            return true;
        }
        /// <summary>
        /// Sums the duration estimates of root items only; items with a parent are not added on
        /// their own. aPrevE and expFRA are passed unchanged to each estimate, and an empty list
        /// gives 0.
        /// </summary>
        public static double ExpListDurationS(ObservableCollection<ExpItem> expl, double aPrevE, ExpFRA_DVM expFRA)
        {
            double aTime = 0;
            foreach (ExpItem item in expl)
                if (item.parent == null) aTime += item.DurationEstimateS(aPrevE, expFRA);

            return aTime;
        }

        /// <summary>
        /// Same sum as the ObservableCollection overload, for a plain List.
        /// </summary>
        public static double ExpListDurationS(List<ExpItem> expl, double aPrevE, ExpFRA_DVM expFRA)
        {
            double aTime = 0;
            foreach (ExpItem item in expl)
                if (item.parent == null) aTime += item.DurationEstimateS(aPrevE, expFRA);

            return aTime;
        }
    }
}
