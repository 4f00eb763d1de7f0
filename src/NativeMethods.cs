/*
 * Declares kernel32's CallNamedPipe, which opens a named pipe, sends one request buffer, reads the
 * reply and closes the pipe.
 */
using System;
using System.Runtime.InteropServices;

namespace OmApSvcBroker.CS
{
    static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        internal static extern bool CallNamedPipe(string lpNamedPipeName, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesRead, uint nTimeOut);
    }
}
