using System;
using System.Text;
using System.Threading.Tasks;

namespace Ixvotia.Usb_SilabsInterface_Standard
{
    /// <summary>
    /// Commands are short ASCII frames. The Pull methods send a frame, then read 128-byte chunks
    /// until a read returns 100 bytes or fewer, and comma-split the chunk carrying the expected
    /// keyword. Device status failures return false, while bad arguments to the Send methods throw.
    /// </summary>
    public static class IxvotiaUsbXpressCmds
    {
        /// <summary>
        /// These sizes are the read chunk length and also cap how many chunks the Pull methods
        /// store.
        /// </summary>
        private const uint rxConfigDataSize = 128;
        private const uint rxSensorDataSize = 128;
        private const uint rxTagPtDataSize = 128;
        private static readonly byte[] _enterConfigCmdBuf = { 0x5b, 0x5a, 0x5d }; // AsciiChar "[Z]"
        private static readonly byte[] _exitTimingCmdBuf = { 0x5b, 0x58, 0x5d }; // AsciiChar "[X]"
        private static readonly byte[] _pullConfigCmdBuf = { 0x5b, 0x43, 0x5d }; // AsciiChar "[C]"
        private static readonly byte[] _pullStatisticsCmdBuf = { 0x5b, 0x56, 0x5d }; // AsciiChar "[V]"
        private static readonly byte[] _pullTimeAndSensorDataCmdBuf = { 0x5b, 0x41, 0x5d }; // AsciiChar "[A]"
        private static readonly byte[] _sendTestCmdBuf = { 0x5b, 0x57, 0x5d }; // AsciiChar "[W]"
        private static readonly byte[] _stopLogDataCmdBuf = { 0x5b, 0x52, 0x5d }; // AsciiChar "[R]"
        /// <summary>
        /// These two buffers are rebuilt from parameters on every call and held in shared static
        /// fields.
        /// </summary>
        private static byte[] _sendClockCmdBuf; // AsciiChar "[TMMHHSS]"
        private static byte[] _sendConfigCmdBuf; // AsciiChar "[IMMHHSS  MMHHSS,LLLLL,DDDDDsss]"

        /// <summary>
        /// High level command to put LoggerDevice into configuration mode
        /// </summary>
        /// <param name="deviceHandle">IxvotiaUsbXpress handle pointer</param>
        /// <returns>success if returning a true value</returns>
        public static bool EnterConfigCmd(nint deviceHandle)
        {
            // The flush result is ignored; only the write status is returned.
            UsbExpressDev_Core.FlushUsbDeviceBuffer(deviceHandle); // Clear the data buffer

            // sizeof(byte) * 3 is 3, the full length of each fixed command frame.
            int dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _enterConfigCmdBuf, sizeof(byte) * 3);
            if (UsbExpressDev_Core.Success == dllStatus) { return true; }
            return false;
        }

        public static bool ExitTimingCmd(nint deviceHandle)
        {
            int dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _exitTimingCmdBuf, sizeof(byte) * 3);
            if (UsbExpressDev_Core.Success == dllStatus) { return true; }
            return false;
        }

        public static bool FlushBufferCmd(nint deviceHandle)
        {
            int dllStatus = UsbExpressDev_Core.FlushUsbDeviceBuffer(deviceHandle);
            if (UsbExpressDev_Core.Success == dllStatus) { return true; }
            return false;
        }
        /// <summary>
        /// High level command to pull a configuration settings from LoggerDevice
        /// </summary>
        /// <param name="deviceHandle">IxvotiaUsbXpress handle pointer</param>
        /// <param name="paramBuf">Ascii strings in order of 20 data elements</param>
        ///                           Date dd,mm,yy; 00:00:00 hh:mm:ss; 
        ///                           time start( ) 00:00:00 hh:mm:ss; 
        ///                           time end( ) 00:00:00 hh:mm:ss; 
        ///                           Log Interval (5 secs): 300 lllll seconds; 
        ///                           Temp Offset 0; 
        /// <returns>success if returning a true value</returns>
        public static bool PullConfigCmd(nint deviceHandle, out string[] paramBuf)
        {
            bool isSuccess = false;
            int dllStatus;
            uint cntPrimaryLooping = 0;
            int dataSizeReceived = 0;  // Return on success: count of bytes read
            int dataSetRotateCount = 0;  // Return on success: count of bytes read
            int dataSetHitCount = 0;  // Return on success: count of bytes read
            int totalCountLoops = 0;
            byte[] readByteBuf = new byte[rxConfigDataSize];
            string[] rxMessageData = new string[130];

            // The postfix increment allows at most 5 command writes per call.
            while ((!isSuccess) && (cntPrimaryLooping++ < 5))
            {
                dataSizeReceived = 0xFF; // Just to enter and start the read loop after each command.
                dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _pullConfigCmdBuf, sizeof(byte) * 3);
                if (UsbExpressDev_Core.Success != dllStatus)
                {
                    // A failed write does not skip the read loop below. Any data still queued is
                    // read anyway.
                    isSuccess = false;
                }
                while ((dataSizeReceived > 100) && (!isSuccess)) // Read out anything no relevant to this task.
                {
                    dataSizeReceived = UsbExpressDev_Core.ReadUsbDevice(deviceHandle, readByteBuf, rxConfigDataSize);
                    if (dataSizeReceived > 0)
                    {
                        rxMessageData[dataSetRotateCount] = System.Text.Encoding.ASCII.GetString(readByteBuf, 0, dataSizeReceived);
                        if ((rxMessageData[dataSetRotateCount].Contains("CONFIG")) && (readByteBuf.Length == rxConfigDataSize))
                        {
                            dataSetHitCount = dataSetRotateCount; // Mark it as the last data
                            isSuccess = true;
                        }
                        else
                        {
                            // When no match has been found, the count wraps from 128 back to 0,
                            // and the increment below then moves it to 1. Index 128 is therefore
                            // the highest slot written, which the 130-slot array covers.
                            if (dataSetRotateCount > (rxConfigDataSize - 1))
                            {
                                dataSetRotateCount = 0; // limit iterations |if nothing was found
                            }
                        }
                        dataSetRotateCount++; // keep rotating until found
                    }
                    totalCountLoops++; // Keep track of number of iterations.
                }
            }
            if (dataSetRotateCount == 0)
            {
                isSuccess = false; // Something wrong: there was no configuration info read
                paramBuf = new String[] { "Error", " " };
            }
            else
            {
                // If reads happened but no CONFIG chunk matched, dataSetHitCount is still 0, so
                // the first stored chunk is split. isSuccess stays false in that case.
                paramBuf = rxMessageData[dataSetHitCount].Split(',');
            }
            // The two-element "Error" fallback always fails this check, so an empty read can never
            // return true.
            if (paramBuf.Length < 20) { isSuccess = false; } // something wrong with minimum elements passed. Error
            return isSuccess;
        }

        public static bool PullHistoryCmd(nint deviceHandle, out string[] paramBuf)
        {
            bool isSuccess = false;
            int dllStatus;
            uint cntPrimaryLooping = 0;
            int dataSizeReceived = 0;  // Return on success: count of bytes read
            int dataSetRotateCount = 0;  // Return on success: count of bytes read
            int dataSetHitCount = 0;  // Return on success: count of bytes read
            int totalCountLoops = 0;
            byte[] readByteBuf = new byte[rxConfigDataSize];
            string[] rxMessageData = new string[130];

            while ((!isSuccess) && (cntPrimaryLooping++ < 5))
            {
                dataSizeReceived = 0xFF; // Just to enter and start the read loop after each command.
                dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _pullStatisticsCmdBuf, sizeof(byte) * 3);
                if (UsbExpressDev_Core.Success != dllStatus)
                {
                    isSuccess = false;
                }
                // dataSetRotateCount is never reset between retries. After 128 stored chunks,
                // later retries still send the command but read nothing.
                while ((dataSizeReceived > 100) && (dataSetRotateCount < rxConfigDataSize)) // Read out anything no relevant to this task.
                {
                    dataSizeReceived = UsbExpressDev_Core.ReadUsbDevice(deviceHandle, readByteBuf, rxConfigDataSize);
                    if (dataSizeReceived > 0)
                    {
                        rxMessageData[dataSetRotateCount] = System.Text.Encoding.ASCII.GetString(readByteBuf, 0, dataSizeReceived);
                        // The inner loop does not stop on a hit. It drains until a short read, so
                        // the last STATISTICS chunk in the burst is the one returned.
                        if ((rxMessageData[dataSetRotateCount].Contains("STATISTICS")) && (readByteBuf.Length == rxConfigDataSize))
                        {
                            dataSetHitCount = dataSetRotateCount; // Mark it as the last data
                            isSuccess = true;
                        }
                        dataSetRotateCount++; // keep rotating until found
                    }
                    totalCountLoops++; // Keep track of number of iterations.
                }
            }
            if (dataSetRotateCount == 0)
            {
                isSuccess = false; // Something wrong: there was no configuration info read
                paramBuf = new String[] { "Error", " " };
            }
            else
            {
                paramBuf = rxMessageData[dataSetHitCount].Split(',');
            }
            // Statistics need at least 16 comma-separated fields, and the config data needs 20.
            if (paramBuf.Length < 16) { isSuccess = false; } // something wrong with minimum elements passed. Error
            return isSuccess;
        }
        public static bool PullSensorAndTimeDataCmd(nint deviceHandle, out string[] paramBuf, out string feedbackStatus, ref bool GpsSyncStatus)
        {
            bool isSuccess = false;
            bool isInterrupted = false;
            int dllStatus;
            uint cntPrimaryLooping = 0;
            int dataSizeReceived = 0;  // Return on success: count of bytes read
            int dataSetRotateCount = 0;  // Return on success: count of bytes read
            int dataSetHitCount = 0;  // Return on success: count of bytes read
            int totalCountLoops = 0;
            byte[] readByteBuf = new byte[rxSensorDataSize];
            string[] rxMessageData = new string[130];

            feedbackStatus = "None"; // Initial Value
            while ((!isSuccess) && (cntPrimaryLooping++ < 5) && (!isInterrupted))
            {
                dataSizeReceived = 0xFF; // Just to enter and start the read loop after each command.
                dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _pullTimeAndSensorDataCmdBuf, sizeof(byte) * 3);
                // Unlike the other Pull methods, a failed write returns at once, with
                // feedbackStatus left at "None".
                if (UsbExpressDev_Core.Success != dllStatus)
                {
                    paramBuf = new String[] { "Error", " " };
                    return false; // Don't continue if signal communication comes back with an error
                }
                while ((dataSizeReceived > 100) && (dataSetRotateCount < rxSensorDataSize) && (!isInterrupted)) // Read out anything no relevant to this task.
                {
                    dataSizeReceived = UsbExpressDev_Core.ReadUsbDevice(deviceHandle, readByteBuf, rxSensorDataSize);
                    if (dataSizeReceived > 0)
                    {
                        rxMessageData[dataSetRotateCount] = System.Text.Encoding.ASCII.GetString(readByteBuf, 0, dataSizeReceived);
                        if ((rxMessageData[dataSetRotateCount].Contains("TIME")) && (readByteBuf.Length == rxSensorDataSize))
                        {
                            dataSetHitCount = dataSetRotateCount; // Mark it as the last data
                            feedbackStatus = "";
                            // GpsSyncStatus comes in from the caller's previous call, so a sync
                            // still in progress is reported ahead of the time result.
                            if (GpsSyncStatus)
                            {
                                feedbackStatus = "Doing GPS Sync...";
                            }
                            feedbackStatus += "Time retrieval successful at " + DateTime.Now.ToString();
                            isSuccess = true;
                        }
                        else if (rxMessageData[dataSetRotateCount].Contains("GPS"))
                        {
                            isInterrupted = true;
                            isSuccess = false;
                            GpsSyncStatus = true;

                            // The keyword order matters: SUCCESS wins over RTC, and RTC wins over
                            // Check. GpsSyncStatus stays true for the caller except after a Check
                            // message, which clears it.
                            if (rxMessageData[dataSetRotateCount].Contains("SUCCESS"))
                            {
                                feedbackStatus = "GPS Time Set was successful at " + DateTime.Now.ToString();
                            }
                            else if (rxMessageData[dataSetRotateCount].Contains("RTC"))
                            {
                                feedbackStatus = "Calibrating RTC Aging offset with GPS wait... ";
                            }
                            else if (rxMessageData[dataSetRotateCount].Contains("Check"))
                            {
                                if (rxMessageData[dataSetRotateCount].Contains("PASS"))
                                {
                                    feedbackStatus = "Diagnostic check routine finished at " + DateTime.Now.ToString() + " GPS functions are done!!";
                                }
                                else
                                {
                                    feedbackStatus = "Diagnostic check routine finished at " + DateTime.Now.ToString() + " GPS time set Failed!!";
                                }
                                GpsSyncStatus = false;
                            }
                            else
                            {
                                feedbackStatus = "GPS Time Set failed at " + DateTime.Now.ToString();
                            }
                        }
                        dataSetRotateCount++; // keep rotating until found
                    }
                    totalCountLoops++; // Keep track of number of iterations.
                }
            }
            if (dataSetRotateCount == 0)
            {
                isSuccess = false; // Something wrong: there seems to be not resposne
                feedbackStatus = "Empty at " + DateTime.Now.ToString();
                paramBuf = new String[] { "Error", " " };
            }
            else
            {
                paramBuf = rxMessageData[dataSetHitCount].Split(',');
                // When interrupted by GPS, the field-count check is skipped so the GPS status text
                // survives. paramBuf then holds the split of the last TIME hit, or of slot 0 if
                // there was none.
                if (paramBuf.Length < 16 && !isInterrupted) // Take 16 as the absolute minimum, 20 is better
                {
                    isSuccess = false; // something wrong with minimum elements passed. Error
                    feedbackStatus = "Time retrieval failed at " + DateTime.Now.ToString();
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// High level command to pull log data from LoggerDevice
        /// </summary>
        /// <param name="deviceHandle">IxvotiaUsbXpress handle pointer</param>
        /// <param name="paramBuf">Ascii strings for parameter[0]:[14]</param>
        ///                                       time of temp from Log based on Time start command (), and 
        ///                                       time of light ,%, from log based on the time end command ()
        /// <returns>success if returning a true value</returns>
        public static bool PullLogDataCmd(nint deviceHandle, out string[] paramBuf)
        {
            bool isSuccess = false;
            byte[] readByteBuf = new byte[rxTagPtDataSize];
            int dataSizeReceived = 0;  // Return on success: count of bytes read
            int dataSetRotateCount = 0;  // Return on success: count of bytes read
            int totalCountLoops = 0;
            string messageData = "Error";

            dataSizeReceived = 0xFF; // Just to enter and start the loop.
            // loops while there is more than sufficient data read back

            paramBuf = new String[] { "Error", " " };

            // Nothing is sent here; only data already queued by the device is read. The loop has
            // no count limit and ends only on a match or on a read of 100 bytes or fewer,
            // including 0 or a negative status.
            while ((dataSizeReceived > 100) && (!isSuccess)) // Read out anything no relevant to this task.
            {
                dataSizeReceived = UsbExpressDev_Core.ReadUsbDevice(deviceHandle, readByteBuf, rxTagPtDataSize);
                if (dataSizeReceived > 0)
                {
                    messageData = System.Text.Encoding.ASCII.GetString(readByteBuf, 0, dataSizeReceived);
                    // G72 chunks containing "ffff" or "TIME" are skipped. If nothing matches,
                    // messageData keeps the last non-empty read and that text is split with
                    // isSuccess false.
                    if (messageData.Contains("G72") && (!messageData.Contains("ffff")) && (!messageData.Contains("TIME")))
                    {
                        isSuccess = true;
                    }
                    dataSetRotateCount++; // keep rotating until found
                }
                totalCountLoops++; // Keep track of number of iterations.
            }
            if (dataSetRotateCount == 0)
            {
                // Something wrong: there was no log data read
                isSuccess = false;
                paramBuf = new String[] { "Error", " " };
            }
            else
            {
                paramBuf = messageData.Split(',');
            }
            if (paramBuf.Length < 8) { isSuccess = false; } // something wrong with minimum elements passed. Error
            return isSuccess;
        }
        /// <summary>
        /// High level command to tell LoggerDevice about a new time to update clock
        /// </summary>
        /// <param name="deviceHandle">IxvotiaUsbXpress handle pointer</param>
        /// <param name="paramBuf">Ascii strings in order of [MMHHSS, MMHHSS][LLLLL, DDDDD, sss]</param>
        ///                           Hr(09-23),Mins 0(00) 0(00),Sec(0-5)(00)... 
        /// <returns>success if returning a true value</returns>
        public static bool SendClockCmd(nint deviceHandle, string[] paramBuf)
        {
            bool isSuccess = false;
            int dllStatus;
            StringBuilder command = new("[T");

            // paramBuf needs at least two elements, or an IndexOutOfRangeException is thrown. The
            // frame is "[T" followed by the two fields and "]]".
            command.Append(paramBuf[0]);
            command.Append(paramBuf[1]);
            command.Append("]]");

            _sendClockCmdBuf = System.Text.Encoding.ASCII.GetBytes(command.ToString());
            dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _sendClockCmdBuf, (uint)_sendClockCmdBuf.Length);
            if (UsbExpressDev_Core.Success == dllStatus)
            {
                isSuccess = true;
            }
            return isSuccess;
        }

        public static bool SendConfigCmd(nint deviceHandle, string[] paramBuf)
        {
            bool isSuccess = false;
            int dllStatus;
            byte offsetByte;
            int timeZoneOffset;

            StringBuilder command = new("[I");

            // paramBuf needs at least nine elements. Elements 0 to 7 are concatenated as text in
            // this order; element 8 is applied below.
            command.Append(paramBuf[0]);
            command.Append(paramBuf[1]);
            command.Append(paramBuf[2]);
            command.Append("  "); // two spaces to comply with the interface view delimiter
            command.Append(paramBuf[3]);
            command.Append(",");
            command.Append(paramBuf[4]);
            command.Append(",");
            command.Append(paramBuf[5]);
            command.Append(":      "); // six spaces to comply with the interface view delimiter
            command.Append(paramBuf[6]);
            command.Append(paramBuf[7]);
            command.Append(" ]]]]");

            _sendConfigCmdBuf = System.Text.Encoding.ASCII.GetBytes(command.ToString());

            // paramBuf[8] is not part of the ASCII text. It is sent as one raw binary byte that
            // overwrites a character of the command. Non-numeric text throws FormatException here,
            // before anything is written.
            timeZoneOffset = System.Convert.ToInt32(paramBuf[8]); // Time zone offset
            if (timeZoneOffset < 0)
            {
                timeZoneOffset = -timeZoneOffset; // Simple way to reverse an int
                offsetByte = System.Convert.ToByte(timeZoneOffset); // Binary bit representation
                // This is the two's-complement byte of the negative offset. For example, -5
                // becomes 5, then -5 as sbyte, then 0xFB (251) on the wire. Convert.ToByte throws
                // OverflowException for magnitudes above 255.
                sbyte negSByte = (sbyte)(offsetByte * -1); // -1 to make it negative
                // Index 41 is fixed, so it lands on the intended byte only when paramBuf[0] to
                // paramBuf[7] have the widths the device expects. Shorter fields move the text
                // under it, and a command shorter than 42 bytes throws IndexOutOfRangeException.
                _sendConfigCmdBuf[41] = (byte)negSByte;
            }
            else
            {
                offsetByte = System.Convert.ToByte(timeZoneOffset);
                _sendConfigCmdBuf[41] = offsetByte;
            }

            dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _sendConfigCmdBuf, (uint)_sendConfigCmdBuf.Length);
            if (UsbExpressDev_Core.Success == dllStatus)
            {
                isSuccess = true;
            }
            return isSuccess;
        }
        /// <summary>
        /// High level command to stop execution of logging data from LoggerDevice
        /// </summary>
        /// <param name="deviceHandle">IxvotiaUsbXpress handle pointer</param>
        /// <returns>success if returning a true value</returns>
        public static bool StopLoggingCmd(nint deviceHandle)
        {
            UsbExpressDev_Core.FlushUsbDeviceBuffer(deviceHandle); // Clear the data buffer
            Task.Delay(50).Wait();
            // The stop frame is sent three times, 150 ms apart, after a 50 ms settle. Only the
            // last write's status decides the result. The calling thread is blocked for about 350
            // ms.
            UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _stopLogDataCmdBuf, sizeof(byte) * 3);
            Task.Delay(150).Wait();
            UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _stopLogDataCmdBuf, sizeof(byte) * 3);
            Task.Delay(150).Wait();
            int dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _stopLogDataCmdBuf, sizeof(byte) * 3);
            if (UsbExpressDev_Core.Success == dllStatus) { return true; }
            return false;
        }

        /// <summary>
        /// High level command to test between different FW versions from LoggerDevice
        /// </summary>
        /// <param name="deviceHandle">IxvotiaUsbXpress handle pointer</param>
        /// <returns>success if returning a true value</returns>
        public static bool SendTestCmd(nint deviceHandle)
        {
            bool isSuccess = false;
            int dllStatus;
            dllStatus = UsbExpressDev_Core.WriteUsbDevice(deviceHandle, _sendTestCmdBuf, (uint)_sendTestCmdBuf.Length);
            if (UsbExpressDev_Core.Success == dllStatus)
            {
                isSuccess = true;
            }
            return isSuccess;
        }
    }
}
