/*
 * Runs the filter status screen. After navigation hands it the filter parameters, it asks the user
 * for each input file, then parses and filters the files one after another, showing progress as a
 * tree of source files and their partitions. Prepare has to run before Initialize, because both
 * selection and filtering read the stored parameters, and selection writes the chosen paths into
 * its CsvInputFiles. Reports from parsing and filtering go through one Progress<T> that updates
 * StatusMessage, and on a failed report ErrorMessage as well. Other errors are also shown in
 * ErrorMessage, and processing moves on to the next file.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class FilterPostProcessStatusViewModel : MvxViewModel<IxvotiaPostProcessFilterParams>
    {
        private string _ErrorMessage = "";
        private string _StatusMessage = "";
        private IxvotiaPostProcessFilterParams _FilterParams;

        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// A new command is built on every read, so the running guard of one instance doesn't carry
        /// over to the next read.
        /// </summary>
        public IMvxAsyncCommand CloseAsyncCommand
        {
            get { return new MvxAsyncCommand(GoBack); }
        }

        /// <summary>
        /// One item for each input file that has a path, numbered by its 1-based position; with
        /// file 2 skipped the items are "1" and "3".
        /// </summary>
        public MvxObservableCollection<IxvotiaFilterProgressTreeItem> SourceFiles { get; } = new MvxObservableCollection<IxvotiaFilterProgressTreeItem>();

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { SetProperty(ref _ErrorMessage, value); }
        }
        public string StatusMessage
        {
            get { return _StatusMessage; }
            set { SetProperty(ref _StatusMessage, value); }
        }

        public FilterPostProcessStatusViewModel(IMvxNavigationService navigationService)
        {
            this._navigationService = navigationService;
        }

        public override void Prepare(IxvotiaPostProcessFilterParams filterParams)
        {
            _FilterParams = filterParams;
        }

        /// <summary>
        /// Selection finishes before filtering starts, and Initialize completes only after every
        /// file has been filtered.
        /// </summary>
        public override async Task Initialize()
        {
            await base.Initialize();
            SelectInputFiles();
            await FilterInputFilesAsync();
        }

        private void SelectInputFiles()
        {
            var registryParams = new IxvotiaRegistryParams();
            string lastDataFolder = registryParams.LoadLastFilterDataFolder();
            for (int iIdx = 0; iIdx < _FilterParams.FilterFileCnt; iIdx++)
            {
                // With FilterFileCnt 3 and iIdx 0 this gives "Select Trident receiver data file 1
                // of 3 to filter."
                string sPrompt = "Select Trident receiver data file " + Convert.ToString(iIdx + 1) + " of " + Convert.ToString(_FilterParams.FilterFileCnt) + " to filter.";
                try
                {
                    // If selection throws, the entry keeps its earlier value and the loop carries
                    // on with the next file.
                    _FilterParams.CsvInputFiles[iIdx] = IxvotiaTextFile.SelectTextFile(lastDataFolder, sPrompt);
                }
                catch (Exception eSelect)
                {
                    ErrorMessage = "Error selecting the files to filter: " + eSelect.Message;
                }
                // The folder of each chosen file becomes the start folder of the next prompt. If
                // no file is chosen, the loaded folder is saved back unchanged.
                if (_FilterParams.CsvInputFiles[iIdx] != null)
                {
                    lastDataFolder = Path.GetDirectoryName(_FilterParams.CsvInputFiles[iIdx]);
                }
            }
            registryParams.SaveLastDataFolder(lastDataFolder);
        }

        private async Task FilterInputFilesAsync()
        {
            // Progress<T> captures the current synchronization context here, so ReportProgress
            // runs on it, or on the thread pool if there is none.
            IProgress<IxvotiaProgressReport> progress = new Progress<IxvotiaProgressReport>(ReportProgress);
            for (int iSource = 0; iSource < _FilterParams.FilterFileCnt; iSource++)
            {
                string sFile = _FilterParams.CsvInputFiles[iSource];
                // A file whose selection gave null gets no tree item and is not processed.
                if (sFile == null) { continue; }
                var sourceFile = new IxvotiaFilterProgressTreeItem(Convert.ToString(iSource + 1), sFile) { Status = IxvotiaFileItemStatus.InProgress };
                SourceFiles.Add(sourceFile);

                var parsedFiles = new IxvotiaTridentParsedFiles(progress, sFile, iSource);
                await parsedFiles.ParseCsvInputFileAsync();
                if (parsedFiles.IsError)
                {
                    ErrorMessage = parsedFiles.StatusMessage;
                    // A file that failed to parse is marked done with no partitions filtered, and
                    // the next file still runs.
                    sourceFile.Status = IxvotiaFileItemStatus.Completed; // parsing ended at the error shown
                    continue;
                }

                sourceFile.Action = IxvotiaFileItemAction.Filtering;
                // Cleared so that the tree lists only the partitions filtered below.
                sourceFile.SubFiles.Clear();
                for (int iParsed = 0; iParsed < parsedFiles.ParsedFileItems.Count; iParsed++)
                {
                    var parsedItem = parsedFiles.ParsedFileItems[iParsed];
                    var subFile = new IxvotiaFilterProgressTreeSubItem
                    {
                        Action = IxvotiaFileItemAction.Filtering,
                        Status = IxvotiaFileItemStatus.InProgress,
                        Type = IxvotiaFileItemType.Partition,
                        FileName = parsedItem.FileName,
                        FileNumber = sourceFile.FileNumber,
                        LogNumber = parsedItem.LogNumTxt,
                        PartitionNumber = parsedItem.PartitionNumTxt
                    };
                    sourceFile.SubFiles.Add(subFile);

                    // A new filter object per parsed partition; reading must come before
                    // filtering, since both use the same parsed item.
                    var filterData = new IxvotiaFilterTridentData(progress, iParsed, _FilterParams, iSource);
                    await filterData.ReadCsvInputFileAsync(parsedItem);
                    await filterData.FilterCsvInputFileAsync(progress, parsedItem);
                    subFile.Status = IxvotiaFileItemStatus.Completed;
                    // A null StatusMessage counts as success. Any message becomes the partition's
                    // description and also ErrorMessage, so the last failing partition's text is
                    // the one left showing.
                    subFile.StatusDescription = filterData.StatusMessage ?? "Filtered";
                    if (filterData.StatusMessage != null) { ErrorMessage = filterData.StatusMessage; }
                }
                sourceFile.Action = IxvotiaFileItemAction.StatusComplete;
                sourceFile.Status = IxvotiaFileItemStatus.Completed;
            }
            StatusMessage = "Filtering finished";
        }

        private void ReportProgress(IxvotiaProgressReport report)
        {
            StatusMessage = "File " + Convert.ToString(report.CurrentSourceFileIdx + 1) + ": " + report.RunStatus + " " + report.FilterMsgStatus + " " + report.FilterProgressMessage;
            // A failed report with empty text leaves ErrorMessage as it was.
            if (report.FilterMsgStatus == IxvotiaFilterStatus.MessageStatus.Fail && report.FilterStatusMessage != "")
            {
                ErrorMessage = report.FilterStatusMessage;
            }
        }

        private async Task GoBack()
        {
            await this._navigationService.Close(this);
        }
    }
}
