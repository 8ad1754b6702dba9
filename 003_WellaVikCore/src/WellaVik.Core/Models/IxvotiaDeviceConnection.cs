/*
 * Pipe handles and error codes for one device connection's in and out pipes.
 */
using System;
namespace WellaVik.Core.Models
{
    public struct IxvotiaDeviceConnection
    {
        public IntPtr PipeInHandle;
        public IntPtr PipeOutHandle;
        public UInt32 uiPipeInErr;
        public UInt32 uiPipeOutErr;
    }

}
