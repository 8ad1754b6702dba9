/*
 * Merges the CSV logs of one or more nodes into one combined file per node, driven from a screen.
 * StartFileCombineAsync asks for a seed file per node, takes each node's serial from the seed
 * path, rejects repeated serials and then runs CombineFilesAsync once per node. That method builds
 * a header shell from the seed and splits the raw logs into segment files. It joins the hourly and
 * daily files into two intermediate files, stitches those into the combined file through
 * AddFileToMainCombineFileAsync, and deletes the intermediates. The steps share the combined file
 * path, the log and combine timestamps, and _Miles, a step marker that every catch block puts into
 * its error message.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

using WellaVik.Core.Models;

namespace WellaVik.Core.ViewModels {

    /// <summary>
    /// Prepare has to run before the start command. It sets the node count to 1 and creates the
    /// registry parameters object that the start command later uses to save the last folder.
    /// </summary>
    public class CombineFilesViewModel : MvxViewModel<IxvotiaRegistryParams> {

        /// <summary>
        /// Each command property builds a new MvxAsyncCommand every time it is read, wrapping one
        /// of the private handlers below.
        /// </summary>
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(GoBack);

        public IMvxAsyncCommand StartFileCombineAsyncCommand => new MvxAsyncCommand(StartFileCombineAsync);

        /// <summary>
        /// The down and up commands change _numNodes directly and then raise NumUpDnNodes so the
        /// view reads the count again.
        /// </summary>
        public IMvxAsyncCommand NumNodesCmdDownAsyncCommand => new MvxAsyncCommand(NumNodesCmdDownAsync);

        public IMvxAsyncCommand NumNodesCmdUpAsyncCommand => new MvxAsyncCommand(NumNodesCmdUpAsync);

        //--------- Visible Booleans -------------------------
        private bool _isCombineProgressBarVisible;
        /// <summary>
        /// The visibility flags below all go through SetProperty, which raises the change.
        /// StartFileCombineAsync also writes some backing fields directly, and those writes need a
        /// separate RaisePropertyChanged by name.
        /// </summary>
        public bool IsCombineProgressBarVisible {
            get => _isCombineProgressBarVisible;
            private set => SetProperty(ref _isCombineProgressBarVisible, value);
        }

        private bool _isCombineStartButtonVisible;
        public bool IsCombineStartButtonVisible {
            get => _isCombineStartButtonVisible;
            private set => SetProperty(ref _isCombineStartButtonVisible, value);
        }

        private bool _isCurrentlyLabelVisible;
        public bool IsCurrentlyLabelVisible {
            get => _isCurrentlyLabelVisible;
            private set => SetProperty(ref _isCurrentlyLabelVisible, value);
        }

        private bool _isErrorMessageVisible;
        public bool IsErrorMessageVisible {
            get => _isErrorMessageVisible;
            private set => SetProperty(ref _isErrorMessageVisible, value);
        }

        private bool _isFileNameVisible;
        public bool IsFileNameVisible {
            get => _isFileNameVisible;
            private set => SetProperty(ref _isFileNameVisible, value);
        }

        private bool _isFileStatusVisible;
        public bool IsFileStatusVisible {
            get => _isFileStatusVisible;
            private set => SetProperty(ref _isFileStatusVisible, value);
        }

        private bool _isLastFileLabelVisible;
        public bool IsLastFileLabelVisible {
            get => _isLastFileLabelVisible;
            private set => SetProperty(ref _isLastFileLabelVisible, value);
        }

        private bool _isLastFileNameVisible;
        public bool IsLastFileNameVisible {
            get => _isLastFileNameVisible;
            private set => SetProperty(ref _isLastFileNameVisible, value);
        }

        private bool _isListBxSerNum1Visible;
        public bool IsListBxSerNum1Visible {
            get => _isListBxSerNum1Visible;
            private set => SetProperty(ref _isListBxSerNum1Visible, value);
        }

        private bool _isCombineFileStatusMessageVisible;
        public bool IsCombineFileStatusMessageVisible {
            get => _isCombineFileStatusMessageVisible;
            private set => SetProperty(ref _isCombineFileStatusMessageVisible, value);
        }

        private bool _isNumUpDnNodesVisible;
        public bool IsNumUpDnNodesVisible {
            get => _isNumUpDnNodesVisible;
            private set => SetProperty(ref _isNumUpDnNodesVisible, value);
        }

        private bool _isSerialNumberVisible;
        public bool IsSerialNumberVisible {
            get => _isSerialNumberVisible;
            private set => SetProperty(ref _isSerialNumberVisible, value);
        }

        //--------- Visible Strings -------------------------
        private string _cancelButton = "Cancel";
        /// <summary>
        /// Shows "Cancel" while work is possible and is switched to "Exit" once every node has been
        /// processed.
        /// </summary>
        public string CancelBtn {
            get => _cancelButton;
            private set => SetProperty(ref _cancelButton, value);
        }

        /// <summary>
        /// Built in the catch blocks as a fixed per-method error code, then "Diag: " with the
        /// current step marker, then the exception message.
        /// </summary>
        private string _errorMessage;
        public string ErrorMessage {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        private string _fileName;
        public string FileName {
            get => _fileName;
            private set => SetProperty(ref _fileName, value);
        }

        private string _lblCurrently;
        public string LblCurrently {
            get => _lblCurrently; 
            private set => SetProperty(ref _lblCurrently, value); 
        }

        private string _lastFileName;
        public string LastFileName {
            get => _lastFileName;
            private set => SetProperty(ref _lastFileName, value);
        }

        private string _lastFileNameLbl;
        public string LastFileNameLbl {
            get => _lastFileNameLbl;
            private set => SetProperty(ref _lastFileNameLbl, value);
        }

        private string _nodeFileStatus;
        public string NodeFileStatus {
            get => _nodeFileStatus;
            private set => SetProperty(ref _nodeFileStatus, value);
        }

        private string _combineFileStatusMessage;
        public string CombineFileStatusMessage {
            get => _combineFileStatusMessage;
            private set => SetProperty(ref _combineFileStatusMessage, value);
        }

        private int _numNodes;
        private string _numNodesStr;
        /// <summary>
        /// The getter formats _numNodes rather than the stored string, so the view shows the value
        /// the commands clamp. The setter parses with Convert.ToInt32, which gives 0 for null and
        /// throws FormatException for non-numeric text such as an empty box.
        /// </summary>
        public string NumUpDnNodes {
            get { return Convert.ToString(_numNodes); }
            set {
                SetProperty(ref _numNodesStr, value);
                _numNodes = Convert.ToInt32(_numNodesStr);
            }
        }

        private string _serialNumber;
        public string SerialNumber {
            get => _serialNumber;
            private set => SetProperty(ref _serialNumber, value);
        }

        /// <summary>
        /// Recreated empty at each start and filled with one serial per picked seed file. Items are
        /// added in place, so the start method raises SerNum1List by name after each Add.
        /// </summary>
        private List<string> _serNum1List;
        public List<string> SerNum1List {
            get => _serNum1List;
            private set => SetProperty(ref _serNum1List, value);
        }

        //*** Data needed for IXVOTIA Combine data program

        string _CombinedFileName = "";
        /// <summary>
        /// Folder the file picker opens in. It is loaded in Prepare, replaced by the folder of each
        /// picked seed file, and saved once all seeds are picked.
        /// </summary>
        private string _lastDataFolder;
        /// <summary>
        /// Step marker assigned before each stage. It takes part in no logic and is only copied
        /// into error messages, so a failure shows which stage threw.
        /// </summary>
        private string _Miles;

        /// <summary>
        /// Created in Prepare; used to read the last folder there and to store it after the seeds
        /// are chosen.
        /// </summary>
        private IxvotiaRegistryParams _IxvotiaRegistryParams;
        /// <summary>
        /// Earliest start time of the combined file. It is reset per node in CombineFilesAsync,
        /// lowered in CheckTmpFileForStartTimeStampAndIfEmptyAsync, and compared in
        /// TransferStitchNodeFileAsync to decide which source is read first.
        /// </summary>
        private IxvotiaSonicReceiverTimeStamp _CombineStartTimeStamp;
        /// <summary>
        /// Start and end time of the node file being added. They are set by
        /// CheckNodeFileForDataAndTimeStampsAsync and updated again by the transfer methods while
        /// they read.
        /// </summary>
        private IxvotiaSonicReceiverTimeStamp _LogEndTimeStamp;
        private IxvotiaSonicReceiverTimeStamp _LogStartTimeStamp;

        /// <summary>
        /// Created at each start to call TickTimer every second, beginning 1.4 s later, on a
        /// thread-pool thread. Disposed after the node loop finishes.
        /// </summary>
        private System.Threading.Timer timer;
        private readonly IMvxNavigationService _navigationService;

        public CombineFilesViewModel(IMvxNavigationService navigationService) {
            _navigationService = navigationService;
        }

        /// <summary>
        /// Adds one intermediate file to the combined file. It scans the file for data and
        /// timestamps, rebuilds the combined file from a temporary copy, and then merges in either
        /// line by line (combined file still empty) or by time (combined file already holds data).
        /// </summary>
        private async Task AddFileToMainCombineFileAsync(string nodeFileIn, string directoryIn) {
            IsFileNameVisible = true;
            FileName = nodeFileIn;
            await RaisePropertyChanged("IsFileNameVisible");
            await RaisePropertyChanged("FileName");


            _Miles = "4000";
            // Paths throughout this class are joined with a literal backslash.
            string sFileIn = directoryIn + "\\" + nodeFileIn;
            FileStream fsInputNodeFile = new FileStream(sFileIn, FileMode.Open);
            StreamReader srInputNodeFile = new StreamReader(fsInputNodeFile);

            // The scan also sets _LogStartTimeStamp and _LogEndTimeStamp, which the transfer step
            // reads.
            bool fFoundData = await CheckNodeFileForDataAndTimeStampsAsync(srInputNodeFile);

            // A file without a data row leaves the combined file untouched.
            if (fFoundData) {
                _Miles = "5500";
                // For example "A_Combined_B.csv" gives "A_Combined_BTmp.csv". The delete comes
                // first because File.Copy without overwrite throws when the target exists;
                // File.Delete of a missing file does nothing.
                string sTemporaryFileName = _CombinedFileName.Replace(".csv", "Tmp.csv");
                File.Delete(sTemporaryFileName);
                File.Copy(_CombinedFileName, sTemporaryFileName);
                FileStream fsCombineTmp = new FileStream(sTemporaryFileName, FileMode.Open);
                StreamReader srCombineTmpFile = new StreamReader(fsCombineTmp);

                // This call truncates and rewrites the combined file, so from here on the
                // temporary copy is the only full source of the old combined content.
                bool fEmpty = await CheckTmpFileForStartTimeStampAndIfEmptyAsync(srCombineTmpFile);

                // Both readers were moved forward by the scans. Resetting Position alone would
                // leave stale text in the StreamReader buffer, so DiscardBufferedData is also
                // needed before reading from the top again.
                fsInputNodeFile.Position = 0; srInputNodeFile.DiscardBufferedData();
                fsCombineTmp.Position = 0; srCombineTmpFile.DiscardBufferedData();

                // An empty combined file, meaning headers and a File End with no data rows, takes
                // the line-for-line copy. Otherwise rows are merged by time.
                if (fEmpty) {
                    await TransferInFirstNodeFileAsync(srInputNodeFile, srCombineTmpFile);

                } else {
                    await TransferStitchNodeFileAsync(srInputNodeFile, srCombineTmpFile);
                }
                fsCombineTmp.Close();
                File.Delete(sTemporaryFileName);
            } 
            srInputNodeFile.Close();
            fsInputNodeFile.Close();
            fsInputNodeFile.Dispose();

            await Task.Delay(1000);
        }

        /// <summary>
        /// Reads the node file from the top and returns true when a data row follows the SiteName
        /// header. It records the first Start or Resume stamp and the latest End stamp seen. It
        /// stops at the first End that comes after data has been found.
        /// </summary>
        private async Task<bool> CheckNodeFileForDataAndTimeStampsAsync(StreamReader srCurrentNodeFileIn) {
            bool fFoundData = false;
            string sLine = srCurrentNodeFileIn.ReadLine();
            bool fStart = false;
            bool fDone = false;
            _LogStartTimeStamp = new IxvotiaSonicReceiverTimeStamp();
            _LogEndTimeStamp = new IxvotiaSonicReceiverTimeStamp();

            // sLine always holds the line read before the EndOfStream test, so each pass works on
            // the line read by the previous pass.
            while (!fDone && (!srCurrentNodeFileIn.EndOfStream)) {
                await Task.Delay(10);
                _Miles = "5000";
                // Any line containing "End" matches, such as "File End: ...". The text after the
                // first ": " is parsed with a leading space added. An End seen before any data
                // only records the stamp, and scanning goes on.
                if (sLine.Contains("End")) {
                    _Miles = "5100";
                    string[] sD = sLine.Split(new string[] { ": " }, StringSplitOptions.None);
                    _LogEndTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                    if (fFoundData) {
                        fDone = true;
                    }

                } else if ((sLine.Contains("Start:") || sLine.Contains("Resume")) && (!fStart)) {
                    _Miles = "5200";
                    string[] sD = sLine.Split(new string[] { ": " }, StringSplitOptions.None);
                    _LogStartTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                    fStart = true;

                } else if (sLine.Contains("SiteName")) {
                    _Miles = "5300";
                    // Skips the line right after the header and tests the one after it. A line
                    // with 13 or more comma fields (12 or more commas) counts as data.
                    sLine = srCurrentNodeFileIn.ReadLine();
                    sLine = srCurrentNodeFileIn.ReadLine();
                    string[] sD = sLine.Split(new string[] { "," }, StringSplitOptions.None);
                    if (sD.Length > 12) {
                        fFoundData = true;
                    }

                }
                sLine = srCurrentNodeFileIn.ReadLine();
            }
            _Miles = "5400";
            return fFoundData;
        }

        /// <summary>
        /// Copies the header from the temporary copy into a freshly truncated combined file, fixing
        /// up the start stamp on the way. It then looks past the header and returns true only if an
        /// End line turns up before any data row.
        /// </summary>
        private async Task<bool> CheckTmpFileForStartTimeStampAndIfEmptyAsync(StreamReader srCombineTmpFileIn) {

            // FileMode.Create truncates the combined file, which is why the caller copies it to
            // the temporary file first.
            FileStream fsOutputData = new FileStream(_CombinedFileName, FileMode.Create);
            StreamWriter swData = new StreamWriter(fsOutputData);
            string sCombineLine = "";

            /// Compare Start TimeStamps
            while (!sCombineLine.Contains("SiteName") && (!srCombineTmpFileIn.EndOfStream)) {
                await Task.Delay(10);
                _Miles = "6000";
                sCombineLine = srCombineTmpFileIn.ReadLine();
                if (sCombineLine.Contains("Start:") || sCombineLine.Contains("Resume")) {
                    string[] sD = sCombineLine.Split(new string[] { ": " }, StringSplitOptions.None);
                    string sDateTimeStamp;
                    // The shell writes a bare "File Start:", which has no ": " to split on. That
                    // gives a one-element array, so sD[1] throws, and the catch turns the failure
                    // into an empty stamp.
                    try {
                        sDateTimeStamp = sD[1];
                    } catch (Exception) {
                        sDateTimeStamp = "";
                    }
                    if (sDateTimeStamp == "") {
                        // A start line with no stamp gets the node log's start appended. This is
                        // how the first added file supplies the combined file's start time.
                        sCombineLine += _LogStartTimeStamp.DateTimeStamp;
                    } else {
                        _CombineStartTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sDateTimeStamp);
                        // Keeps the earlier of the stored combine start and the node log start.
                        if ((_LogStartTimeStamp.dtDateTime < _CombineStartTimeStamp.dtDateTime)) {
                            _CombineStartTimeStamp = _LogStartTimeStamp;
                        }
                    }
                }
                swData.WriteLine(sCombineLine);
            }


            /// check for Empty File
            sCombineLine = srCombineTmpFileIn.ReadLine();
            swData.WriteLine(sCombineLine);
            sCombineLine = srCombineTmpFileIn.ReadLine();

            bool fDone = false;
            bool fEmpty = false;
            // For a fresh shell the lines after SiteName are blank, blank, "File End:". The first
            // blank has one field, so the next read returns "File End:", which contains "End" and
            // yields true. Reaching the end of the copy first leaves the result false.
            while (!fDone && (!srCombineTmpFileIn.EndOfStream)) {
                _Miles = "7000";
                await Task.Delay(10);
                string[] sD = sCombineLine.Split(new string[] { "," }, StringSplitOptions.None);

                if (sD.Length > 12) {
                    _Miles = "7100";
                    fDone = true;
                } else {
                    _Miles = "7200";
                    sCombineLine = srCombineTmpFileIn.ReadLine();
                    if (sCombineLine.Contains("End")) {
                        fEmpty = true;
                        fDone = true;
                    }
                }
            }
            _Miles = "7300";

            swData.Close();
            _Miles = "7310";
            fsOutputData.Close();
            return fEmpty;
        }

        /// <summary>
        /// Runs the whole merge for one node. Order matters: the shell must exist before any file
        /// is added, the segment files must exist before the hourly list is taken, and the
        /// intermediates are removed only after both have been added. Errors from this method and
        /// from the helpers without their own catch end up in its catch block.
        /// </summary>
        private async Task CombineFilesAsync(string directoryIn, string seedFileNameIn, string destinationFileNameIn, string nodeSerNumIn) {

            try {
                string[] sFileList;
                _Miles = "2000";

                // Set before the shell is written, because the shell and every later step open
                // this path.
                _CombinedFileName = directoryIn + "\\" + destinationFileNameIn;

                // *** Output Directory ** //**
                _CombineStartTimeStamp = new IxvotiaSonicReceiverTimeStamp();
                // Errors from a seed without a SiteName line surface here and are caught below.
                await CreateNewCombineFileShellAsync(seedFileNameIn, destinationFileNameIn);

                _Miles = "3800"; 
                // The "_" list holds the raw log files. Names containing H or D are left out, so
                // segment files and daily files are excluded.
                sFileList = await GetFileListAsync(directoryIn, nodeSerNumIn, "_");

                // Writes one "H...T.csv" segment file per logged session that contains data; the
                // next list picks these up.
                await MakeHourlyTempFilesAsync(sFileList, directoryIn);

                _Miles = "3600";
                // The "H" list matches the new segment files along with any other names containing
                // H.
                sFileList = await GetFileListAsync(directoryIn, nodeSerNumIn, "H");
                string sHourlyCombinedFile = await CombineHourlyFilesAsync(sFileList, directoryIn, destinationFileNameIn);
                
                _Miles = "3700";
                sFileList = await GetFileListAsync(directoryIn, nodeSerNumIn, "D");
                string sDailyCombinedFile = await CombineDailyFilesAsync(sFileList, directoryIn, destinationFileNameIn);
                
                // Only the first two slots are filled, and the loop below skips null slots. The
                // hourly file is added before the daily file.
                sFileList = new string[5];
                sFileList[0] = sHourlyCombinedFile;
                sFileList[1] = sDailyCombinedFile;

                CombineFileStatusMessage = "Combining the temporarily combined daily and hourly files.";
                await RaisePropertyChanged("CombineFileStatusMessage");

                foreach (string sNodeFile in sFileList) {
                    await Task.Delay(10);
                    if (sNodeFile != null) {
                        await AddFileToMainCombineFileAsync(sNodeFile, directoryIn);
                        _Miles = "10000";
                    }
                }

                _Miles = "10100";
                // The "T" list matches the segment files and also the _HrTC and _DayTC
                // intermediates, since both names contain T and not "Com". The combined file
                // itself is left alone because its name contains "Com".
                sFileList = await GetFileListAsync(directoryIn, nodeSerNumIn, "T");
                foreach (string sNodeFile in sFileList) {
                    await Task.Delay(10);
                    _Miles = "11000";
                    if ((sNodeFile != null)) {
                        string sNewFileNameFull = directoryIn + "\\" + sNodeFile;
                        // A failed delete is tried once more. If the retry also throws, the
                        // exception reaches the outer catch.
                        try {

                            File.Delete(sNewFileNameFull);

                        } catch (Exception) {
                            File.Delete(sNewFileNameFull);
                        }
                    }
                }
                _Miles = "12000";
                IsFileNameVisible = true;
                await RaisePropertyChanged("IsFileNameVisible ");
            }
            catch (Exception e) {
                ErrorMessage = "Error 03000100: Diag: " + _Miles + ". " + e.Message; 
                IsErrorMessageVisible = true;
                await RaisePropertyChanged("ErrorMessage");
                await RaisePropertyChanged("IsErrorMessageVisible");
            };
        }

        /// <summary>
        /// Concatenates the sorted daily files into one "_DayTC" file. The first file's header
        /// lines are kept, each data row gets its source file name and the current log start
        /// appended, and a File End line with the last seen end stamp is added. Errors are shown in
        /// the view and the output name is still returned.
        /// </summary>
        private async Task<string> CombineDailyFilesAsync(string[] dailyFilesIn, string dirIn, string destinationCmbFileIn) {
            bool fFirstFile = true;
            int fileNum = 0;
            string sMiles = "30000";
            string sFileOut = "";
            string[] sDailyFileList = dailyFilesIn;
            IxvotiaSonicReceiverTimeStamp LogDayEndTimeStamp = new IxvotiaSonicReceiverTimeStamp();
            IxvotiaSonicReceiverTimeStamp LogDayStartTimeStamp = new IxvotiaSonicReceiverTimeStamp();
            string sLineIn;
            try {
                // For example "A_Combined_B.csv" becomes "A_DayTC_B.csv".
                sFileOut = destinationCmbFileIn.Replace("_Combined", "_DayTC");
                string sOutFileFull = dirIn + "\\" + sFileOut;
                File.Delete(sOutFileFull);

                CombineFileStatusMessage = "Adding Daily Files.";
                await RaisePropertyChanged("CombineFileStatusMessage");

                // The old file was just deleted, so Append starts a new file here.
                FileStream fsOutputCombinedDayData = new FileStream(sOutFileFull, FileMode.Append);
                StreamWriter swOutCmbFile = new StreamWriter(fsOutputCombinedDayData);

                // The list has trailing null slots. The invariant comparer sorts nulls first, and
                // the loop skips them.
                Array.Sort(sDailyFileList, StringComparer.InvariantCulture);
                foreach (string sNodeFile in sDailyFileList) {
                    await Task.Delay(10);
                    if ((sNodeFile !=null) ){
                        FileName = sNodeFile;
                        await RaisePropertyChanged("FileName");
                        fileNum ++;
                        CombineFileStatusMessage = "Adding Daily File " + fileNum.ToString() + ".";
                        await RaisePropertyChanged("CombineFileStatusMessage");

                        sMiles = "34000";
                        bool fFoundData = false;
                        string sNodeDirFile = dirIn + "\\" + sNodeFile;

                        FileStream fsCurrentInput = new FileStream(sNodeDirFile, FileMode.Open);
                        StreamReader srDayInFile = new StreamReader(fsCurrentInput);

                        sLineIn = srDayInFile.ReadLine();
                        while (sLineIn != null) {
                            await Task.Delay(5);
                            sMiles = "35000";
                            // End lines are never written. Only the last seen end stamp is kept,
                            // for the closing File End line.
                            if (sLineIn.Contains("End")) {
                                sMiles = "35100";                                
                                string[] sSplit = sLineIn.Split(new string[] { ": " }, StringSplitOptions.None);
                                LogDayEndTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sSplit[1]);

                            } else {
                                if (sLineIn.Contains("Start:") || sLineIn.Contains("Resume")) {
                                    sMiles = "35200";
                                    string[] sSplit = sLineIn.Split(new string[] { ": " }, StringSplitOptions.None);
                                    LogDayStartTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sSplit[1]);

                                } else if (sLineIn.Contains("SiteName")) {
                                    // The header gets two extra column names, matching the two
                                    // values appended to each data row.
                                    sMiles = "35100";
                                    sLineIn = sLineIn.Replace("Threshold", "Threshold, Originating File name, Log Start");

                                } else if (sLineIn.Contains("File Name")) {
                                    sMiles = "35200";
                                    // The File Name line is replaced with the output file's name.
                                    sLineIn = "File Name: " + sFileOut;

                                } else {
                                    sMiles = "35300";
                                    string[] sSplit = sLineIn.Split(new string[] { "," }, StringSplitOptions.None);
                                    // The first data row clears fFirstFile, so from then on only
                                    // data rows are written and later files' headers are dropped.
                                    if ((sSplit.Length > 12) && (!sLineIn.Contains("SiteName"))) {
                                        fFoundData = true;
                                        fFirstFile = false;
                                    } else {
                                        fFoundData = false;
                                    }
                                }
                                // Start, SiteName and File Name lines do not reset fFoundData.
                                // They are written, or not, according to the state left by the
                                // line before.
                                if (fFoundData | fFirstFile) {
                                    if (fFoundData) {
                                        // The file name is appended directly to the row, followed
                                        // by a comma and the start stamp of the current log
                                        // session.
                                        sLineIn += sNodeFile;
                                        sLineIn = sLineIn + "," + LogDayStartTimeStamp.DateTimeStamp;
                                    }
                                    swOutCmbFile.WriteLine(sLineIn);
                                }
                            }
                            sLineIn = srDayInFile.ReadLine();
                        }
                        sMiles = "35400";
                        // Set even if this file held no data, so only the first file can
                        // contribute header lines.
                        fFirstFile = false;
                        srDayInFile.Close();
                        fsCurrentInput.Close();
                    }
                }
                // A spacer line, then "File End:" with the last end stamp seen across all files.
                swOutCmbFile.WriteLine("        ");
                swOutCmbFile.WriteLine("File End:" + LogDayEndTimeStamp.DateTimeStamp);

                swOutCmbFile.Close();
                fsOutputCombinedDayData.Close();
                await Task.Delay(1000);
            } catch (Exception e) {
                // Uses the local step marker, not _Miles.
                ErrorMessage = "Error 03000300: Diag: " + sMiles + ". " + e.Message; 
                IsErrorMessageVisible = true;
                await RaisePropertyChanged("ErrorMessage");
                await RaisePropertyChanged("IsErrorMessageVisible");
            };
            // Returns the name without its folder; the caller joins it with the directory.
            return sFileOut;
        }

        /// <summary>
        /// Same concatenation as the daily method, writing an "_HrTC" file from the segment files.
        /// Each data row is tagged with a shortened name of its segment file.
        /// </summary>
        private async Task<string> CombineHourlyFilesAsync(string[] hourlyFilesIn, string dirIn, string destinationCmbFileIn) {
            bool fFirstFile = true;
            int fileNum = 0;
            string sLineIn;
            string sFileOut = "";
            string[] sHourFileList = hourlyFilesIn;
            IxvotiaSonicReceiverTimeStamp LogHrEndTimeStamp = new IxvotiaSonicReceiverTimeStamp();
            IxvotiaSonicReceiverTimeStamp LogHrStartTimeStamp = new IxvotiaSonicReceiverTimeStamp();
            try {
                // For example "A_Combined_B.csv" becomes "A_HrTC_B.csv".
                sFileOut = destinationCmbFileIn.Replace("_Combined", "_HrTC");
                string sFileOutFull = dirIn + "\\" + sFileOut;
                File.Delete(sFileOutFull);

                FileStream fsOutputCombinedData = new FileStream(sFileOutFull, FileMode.Append);
                StreamWriter swOutCmbFile = new StreamWriter(fsOutputCombinedData);

                Array.Sort(sHourFileList, StringComparer.InvariantCulture);
                CombineFileStatusMessage = "Combining Hourly Files";
                await RaisePropertyChanged("CombineFileStatusMessage");

                foreach (string sNodeFile in sHourFileList) {
                    await Task.Delay(10);
                    if ((sNodeFile != null)) {
                        fileNum ++;
                        CombineFileStatusMessage = "Adding Hourly File " + fileNum.ToString() + ".";
                        await RaisePropertyChanged("CombineFileStatusMessage");
                        FileName = sNodeFile;
                        await RaisePropertyChanged("FileName");

                        _Miles = "24000";
                        bool fFoundData = false;
                        string sNodeDirFile = dirIn + "\\" + sNodeFile;
                        FileStream fsCurrentInput = new FileStream(sNodeDirFile, FileMode.Open);
                        StreamReader srHrInFile = new StreamReader(fsCurrentInput);
                        sLineIn = srHrInFile.ReadLine();
                        while (sLineIn != null) {
                            await Task.Delay(5);
                            _Miles = "25000";
                            if (sLineIn.Contains("End")) {
                                _Miles = "25100";
                                string[] sSplit = sLineIn.Split(new string[] { ": " }, StringSplitOptions.None);
                                LogHrEndTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sSplit[1]);

                            } else {
                                if (sLineIn.Contains("Start:") || sLineIn.Contains("Resume")) {
                                    _Miles = "25200";
                                    string[] sSplit = sLineIn.Split(new string[] { ": " }, StringSplitOptions.None);
                                    LogHrStartTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sSplit[1]);

                                } else if (sLineIn.Contains("SiteName")) {
                                    _Miles = "25100";
                                    sLineIn = sLineIn.Replace("Threshold", "Threshold, Originating File name, Log Start");

                                } else if (sLineIn.Contains("File Name")) {
                                    _Miles = "25200";
                                    sLineIn = "File Name: " + sFileOut;                                

                                } else {
                                    _Miles = "25300";
                                    string[] sSplit = sLineIn.Split(new string[] { "," }, StringSplitOptions.None);
                                    // A "Site Name" line with fewer than three fields is replaced
                                    // by a placeholder. sSplit still holds the old fields, so the
                                    // line is not treated as data.
                                    if ((sLineIn.Contains("Site Name")) && (sSplit.Length < 3)) { //**** bad data
                                        sLineIn = "Site Name: BAD,XX,X";   //**** bad data
                                    }
                                    if ((sSplit.Length > 12) && (!sLineIn.Contains("SiteName"))) {
                                        fFoundData = true;
                                        fFirstFile = false;
                                    } else {
                                        fFoundData = false;
                                    }
                                }
                                if (fFoundData | fFirstFile) {
                                    if (fFoundData) {
                                        string sLogFileShortName;
                                        // A segment name such as "abcH12T.csv" first becomes
                                        // "abcH12.csv", then "abc_12.csv"; every H in the name is
                                        // replaced.
                                        if (sNodeFile.Contains("T.csv")) {
                                            sLogFileShortName = sNodeFile.Replace("T.csv", ".csv");
                                            sLogFileShortName = sLogFileShortName.Replace("H", "_");
                                        } else {
                                            sLogFileShortName = sNodeFile;
                                        }
                                        sLineIn += sLogFileShortName;
                                        sLineIn = sLineIn + "," + LogHrStartTimeStamp.DateTimeStamp;
                                    }
                                    swOutCmbFile.WriteLine(sLineIn);
                                }
                            }
                            sLineIn = srHrInFile.ReadLine();
                        }
                        _Miles = "25400";
                        fFirstFile = false;
                        srHrInFile.Close();
                        fsCurrentInput.Close();
                    }
                }
                swOutCmbFile.WriteLine("        ");
                swOutCmbFile.WriteLine("File End:" + LogHrEndTimeStamp.DateTimeStamp);

                swOutCmbFile.Close();
                fsOutputCombinedData.Close();
                await Task.Delay(1000);
            }
            catch (Exception e) {
                ErrorMessage = "Error 03000200: Diag: " + _Miles + ". " + e.Message;
                IsErrorMessageVisible = true;
                await RaisePropertyChanged("ErrorMessage");
                await RaisePropertyChanged("IsErrorMessageVisible");
            };
            return sFileOut;
        }

        /// <summary>
        /// Writes the start of a new combined file. It copies the seed's lines up to and including
        /// SiteName, with start lines reduced to a bare "File Start:" and the file name replaced,
        /// then closes with two blank lines and "File End:". This is the shape the emptiness test
        /// expects.
        /// </summary>
        private async Task CreateNewCombineFileShellAsync(string seedFileNameIn, string destinationFileNameIn) {

            FileStream fsOutputCombinedData = new FileStream(_CombinedFileName, FileMode.Create);
            StreamWriter swCombinedDataFiles = new StreamWriter(fsOutputCombinedData);

            FileStream fsCurrentInput = new FileStream(seedFileNameIn, FileMode.Open);
            StreamReader srNodeFile = new StreamReader(fsCurrentInput);
            string sLine;
            // Reading stops once the SiteName line is written. If the seed has no such line,
            // ReadLine returns null at the end and Contains throws NullReferenceException, which
            // CombineFilesAsync catches.
            do {
                await Task.Delay(10);
                _Miles = "3000";
                sLine = srNodeFile.ReadLine();
                // Any line containing "Start" is written without its stamp. The first added file
                // fills the stamp in later. This test runs before the File Name test.
                if (sLine.Contains("Start")) {
                    _Miles = "3100";
                    swCombinedDataFiles.WriteLine("File Start:");
                } else if (sLine.Contains("File Name")) {
                    _Miles = "3200";
                    swCombinedDataFiles.WriteLine("File Name: " + destinationFileNameIn);
                } else if (sLine.Contains("SiteName")) {
                    _Miles = "3300";
                    sLine = sLine.Replace("Threshold", "Threshold, Originating File name, Log Start");
                    swCombinedDataFiles.WriteLine(sLine);
                } else {
                    _Miles = "3400";
                    swCombinedDataFiles.WriteLine(sLine);
                }
            }
            while (!sLine.Contains("SiteName"));
            _Miles = "3500";
            swCombinedDataFiles.WriteLine();
            swCombinedDataFiles.WriteLine();
            swCombinedDataFiles.WriteLine("File End:");
            swCombinedDataFiles.Close();
            fsOutputCombinedData.Close();
            srNodeFile.Close();
            fsCurrentInput.Close();
        }

        /// <summary>
        /// Returns an array as long as the full directory listing. Matching names are packed at the
        /// front and the remaining slots stay null. A name matches if it contains "SR" plus the
        /// serial, ".csv" and the type text, and does not contain "Com"; all tests are
        /// case-sensitive.
        /// </summary>
        private async Task<string[]> GetFileListAsync(string dirIn, string nodeSerNumIn, string typeIn) {
            DirectoryInfo diNodeIxvotia = new DirectoryInfo(dirIn);
            FileInfo[] files = diNodeIxvotia.GetFiles();

            int iNumNodeFiles = 0;
            string[] sNodeFileList = new string[files.Length];

            foreach (FileInfo fiFile in files) {
                await Task.Delay(5);
                if (fiFile.Name.Contains("SR" + nodeSerNumIn) && fiFile.Name.Contains(".csv") && fiFile.Name.Contains(typeIn) && !fiFile.Name.Contains("Com")) {       // get stitch files
                    // For the "_" type, names containing H or D are also excluded.
                    if ((typeIn != "_") || (!fiFile.Name.Contains("H") && !fiFile.Name.Contains("D"))) {
                        sNodeFileList[iNumNodeFiles] = fiFile.Name;
                        iNumNodeFiles++;
                    }
                }
            }
            return sNodeFileList;
        }

        private async Task GoBack() => await _navigationService.Close(this);

        /// <summary>
        /// Splits each raw log at its End lines into segments. Each segment is written to
        /// TmpMiniFile.csv behind the file's first two lines. It is copied to a "...H...T.csv" file
        /// named from the segment's start stamp, but only if the segment contains a "G72" line; the
        /// temporary file is deleted after each segment.
        /// </summary>
        private async Task MakeHourlyTempFilesAsync(string[] mnFilesIn, string dirIn) {
            string[] sMnFileList = mnFilesIn;
            string sLineSite;
            string sLineFileName;
            string sLineIn = "";
            string sTmpOutFileFull;
            string sNewFileNameFull = "";

            try {
                Array.Sort(sMnFileList, StringComparer.InvariantCulture);
                foreach (string sNodeFile in sMnFileList) {
                    await Task.Delay(5);
                    if ((sNodeFile != null)) {
                        FileName = sNodeFile;
                        await RaisePropertyChanged("FileName");

                        _Miles = "24000";
                        string sNodeFileFull = dirIn + "\\" + sNodeFile;
                        FileStream fsCurrentInput = new FileStream(sNodeFileFull, FileMode.Open);
                        StreamReader srMnInFile = new StreamReader(fsCurrentInput);
                        sTmpOutFileFull = dirIn + "\\TmpMiniFile.csv";

                        // The first two lines are kept and repeated at the top of every segment.
                        sLineSite = srMnInFile.ReadLine();
                        sLineFileName = srMnInFile.ReadLine();
                        bool fNew = true;
                        bool fFoundData = false;
                        FileStream fsOutputTmpFile = new FileStream(sTmpOutFileFull, FileMode.Create);
                        StreamWriter swOutTmpFile = new StreamWriter(fsOutputTmpFile);

                        sLineIn = "";
                        // sLineIn starts as "" and fNew as true, so the first pass only opens a
                        // fresh temporary file with the two header lines.
                        while (sLineIn != null) {
                            await Task.Delay(5);
                            // Closes the previous segment and copies it out if it held a marked
                            // line. sNewFileNameFull still holds the name from the latest Start or
                            // Resume line.
                            if (fNew) {
                                swOutTmpFile.Close();
                                await Task.Delay(1000);
                                fsOutputTmpFile.Close();
                                await Task.Delay(1000);
                                if (fFoundData) {
                                    File.Delete(sNewFileNameFull);
                                    File.Copy(sTmpOutFileFull, sNewFileNameFull);
                                }
                                File.Delete(sTmpOutFileFull);

                                fsOutputTmpFile = new FileStream(sTmpOutFileFull, FileMode.Create);
                                swOutTmpFile = new StreamWriter(fsOutputTmpFile);
                                swOutTmpFile.WriteLine(sLineSite);
                                swOutTmpFile.WriteLine(sLineFileName);
                                fFoundData = false;
                                fNew = false;
                                // After an End, the line just read is the first line of the next
                                // segment. continue skips the ReadLine below so that this line is
                                // handled on the next pass. A blank line is dropped instead.
                                if (sLineIn != "") { continue; }    // the line after an End starts the new segment
                            } else {
                                if (sLineIn.Contains("Start:") || sLineIn.Contains("Resume")) {
                                    _Miles = "25200";
                                    string[] sD = sLineIn.Split(new string[] { ": " }, StringSplitOptions.None);
                                    IxvotiaSonicReceiverTimeStamp sTimeStmp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                                    // The name is the first seven characters of the source name,
                                    // "H", characters 2–3 of the year, month, day, "_", hour,
                                    // minute, second and "T.csv". The H and T letters let the
                                    // later "H" and "T" list queries find these files.
                                    string sTypeFile = sNodeFile.Substring(0, 7) + "H";
                                    sTypeFile = sTypeFile + sTimeStmp.Yr.Substring(2, 2) + sTimeStmp.Mon + sTimeStmp.Day;
                                    sTypeFile = sTypeFile + "_" + sTimeStmp.Hr + sTimeStmp.Min + sTimeStmp.Sec + ".csv";
                                    sTypeFile = sTypeFile.Replace(".csv", "T.csv");
                                    sNewFileNameFull = dirIn + "\\" + sTypeFile;

                                    if (sLineIn.Contains("Resume")) {
                                        // A resumed session starts its own segment, so its header
                                        // reads as a file start.
                                        sLineIn = sLineIn.Replace("Log Resume", "File Start");
                                    }
                                    swOutTmpFile.WriteLine(sLineIn);
                                } else if (sLineIn.Contains("End")) {
                                    _Miles = "25100";
                                    string[] sD = sLineIn.Split(new string[] { ": " }, StringSplitOptions.None);
                                    IxvotiaSonicReceiverTimeStamp sTimeStmp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                                    swOutTmpFile.WriteLine(sLineIn);
                                    // The End line stays in the current segment, and the segment
                                    // is closed on the next pass.
                                    fNew = true;
                                } else {
                                    _Miles = "25300";
                                    if (sLineIn.Contains("G72")) {
                                        fFoundData = true;
                                    }
                                    swOutTmpFile.WriteLine(sLineIn);
                                }
                            }
                            sLineIn = srMnInFile.ReadLine();
                        }
                        srMnInFile.Close();
                        fsCurrentInput.Close();
                        swOutTmpFile.Close();
                        await Task.Delay(1000);
                        fsOutputTmpFile.Close();
                        await Task.Delay(1000);
                        // The last segment has no following line to trigger the close, so it is
                        // finished here.
                        if (fFoundData) {
                            File.Delete(sNewFileNameFull);
                            File.Copy(sTmpOutFileFull, sNewFileNameFull);
                        }
                        File.Delete(sTmpOutFileFull);
                    }
                }
                await Task.Delay(1000);
            } catch (Exception e) {
                ErrorMessage ="Error 03000500: Diag: " + _Miles + ". " + e.Message;
                IsErrorMessageVisible = true;
                await RaisePropertyChanged("ErrorMessage");
                await RaisePropertyChanged("IsErrorMessageVisible");
            }
        }

        /// <summary>
        /// Decreases the count, with 1 as the lower limit; the up command has no upper limit.
        /// </summary>
        private async Task NumNodesCmdDownAsync() {
            _numNodes -= 1;
            if (_numNodes <= 0) {
                _numNodes = 1;
            }
            await RaisePropertyChanged("NumUpDnNodes");
        }

        private async Task NumNodesCmdUpAsync() {
            _numNodes += 1;
            await RaisePropertyChanged("NumUpDnNodes");
        }

        /// <summary>
        /// Collects one seed file per node, checks that no serial appears twice, then combines the
        /// files of each node in turn. At the end it updates the screen to a finished state. Errors
        /// outside the per-node helpers are shown through the error message.
        /// </summary>
        private async Task StartFileCombineAsync() {
            string sDirectory = "";
            string sPrevSer = "  ";
            string sSaveFile = "";
            SerNum1List = new List<string>();
            IsNumUpDnNodesVisible = false;
            IsErrorMessageVisible = false;
            await RaisePropertyChanged("IsNumUpDnNodesVisible");
            await RaisePropertyChanged("IsErrorMessageVisible");

            try {
                _Miles = "2000";
                timer = new System.Threading.Timer(TickTimer, null, 1400, 1000);
                // One slot per node; a cancelled pick leaves null in both arrays.
                string[] sSeedFiles = new string[_numNodes];
                string[] sNodeSerNums = new string[_numNodes];
                _Miles = "2100";
                for (int iIdx = 0; iIdx < _numNodes; iIdx++) {
                    _Miles = "2200";
                    string sPrompt;
                    if (iIdx == 0 && _numNodes == 1) {
                        sPrompt = "Select a Seed File from a node that needs files to be combined.";
                    } else if (iIdx == 0) {
                        sPrompt = "Select a Seed File from the first node that needs files to be combined.";
                    } else {
                        sPrompt = "Select a Seed File for node " + Convert.ToString(iIdx + 1) + " that needs files to be combined.";
                    }
                    _Miles = "2300";
                    try {
                        // If the picker throws, for example on an unusable last folder, it is
                        // opened again at the drive root. The error text set here is not made
                        // visible.
                        sSeedFiles[iIdx] = IxvotiaTextFile.SelectTextFile(_lastDataFolder, sPrompt);
                    } catch (Exception eSelect) {
                        ErrorMessage = "Error 06030100: Diag: " + _Miles + ". " + eSelect.Message;
                        sSeedFiles[iIdx] = IxvotiaTextFile.SelectTextFile("C:\\", sPrompt);
                    }
                    _Miles = "2310";
                    _lastDataFolder = Path.GetDirectoryName(sSeedFiles[iIdx]);
                    if (sSeedFiles[iIdx] != null) {
                        _Miles = "2400";
                        // The serial is the five characters after the first "SR" anywhere in the
                        // full path. For example "...\SR12345_x.csv" gives "12345".
                        string[] sSplit = sSeedFiles[iIdx].Split(new string[] { "SR" }, StringSplitOptions.None);
                        sNodeSerNums[iIdx] = sSplit[1].Substring(0, 5);
                        // These assignments bypass SetProperty, so the changes are raised by name
                        // just below.
                        _lblCurrently = "Serial Nodes Selected:";
                        _isCurrentlyLabelVisible = true;
                        await RaisePropertyChanged("IsCurrentlyLabelVisible");
                        await RaisePropertyChanged("LblCurrently");

                        _Miles = "2500";
                        _isListBxSerNum1Visible = true;
                        SerNum1List.Add(sNodeSerNums[iIdx]);
                        await RaisePropertyChanged("IsListBxSerNum1Visible");
                        await RaisePropertyChanged("SerNum1List");
                    }
                }
                _Miles = "2600";
                _IxvotiaRegistryParams.SaveLastCombineDataFolder(_lastDataFolder);
                if ((sNodeSerNums.Length == 1) && (sNodeSerNums[0] == null)) {
                    _Miles = "2700";
                    await GoBack();
                }

                _Miles = "3800";
                int iSeedIdx = 0;
                // Sorting a copy puts equal serials side by side, so comparing each one with its
                // predecessor finds repeats. The null check stops two cancelled picks from
                // counting as a repeat, and the initial "  " never matches.
                string[] sSortedSerNums = new string[sNodeSerNums.Length];
                foreach (string sSer in sNodeSerNums) {
                    sSortedSerNums[iSeedIdx] = sSer;
                    iSeedIdx++;
                }
                Array.Sort(sSortedSerNums, StringComparer.InvariantCulture);

                _Miles = "3850";
                foreach (string sSer in sSortedSerNums) {
                    _Miles = "4000";
                    if ((sSer != null) && (sPrevSer == sSer)) {
                        _Miles = "4500";
                        ErrorMessage = "A seed file was entered multiple times for the same Node try again!!!";
                        IsErrorMessageVisible = true;
                        await RaisePropertyChanged("ErrorMessage");
                        await RaisePropertyChanged("IsErrorMessageVisible");
                        return;
                    }
                    sPrevSer = sSer;
                }

                iSeedIdx = 0;
                IsListBxSerNum1Visible = false;
                await RaisePropertyChanged("IsListBxSerNum1Visible");
                foreach (string sNode in sNodeSerNums) {
                    _Miles = "5000";
                    NodeFileStatus = "Node: " + Convert.ToString(iSeedIdx + 1) + " of " + _numNodes.ToString();
                    await RaisePropertyChanged("NodeFileStatus");
                    SerialNumber = sNode;
                    // The date part is the UTC short date in the current culture, with '/'
                    // replaced by '_'.
                    string sDate = DateTimeOffset.Now.UtcDateTime.ToShortDateString();
                    sDate = sDate.Replace('/', '_');
                    sSaveFile = string.Format("SR{0}_Combined_{1}.csv", sNode, sDate);
                    _lastFileName = sSaveFile;
                    LastFileNameLbl = "Creating File: ";
                    IsLastFileLabelVisible = true;
                    IsLastFileNameVisible = true;
                    await RaisePropertyChanged("LastFileName");
                    await RaisePropertyChanged("LastFileNameLbl");
                    await RaisePropertyChanged("IsLastFileLabelVisible");
                    await RaisePropertyChanged("IsLastFileNameVisible");

                    sDirectory = Path.GetDirectoryName(sSeedFiles[iSeedIdx]);
                    IsNumUpDnNodesVisible = false;
                    IsCombineStartButtonVisible = false;
                    IsFileStatusVisible = true;
                    IsCombineFileStatusMessageVisible = true;
                    IsSerialNumberVisible = true;
                    IsFileNameVisible = true;
                    IsCurrentlyLabelVisible = false;
                    // A node is combined only if its seed was picked and its path contains the
                    // serial. With a single node and no seed the screen is closed instead.
                    if ((sSeedFiles[iSeedIdx] != null) && sSeedFiles[iSeedIdx].Contains(sNode)) {
                        LblCurrently = "Currently processing";
                        IsCurrentlyLabelVisible = true;
                        await CombineFilesAsync(sDirectory, sSeedFiles[iSeedIdx], sSaveFile, sNode);
                    } else if (sSeedFiles.Length == 1) {
                        await GoBack();
                    }
                    iSeedIdx++;
                    await RaisePropertyChanged("CombineFileStatusMessage");
                    await RaisePropertyChanged("SerialNumber");
                    await RaisePropertyChanged("LblCurrently");
                    await RaisePropertyChanged("FileName");
                    await RaisePropertyChanged("IsNumUpDnNodesVisible");
                    await RaisePropertyChanged("IsCombineStartButtonVisible");
                    await RaisePropertyChanged("IsFileStatusVisible");
                    await RaisePropertyChanged("IsCombineFileStatusMessageVisible");
                    await RaisePropertyChanged("IsSerialNumberVisible");
                    await RaisePropertyChanged("IsFileNameVisible");
                    await RaisePropertyChanged("IsCurrentlyLabelVisible ");
                    await RaisePropertyChanged("IsCombineFileStatusMessageVisible");
                }
                // The timer stops here. The final label contains "Done", which also makes any
                // later tick do nothing.
                timer.Dispose();
                LblCurrently = "Done with combining files for " + Convert.ToString(_numNodes) + " nodes at: ";
                NodeFileStatus = DateTime.Now.ToString() + ".";
                CancelBtn = "Exit";
                CombineFileStatusMessage = "";
                IsFileNameVisible = false;
                IsSerialNumberVisible = false;
                IsCombineFileStatusMessageVisible = false;
                LastFileNameLbl = "Last FileCreated:";
                await RaisePropertyChanged("CombineFileStatusMessage");
                await RaisePropertyChanged("IsCombineFileStatusMessageVisible");
                await RaisePropertyChanged("LastFileLbl");
                await RaisePropertyChanged("NodeFileStatus");
                await RaisePropertyChanged("CancelBtn");
                await RaisePropertyChanged("LblCurrently");
                await RaisePropertyChanged("IsFileNameVisible");
                await RaisePropertyChanged("IsSerialNumberVisible");
            } catch (Exception e) {
                ErrorMessage = "Error 06030100: Diag: " + _Miles + ". " + e.Message;
                IsErrorMessageVisible = true;
                await RaisePropertyChanged("ErrorMessage");
                await RaisePropertyChanged("IsErrorMessageVisible");
            }
        }


        public override void Prepare(IxvotiaRegistryParams regParams) {

            // Default values non-static items when the screen is re-done
            _numNodes = 1;
            LblCurrently = "Currently processing";
            IsNumUpDnNodesVisible = true;
            IsCurrentlyLabelVisible = false;
            IsListBxSerNum1Visible = false;
            IsCombineProgressBarVisible = false;
            IsCombineStartButtonVisible = true;
            IsErrorMessageVisible = false;
            IsFileNameVisible = false;
            IsFileStatusVisible = false;
            IsLastFileNameVisible = false;
            IsCombineFileStatusMessageVisible = false;
            IsSerialNumberVisible = false;
            CancelBtn = "Cancel";

            // The last folder is read here; StartFileCombineAsync writes it back after the seeds
            // are picked.
            _IxvotiaRegistryParams = new IxvotiaRegistryParams();
            _lastDataFolder = _IxvotiaRegistryParams.LoadLastCombineDataFolder();

            // Prepare is not async, so these notifications are started without being awaited.
            RaisePropertyChanged("CancelBtn");
            RaisePropertyChanged("NumUpDnNodes");
            RaisePropertyChanged("IsNumUpDnNodesVisible");
            RaisePropertyChanged("IsCurrentlyLabelVisible");
            RaisePropertyChanged("IsListBxSerNum1Visible");
            RaisePropertyChanged("IsCombineProgressBarVisible");
            RaisePropertyChanged("IsCombineStartButtonVisible");
            RaisePropertyChanged("IsFileNameVisible");
            RaisePropertyChanged("IsFileStatusVisible");
            RaisePropertyChanged("IsLastFileNameVisible");
            RaisePropertyChanged("IsCombineFileStatusMessageVisible");
            RaisePropertyChanged("IsSerialNumberVisible");
        }

        /// <summary>
        /// Runs on the timer's thread and adds " ." to the busy label on each tick. The eighth tick
        /// produces eight dots and resets the text to "Currently processing". The change is raised
        /// only while the label is visible.
        /// </summary>
        private void TickTimer(object state) {
            if (!LblCurrently.Contains("Done")) {
                LblCurrently += " .";
                if (LblCurrently.Contains(" . . . . . . . .")) {
                    LblCurrently = "Currently processing";
                }
                if (IsCurrentlyLabelVisible) {
                    RaisePropertyChanged("LblCurrently");
                }
            }
            // Keeps the timer callback busy for half a second on each tick.
            System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// Used when the combined file holds no data yet. It reads the node file and the temporary
        /// copy in lockstep, one line from each per pass. Stamp lines and data rows come from the
        /// node file; every other line comes from the copy at the same position, so the copy's
        /// rewritten headers take the place of the node's.
        /// </summary>
        private async Task TransferInFirstNodeFileAsync(StreamReader srInputNodeFileIn, StreamReader srCombineTmpFileIn) {
            FileStream fsOutputCombineData = new FileStream(_CombinedFileName, FileMode.Create);
            StreamWriter swDataFileToCombine = new StreamWriter(fsOutputCombineData);

            string sCombineLine;
            string sLine;
            // Stops at the end of the node file; lines left in the copy are not written.
            while (!srInputNodeFileIn.EndOfStream) {
                _Miles = "8000";
                sLine = srInputNodeFileIn.ReadLine();
                sCombineLine = srCombineTmpFileIn.ReadLine();
                    await Task.Delay(10);

                    if (sLine.Contains("End:")) {
                        string[] sD = sLine.Split(new string[] { ": " }, StringSplitOptions.None);
                        _LogEndTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                        swDataFileToCombine.WriteLine(sLine);

                    } else if (sLine.Contains("Start:") || sLine.Contains("Resume")) {
                        string[] sD = sLine.Split(new string[] { ": " }, StringSplitOptions.None);
                        _LogStartTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                        swDataFileToCombine.WriteLine(sLine);

                    } else {
                        string[] sD = sLine.Split(new string[] { "," }, StringSplitOptions.None);
                        // A data row has 13 or more fields and a first field that does not contain
                        // "Internal".
                        if ((sD.Length > 12) && (!sD[0].Contains("Internal"))) {
                            swDataFileToCombine.WriteLine(sLine);
                        } else {
                            // Once the copy is used up, ReadLine returns null and WriteLine writes
                            // an empty line.
                            swDataFileToCombine.WriteLine(sCombineLine);
                        }
                    }
            }
            swDataFileToCombine.Close();
            fsOutputCombineData.Close();
        }

        /// <summary>
        /// Merges the node file into a combined file that already has data, ordering rows by
        /// comparing the current node session time with each combined row's time. Combined rows
        /// later than the node session are held back until node rows have been written.
        /// </summary>
        private async Task TransferStitchNodeFileAsync(StreamReader srInputNodeFileIn, StreamReader srCombineTmpFileIn) {
            string sCombineLine = "";

            FileStream fsOutputCombineData = new FileStream(_CombinedFileName, FileMode.Create);
            StreamWriter swDataFileToCombine = new StreamWriter(fsOutputCombineData);

            // A negative result, where the node log starts earlier, makes the first pass read from
            // the node file.
            int iCompareResult = DateTime.Compare(_LogStartTimeStamp.dtDateTime, _CombineStartTimeStamp.dtDateTime);

            IxvotiaSonicReceiverTimeStamp LogTimeStamp = _LogStartTimeStamp;
            IxvotiaSonicReceiverTimeStamp CombineTimeStamp = _CombineStartTimeStamp;
            IxvotiaSonicReceiverTimeStamp CombineEndTimeStamp = new IxvotiaSonicReceiverTimeStamp();
            bool fDone = false;
            bool fDataFnd = false;
            bool fSavedCombinedLine = false;
            while (!srInputNodeFileIn.EndOfStream || !srCombineTmpFileIn.EndOfStream) {
                _Miles = "9000";
                await Task.Delay(10);
                // Copies the combined header up to and including its File Name line, once only.
                while (!srCombineTmpFileIn.EndOfStream && !fDone) {
                    sCombineLine = srCombineTmpFileIn.ReadLine();
                    await Task.Delay(10);
                    if (sCombineLine.Contains("File Name")) {
                        fDone = true;
                    }
                    swDataFileToCombine.WriteLine(sCombineLine);
                }

                // && binds tighter than ||. The node file is read when its session time is
                // earlier, or when the combined copy is used up, as long as the node file still
                // has lines.
                if (iCompareResult < 0 && !srInputNodeFileIn.EndOfStream || srCombineTmpFileIn.EndOfStream && !srInputNodeFileIn.EndOfStream) {

                    string sLine = srInputNodeFileIn.ReadLine();

                    if (sLine.Contains("End:")) {
                        string[] sD = sLine.Split(new string[] { ": " }, StringSplitOptions.None);
                        _LogEndTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                        LogTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);

                    } else if (sLine.Contains("Start:") || sLine.Contains("Resume")) {
                        string[] sD = sLine.Split(new string[] { ": " }, StringSplitOptions.None);
                        LogTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                        // Only Start and Resume lines update the comparison. An End line changes
                        // LogTimeStamp but leaves the last result in place.
                        iCompareResult = DateTime.Compare(LogTimeStamp.dtDateTime, CombineTimeStamp.dtDateTime);

                    } else {
                        string[] sD = sLine.Split(new string[] { "," }, StringSplitOptions.None);
                        // From the node file only data rows are written; its headers and stamp
                        // lines are dropped.
                        if (sD.Length > 12 && !sD[0].Contains("Internal")) {
                            fDataFnd = true;
                            swDataFileToCombine.WriteLine(sLine);
                        }
                    }

                } else if (!srCombineTmpFileIn.EndOfStream) {
                    // A combined row held back on an earlier pass is used again instead of reading
                    // a new line.
                    if (!fSavedCombinedLine) {
                        sCombineLine = srCombineTmpFileIn.ReadLine();
                    }
                    // End lines from the combined copy are not written. Their stamp is kept for
                    // the closing File End line.
                    if (sCombineLine.Contains("End:")) {
                        string[] sD = sCombineLine.Split(new string[] { ": " }, StringSplitOptions.None);
                        CombineTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);
                        CombineEndTimeStamp = new IxvotiaSonicReceiverTimeStamp(" " + sD[1]);

                    } else {
                        string[] sD = sCombineLine.Split(new string[] { "," }, StringSplitOptions.None);
                        if (sD.Length > 12 && !sD[0].Contains("Internal")) {
                            fDataFnd = true;
                            // The row's time is taken from its fifteenth comma field, without the
                            // leading space used for stamp lines.
                            CombineTimeStamp = new IxvotiaSonicReceiverTimeStamp(sD[14]);
                            iCompareResult = DateTime.Compare(LogTimeStamp.dtDateTime, CombineTimeStamp.dtDateTime);
                            // Example: node session start 10:00 and combined rows at 09:00 and
                            // 11:00. The 09:00 row compares as later-or-equal for the node and is
                            // written. The 11:00 row gives a negative result and is held, so node
                            // rows are written until a new Start line changes the result or the
                            // node file ends; then the held row is written.
                            if (iCompareResult >= 0 || (srInputNodeFileIn.EndOfStream)) {
                                swDataFileToCombine.WriteLine(sCombineLine);
                                fSavedCombinedLine = false;
                            } else {
                                fSavedCombinedLine = true;
                            }
                        } else if (!fDataFnd) {
                            swDataFileToCombine.WriteLine(sCombineLine);
                        }
                    }
                }
            }
            iCompareResult = DateTime.Compare(_LogEndTimeStamp.dtDateTime, CombineEndTimeStamp.dtDateTime);
            swDataFileToCombine.WriteLine("        ");
            // Only a result of exactly 1 takes the node log's end; otherwise the combined file's
            // end stamp is written.
            if (iCompareResult == 1) {    // log-end > combine-end
                swDataFileToCombine.WriteLine("File End:" + _LogEndTimeStamp.DateTimeStamp);
            } else {
                swDataFileToCombine.WriteLine("File End:" + CombineEndTimeStamp.DateTimeStamp);
            }
            swDataFileToCombine.Close();
            fsOutputCombineData.Close();
        }


    }
}
