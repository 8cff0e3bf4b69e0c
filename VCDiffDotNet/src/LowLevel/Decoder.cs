/*
 * Wraps a native delta decoder that is reached through a pointer to unmanaged memory. InitDecoder
 * builds the native object, sets its limits and dictionary, and then initialises it.
 * StartDecoding, repeated DecodeChunk calls and FinishDecoding then drive the decode, and each
 * chunk's native output is copied into a managed array. The other calls pass the pointer on
 * unchecked, so InitDecoder must run before them. Dispose destroys and frees the native object and
 * clears the pointer.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace VCDiffDotNet.LowLevel
{
    public class Decoder : IDisposable
    {
        /// <summary>
        /// Null until InitDecoder runs and again after ReleaseWrapper; every native call in this
        /// class goes through it.
        /// </summary>
        unsafe private VCDiffWrapper* vcdiffWrapper;

        public unsafe void InitDecoder(
            byte[] source,
            [MarshalAs(UnmanagedType.U1)] bool allow_vcd_target,
            int max_target_file_size,
            int max_target_window_size)
        {
            // A repeated InitDecoder tears down the previous native object first, so one instance
            // can be reused with a new dictionary.
            if (this.vcdiffWrapper != null)
            {
                NativeMethods.Destroy(this.vcdiffWrapper);      // Calling the destructor
                NativeMethods.delete(this.vcdiffWrapper);
            }
            VCDiffWrapper* memory = (VCDiffWrapper*)NativeMethods.@new(40);
            VCDiffWrapper* wrapper;
            // constructed stays false only if Construct throws. The finally block then returns the
            // raw block with delete and skips Destroy, since no object was built in it.
            bool constructed = false;
            try
            {
                wrapper = memory != null ? NativeMethods.Construct(memory) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    NativeMethods.delete(memory);
            }
            this.vcdiffWrapper = wrapper;

            // Order matters: the limits are set after construction, the dictionary is passed
            // through SetDictionary, and InitDecoder runs last.
            NativeMethods.SetAllowVcdTarget(wrapper, allow_vcd_target);
            // The int limits are cast to uint; the default 1 << 26 passes unchanged as 67108864.
            NativeMethods.SetMaximumTargetFileSize(this.vcdiffWrapper, (uint)max_target_file_size);
            NativeMethods.SetMaximumTargetWindowSize(this.vcdiffWrapper, (uint)max_target_window_size);

            // The unmanaged copy exists only for the SetDictionary call and is freed right after it.
            IntPtr p = Marshal.AllocHGlobal(source.Length);
            try
            {
                //copy the managed byte array to the unmanaged memory.
                Marshal.Copy(source, 0, p, source.Length);

                // The length is passed with the pointer, so the native side gets an exact byte
                // count rather than a terminated string.
                NativeMethods.SetDictionary(this.vcdiffWrapper, (sbyte*)p.ToPointer(), (uint)source.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }

            // Runs only after the dictionary and limits are in place.
            NativeMethods.InitDecoder(this.vcdiffWrapper);
        }

        public unsafe void StartDecoding()
        {
            NativeMethods.StartDecoding(this.vcdiffWrapper);
        }

        /// <summary>
        /// Takes the delta in pieces of any size; output holds the target bytes decoded so far
        /// from this piece, handed over by Tools.Convert.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool DecodeChunk(byte[] data, out byte[] output)
        {
            // Filled by the native call with a native buffer and its length.
            sbyte* buff;
            uint size;
            bool result;
            // fixed pins data only for the native call, so the collector cannot move it while
            // native code reads it.
            fixed (byte* p = data)
            {
                result = NativeMethods.DecodeChunk(this.vcdiffWrapper, (sbyte*)p, (uint)data.Length, &buff, &size);
            }
            // Conversion runs after the pin is released, because buff points into native memory
            // rather than into data.
            output = Tools.Convert(buff, size);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FinishDecoding()
        {
            return NativeMethods.FinishDecoding(this.vcdiffWrapper);
        }

        public unsafe Decoder()
        {
            this.vcdiffWrapper = null;
        }

        /// <summary>
        /// Destroy runs the destructor before delete frees the memory. Setting the pointer to null
        /// makes later calls, and a second Dispose, do nothing.
        /// </summary>
        private unsafe void ReleaseWrapper()
        {
            if (this.vcdiffWrapper != null)
            {
                NativeMethods.Destroy(this.vcdiffWrapper);
                NativeMethods.delete(this.vcdiffWrapper);
                this.vcdiffWrapper = null;
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The class declares no finalizer, so Dispose(false) is never reached from this class
            // and does nothing.
            if (disposing)
                this.ReleaseWrapper();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
