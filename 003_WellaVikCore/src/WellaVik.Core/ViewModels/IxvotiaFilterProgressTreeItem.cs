/*
 * Represents one source file as a tree node for a filtering progress view, with status text and an
 * icon derived from its Action, Status and Type. The node keeps its partition entries in SubFiles
 * and exposes them through StatusTreeChildren only while expanded. Collapsing swaps in a new
 * collection holding a null placeholder, and IsExpanded drives both directions by calling Expand
 * or ClearChildren.
 */
using System;
using System.Linq;
using MvvmCross.ViewModels;

using WellaVik.Core.Models;

namespace WellaVik.Core.ViewModels
{
    public class IxvotiaFilterProgressTreeItem : MvxViewModel
    {
        #region Child/Sub Child Items

        /// <summary>
        /// Bound child list; it starts empty, then points to SubFiles when expanded or to a fresh
        /// collection when cleared.
        /// </summary>
        private MvxObservableCollection<IxvotiaFilterProgressTreeSubItem> _statusTreeChildren = new MvxObservableCollection<IxvotiaFilterProgressTreeSubItem>();
        public MvxObservableCollection<IxvotiaFilterProgressTreeSubItem> StatusTreeChildren
        {
            get => _statusTreeChildren;
            set
            {
                SetProperty(ref _statusTreeChildren, value);
            }
        }
        public MvxObservableCollection<IxvotiaFilterProgressTreeSubItem> SubFiles { get; set; }
        #endregion



        /// <summary>
        /// simple ctor
        /// </summary>
        public IxvotiaFilterProgressTreeItem(string in_fileNumber, string in_file)
        {
            this.FileNumber = in_fileNumber;
            this.FullPath = in_file;
            this.Type = IxvotiaFileItemType.Source;
            this.Action = IxvotiaFileItemAction.Parsing;
            this.Status = IxvotiaFileItemStatus.NotStarted;
            // Each new node starts with one partition entry, log 1 and partition 1, under the same
            // file number.
            var item = new IxvotiaFilterProgressTreeSubItem() { Action = IxvotiaFileItemAction.Parsing, Status = IxvotiaFileItemStatus.NotStarted, Type = IxvotiaFileItemType.Partition, FileNumber = in_fileNumber, LogNumber = "1", PartitionNumber = "1" };
            this.SubFiles = new MvxObservableCollection<IxvotiaFilterProgressTreeSubItem>();

            this.SubFiles.Add(item);
        }

        #region Properties

        public IxvotiaFileItemAction Action { get; set; }

        public IxvotiaFileItemStatus Status { get; set; }

        /// <summary>
        /// The type of item in the tree (i.e. file, partition, etc)
        /// </summary>
        public IxvotiaFileItemType Type { get; set; }

        public string FileNumber { get; set; }

        public string FullPath { get; set; }

        /// <summary>
        /// Reads as the last path segment of FullPath, but setting it replaces the whole FullPath.
        /// </summary>
        public string Name { get => GetSourceFileName(FullPath); set { FullPath = value; } }

        /// <summary>
        /// Joins an action phrase with a status phrase. Any Action other than Parsing, Reading or
        /// Summarizing reads as filtering, and any Status other than NotStarted or InProgress reads
        /// as completed; Reading with InProgress gives "Processing parsed source data ... in
        /// progress ".
        /// </summary>
        public string StatusDescription
        {
            get
            {
                var stringOut = "Parsing source data ... not started";
                if (Action == IxvotiaFileItemAction.Parsing)
                {
                    stringOut = "Parsing source data ...";
                }
                else if (Action == IxvotiaFileItemAction.Reading)
                {
                    stringOut = "Processing parsed source data ...";
                }
                else if (Action == IxvotiaFileItemAction.Summarizing)
                {
                    stringOut = "Summarizing filtered data ...";
                }
                else
                {
                    stringOut = "Filtering source data ...";
                }
                if (Status == IxvotiaFileItemStatus.NotStarted)
                {
                    stringOut += " Not started ";
                }
                else if (Status == IxvotiaFileItemStatus.InProgress)
                {
                    stringOut += " in progress ";
                }
                else
                {
                    stringOut += " completed ";
                }
                return stringOut;
            }
            // Assignments are discarded; the text is always rebuilt from Action and Status.
            set
            {

            }
        }
        public string TypeImage
        {
            get
            {
                string imageOut;
                // A Source node shows the file icon whatever its Action; other nodes show the
                // parse icon only while parsing.
                if (Type == IxvotiaFileItemType.Source)
                {
                    imageOut = "/Views/file.png";
                }
                else if (Action != IxvotiaFileItemAction.Parsing)
                    imageOut = "/Views/filter.png";
                else
                    imageOut = "/Views/parse_16x.png";
                return imageOut;
            }
        }
        public bool IsExpanded
        {
            // True only when there is at least one non-null child, so the null placeholder from
            // ClearChildren reads as collapsed.
            get => StatusTreeChildren?.Count(f => f != null) > 0;
            set
            {
                if (value)
                {
                    Expand();
                }
                else
                {
                    ClearChildren();
                }
            }
        }
        #endregion
        #region Methods
        public bool CanExpand() => Type == IxvotiaFileItemType.Source;

        public void ClearChildren()
        {
            // A new collection is assigned instead of calling Clear because after Expand the
            // children list is the SubFiles instance itself, and clearing it would delete the
            // partitions.
            StatusTreeChildren = new MvxObservableCollection<IxvotiaFilterProgressTreeSubItem>();

            // re-add a dummy so the expansion throbber is displayed if this item is a source
            if (Type == IxvotiaFileItemType.Source)
            {
                StatusTreeChildren.Add(null);
            }
        }

        public void Expand()
        {
            if (Type != IxvotiaFileItemType.Source)
                return;
            // Shares the SubFiles instance, so partitions added to SubFiles later appear without
            // another Expand.
            this.StatusTreeChildren = SubFiles;
        }


        #endregion // Methods
        #region Helper Methods
        private string GetSourceFileName(string sourceName)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                return string.Empty;
            }
            // Slashes are normalised only for the search, while the substring is cut from the
            // original text; for example, a/b\c.csv gives c.csv.
            var sIndex = sourceName.Replace('/', '\\').LastIndexOf('\\');
            if (sIndex < 0)
            {
                return sourceName;
            }
            return sourceName.Substring(sIndex + 1);
        }
        #endregion // Helper Methods
    }
}
