/*
 * Holds progress information for a filtering run in two plain data classes. One class is a single
 * row of a progress tree for one file; the other groups three independent enum states for the
 * whole run. The tree row turns its log and partition numbers into a display name. The status
 * object starts its message and partition states at Idle and takes its run state from the caller.
 * After that, each state can be set in any order or combination, with no checks.
 */
using System;
using WellaVik.Core.Models;

namespace WellaVik.Core.Models
{
    /// <summary>
    /// One file's entry in a progress tree. Every property is settable with no validation, and the
    /// string properties stay null until they are assigned.
    /// </summary>
    public class IxvotiaFilterProgressTreeSubItem
    {
        public IxvotiaFileItemAction Action
        {
            get;
            set;
        }
        public IxvotiaFileItemStatus Status
        {
            get;
            set;
        }
        public IxvotiaFileItemType Type
        {
            get;
            set;
        }
        public string FileName
        { 
            get; 
            set; 
        }

        /// <summary>
        /// FileNumber, LogNumber and PartitionNumber are strings, so they sort and compare as text
        /// and not as numbers.
        /// </summary>
        public string FileNumber
        { 
            get; 
            set; 
        }

        public string LogNumber
        {
            get;
            set;
        }
        public string PartitionNumber
        {
            get;
            set;
        }
        public string Name
        {
            // Rebuilt on every read. With LogNumber "3" and PartitionNumber "1" it gives "Log 3
            // Partition 1". Null parts join as empty text, so an unset row reads "Log  Partition
            // ".
            get { return "Log " + LogNumber + " Partition " + PartitionNumber; }
        }

        public string StatusDescription
        { 
            get; 
            set; 
        }

    }

    /// <summary>
    /// Each of the three states is stored separately, and nothing here ties one to another.
    /// </summary>
    public class IxvotiaFilterStatus
    {

        #region  =========================== Class Constants Definitions & Enumerations =========================
        //---------------------------------------------------------------------------------------------------
        //
        // Class Enumerations
        public enum MessageStatus
        {
            /// <summary>
            /// NA is the zero value, so default(MessageStatus) is NA, not Idle.
            /// </summary>
            NA,
            Idle,
            PartitioningFiles,
            Readinginput,
            PreparingToFilter,
            BuildingFilterFile,
            BuildingFilterTable,
            BuildingSensorTagData,
            BuildingSummaryTable,
            LoadingFile,
            WritingDatabase,
            Complete,
            Fail,
        }
        public enum FilterRunStatus
        {
            /// <summary>
            /// Idle is the zero value here, whereas MessageStatus and PartitionFileStatus put NA at
            /// zero.
            /// </summary>
            Idle,
            BuildingDataTable,
            BuildingFinalOutputFiles,
            ParsingSourceFiles,
            FilteringParsedFiles,
            FilteringParsedFilesComplete,
            FilteringParsedFilesClear,
            FilteringParsedFilesStart,
            ReadingParsedFiles,
            ReadingParsedFileComplete,
            ReadingParsedFilesStart,
            Data_Not_Started,
        }
        public enum PartitionFileStatus
        {
            NA,
            Idle,
            RenderingPartitionSummaryFile,
            PartitionFileBuilt,
            PartitionSummaryFileBuilt,
            PartitionSummaryFileRendered,
            Fail,
        }

        #endregion ========================= Class Constants Definitions ==========================

        #region  =========================== Class Data Members & Properties  ==========================
        //---------------------------------------------------------------------------------------------------
        // Class Data Members
        //
        // Class Properties
        //
        private MessageStatus _MsgStatus;
        /// <summary>
        /// Plain wrapper over the backing field. Any value is accepted, including an integer cast
        /// that matches no named member.
        /// </summary>
        public MessageStatus MsgStatus
        {
            get { return _MsgStatus; }
            set { _MsgStatus = value; }
        }
        //
        private PartitionFileStatus _PartitionStatus;
        public PartitionFileStatus PartitionStatus
        {
            get { return _PartitionStatus; }
            set { _PartitionStatus = value; }
        }
        //
        private FilterRunStatus _RunStatus;
        public FilterRunStatus RunStatus
        {
            get { return _RunStatus; }
            set { _RunStatus = value; }
        }

        #endregion ================== Class Data Members & Properties  ==================

        #region  ===================================== Class Implementation ===================================
        //--------------------------------------------------------------------------------------------
        //Public Class Methods
        //--------------------------------------------------------------------------------------------
        public IxvotiaFilterStatus(FilterRunStatus runStatus)
        {
            // Message and partition states start at Idle instead of their zero value NA. The run
            // state is whatever the caller passes, for example Data_Not_Started.
            _MsgStatus = MessageStatus.Idle;
            _PartitionStatus = PartitionFileStatus.Idle;
            _RunStatus = runStatus;
        }

        #endregion ================================== Class Implementation ==================================

    }
}
