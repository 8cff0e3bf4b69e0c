using System;
using System.Runtime.InteropServices;

namespace VCDiffDotNet.LowLevel
{
    sealed class Tools
    {
        /// <summary>
        /// Copies size bytes into a new managed array, then passes buff to FreeBuffer. The caller
        /// hands buff over and gets only the managed copy back.
        /// </summary>
        unsafe public static byte[] Convert(sbyte* buff, uint size)
        {
            byte[] raw = new byte[size];
            IntPtr tmp = new IntPtr(buff);
            Marshal.Copy(tmp, raw, 0, (int)size);
            NativeMethods.FreeBuffer(buff);
            return raw;
        }
    }
}
