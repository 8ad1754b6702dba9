/*
 * Installs Python interactively and then runs a batch script from the same folder, reporting
 * through the out parameter and the return value. The installer is started through the shell and
 * awaited before the batch runs with no window and its standard output captured. Non-empty batch
 * output replaces err, which otherwise stays "None". A failure in the batch step returns false
 * with a message naming the batch file, and any earlier failure returns false with a message
 * naming the installer.
 */
using System;
using System.Diagnostics;

namespace WellaVik.Core.PythonWrapperClasses
{
    public static class IxvotiaInstallPython
    {
        public static bool Run(out string err)
        {
           
            Process setup1 = new Process();
            Process setup2 = new Process();
            err = "None";

            setup1.EnableRaisingEvents = false;
            try
            {
                string currentDirectory = System.IO.Directory.GetCurrentDirectory();
                // Both paths are built from the process's current working directory, so the Python
                // folder is looked up relative to wherever the process was started.
                string filePath = currentDirectory + "\\Python\\python-3.10.4-amd64.exe";

                setup1.StartInfo.FileName = filePath;
                setup1.StartInfo.UseShellExecute = true;
                setup1.Start();
                // Blocks until the installer process exits, so the batch runs only after the
                // installer window closes; the installer's exit code is not read.
                setup1.WaitForExit();

                try
                {
                    filePath = currentDirectory + "\\Python\\pyInstallSerial.bat";
                    setup2.StartInfo.FileName = filePath;
                    setup2.StartInfo.UseShellExecute = false;
                    setup2.StartInfo.CreateNoWindow = true;
                    setup2.StartInfo.RedirectStandardOutput = true;
                    setup2.StartInfo.RedirectStandardError = true;

                    string output = "";

                    using (Process process = Process.Start(setup2.StartInfo))
                    {
                        process.StandardError.ReadToEndAsync(); // read apart from stdout, so that neither pipe fills and blocks the batch
                        output = process.StandardOutput.ReadToEnd();
                    }

                    // A true return can still come with text in err, because any batch output is
                    // copied there; callers need to read err as well as the return value.
                    if (output.Length > 0)
                    {
                        err = output;
                    }

                }

                catch(Exception x)
                {
                    err = "This attempt at running a batch setup file for the GPS Logging functionality " + setup2.StartInfo.FileName + " was not completed successfully. " + x.Message;
                    return false;
                }
            }
            catch (Exception e)
            {
                err = "This attempt at installing python for the GPS Logging functionality " + setup1.StartInfo.FileName + " was not completed successfully. " + e.Message;
                return false;
            }

            return true;
        }
      }
  }
