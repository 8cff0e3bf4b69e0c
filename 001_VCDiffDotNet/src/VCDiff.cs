using System;
using System.IO;
using System.Runtime.InteropServices;
using VCDiffDotNet.LowLevel;

namespace VCDiffDotNet
{
    /// <summary>
    /// Holds only managed settings. Dispose releases nothing here.
    /// </summary>
    public class VCDiff : IDisposable
    {
        Setting setting;

        public VCDiff(Setting setting)
        {
            this.setting = setting;
        }

        public VCDiff()
        {
            this.setting = new Setting();
        }

        private void __finalize()
        {
            return;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool WriteOutput(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            return true;
        }

        /// <summary>
        /// Asks for BufferSize bytes, so inBuff must be at least that long or Stream.Read throws.
        /// At end of stream bytes_read is 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool ReadInput(Stream targetStream, byte[] inBuff, uint* bytes_read)
        {
            *bytes_read = (uint)targetStream.Read(inBuff, 0, this.setting.BufferSize);
            return true;
        }

        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
