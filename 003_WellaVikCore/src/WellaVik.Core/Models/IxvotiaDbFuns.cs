using System;
using System.Diagnostics;

namespace WellaVik.Core.Models
{
    // This class is used to set new serial numbers automatically into the sql database.
    // Call GetNewSerNum and store a returned result into the device's serial number item.
    public class IxvotiaDbFuns
    {
        private string _errorMessage;
        private string _FileName;
        private Process _ProcDbTools;
        public int NewSerNum { get; set; }
        public string ErrorMessage => _errorMessage;

        public IxvotiaDbFuns()
        {
        }

        /// <summary>
        /// Runs the database tool with "GetNewSerNum 3017" and expects output of the form
        /// "text:number". It returns the number, or -1 with ErrorMessage set on any failure.
        /// </summary>
        public int GetNewSerNum()
        {
            // This is what gets called to set the NewSerNum property.
            var s = "";
            var parts = new string[3];
            _ProcDbTools = new Process(); // Instantiate the process 
            try //added to make it more robust to errors
            {
                _FileName =
                    @"C:\TridentDBTools\SonicDbTools.exe"; //Specifify the program to run here stored in file name
                s = "GetNewSerNum 3017";
                _ProcDbTools.StartInfo.FileName = _FileName;
                _ProcDbTools.StartInfo.Arguments = s;
                _ProcDbTools.StartInfo.UseShellExecute = false;
                _ProcDbTools.StartInfo.RedirectStandardOutput = true;
                _ProcDbTools.Start(); //this is where the program runs
                // Output is read to the end before WaitForExit. Waiting first can block for good
                // if the tool fills the redirected output pipe.
                var s2 = _ProcDbTools.StandardOutput
                    .ReadToEnd(); // Read the output into s2 from the Process.StandardOutput!
                _ProcDbTools.WaitForExit();
                s2 = s2.Replace("\r\n", "");
                // For example, "Serial:123" gives 123. Output with no colon throws at parts[1],
                // which the catch turns into -1.
                parts = s2.Split(':'); //text from file into array called parts
                NewSerNum = Convert.ToInt32(parts[1]);
            }
            catch (Exception e)
            {
                // The joined parts show what the tool printed, to help find the cause.
                _errorMessage = "Error " + string.Join(":", parts) + ". " + e.Message;
                NewSerNum = -1;
            }
            finally
            {
                _ProcDbTools.Dispose();
            }

            return NewSerNum;
        }

        /// <summary>
        /// Sends the configuration to the database tool as tagged arguments S:, V:, D:, F:, P:, T:
        /// and M:. It returns true only when the tool confirms.
        /// </summary>
        public bool UpdateDatabase(string modelPrefix, string serNum, string serNumYr, string SupervisoryVer,
            string flavor, string dspVer,
            string fileFormatVer, string pressureOffset, string temperatureOffset, string model)
        {
            // This is what gets called by presenters to submit database result.
            var txn = false;
            _ProcDbTools = new Process(); // Instantiate the process 
            try
            {
                _FileName =
                    @"C:\TridentDBTools\SonicDbTools.exe"; //Specifify the program to run here stored in file name 
                var response = "";
                var msg = "UpdateRecCfgData ";
                // For example, "SR" + "09" + "123" gives "S:SR09123".
                var msg2 = QuoteArg("S:" + modelPrefix + serNumYr + serNum) + " ";
                msg += msg2;
                msg2 = QuoteArg("V:" + SupervisoryVer + flavor) + " ";
                msg += msg2;
                msg2 = QuoteArg("D:" + dspVer) + " ";
                msg += msg2;
                fileFormatVer = fileFormatVer.Replace(" ", "");
                msg2 = QuoteArg("F:" + fileFormatVer) + " ";
                msg += msg2;
                msg2 = QuoteArg("P:" + pressureOffset) + " ";
                msg += msg2;
                msg2 = QuoteArg("T:" + temperatureOffset) + " ";
                msg += msg2;
                msg2 = QuoteArg("M:" + model) + " ";
                msg += msg2;
                _ProcDbTools.StartInfo.FileName = _FileName;
                _ProcDbTools.StartInfo.Arguments = msg;
                _ProcDbTools.StartInfo.UseShellExecute = false;
                _ProcDbTools.StartInfo.RedirectStandardOutput = true;
                _ProcDbTools.Start(); //this is where the program runs 
                var sr = _ProcDbTools.StandardOutput; //capture standard out here
                _ProcDbTools.WaitForExit();
                response = sr.ReadToEnd(); //read the standard output of the spawned process.
                // Success depends only on this text in the output. The exit code is not read.
                if (response.Contains("TempOffset") && response.Contains("Submitted"))
                    txn = true;
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                txn = false;
            }
            finally
            {
                _ProcDbTools.Dispose();
            }

            return txn;
        }

        /// <summary>
        /// Double quotes are removed. A value with no space or tab is returned as is. Otherwise it
        /// is wrapped in quotes, and trailing backslashes are doubled so the closing quote is not
        /// read as escaped. For example, "a b\" becomes "\"a b\\\\\"".
        /// </summary>
        private static string QuoteArg(string arg)
        {
            // Keeps each value a single argument of the database tool.
            arg = arg.Replace("\"", "");
            if (arg.IndexOfAny(new[] {' ', '\t'}) < 0)
                return arg;
            var trailing = arg.Length - arg.TrimEnd('\\').Length;
            return "\"" + arg + new string('\\', trailing) + "\"";
        }
    }
}
