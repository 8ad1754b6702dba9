/*
 * Declares the contract for a filter that post-processes detection data into output files.
 * InitializeFilter hands an implementation its files, filter parameters and sensor tag info, which
 * it exposes back as properties. HasFilterBeenInitialized and ErrorMessage report its state. The
 * asynchronous members build output files, and BuildFilterOutputAsync reports progress through the
 * supplied IProgress. Row, ProgressStep and TotalSteps are position counters that callers can set.
 */
using System;
using System.Data;
using System.Threading.Tasks;

namespace WellaVik.Core.Models
{
    public interface IFilterMethod
    {
        bool HasFilterBeenInitialized { get; }
        bool IsRemovingFilteredData { get; set; }
        string ErrorMessage { get; }
        string Miles { get; }
        int Row { get; set; }
        long ProgressStep { get; set; }
        long TotalSteps { get; set; }

        IxvotiaFilterBuildUtilities FilterBuild { get; set; }
        IxvotiaFilterDbTable Detections { get; set; }
        IxvotiaFilterFiles FilterFiles { get; set; }
        IxvotiaPostProcessFilterParams FilterInputParams { get; set; }
        IxvotiaSensorTagInfo SensorTagInfo { get; set; }
        DataTable TagTable { get; set; }
        IxvotiaFilterStatus FilterStatus { get; set; }

        Task BuildFilterNonSummaryFilesAsync(DataTable in_TagTbl, IxvotiaFilterFiles in_Files);
        Task BuildFilterOutputAsync(IProgress<IxvotiaProgressReport> in_progress, IxvotiaFilterFiles in_Files, string in_LogStart);

        void InitializeFilter(
            IxvotiaFilterFiles in_Files,
            IxvotiaPostProcessFilterParams in_FilterInputParams,
            IxvotiaSensorTagInfo in_SensorTagInfo);

        void DefineTbl();
        Task ProcessCsvDataLineAsync(string in_Line);
        void ProcessFiles(string in_partitionNumStr, string in_oldLogStart);
        Task TagTable_SortAsync();

    }
}
