/*
 * Wraps a native delta encoder that is reached through a pointer to unmanaged memory. InitEncoder
 * builds the native object, sets its flags and dictionary, and reports whether initialisation
 * succeeded. StartEncoding, repeated EncodeChunk calls and FinishEncoding each return a success
 * flag and a managed copy of the bytes produced at that step, which the caller writes out in
 * order. The other calls pass the pointer on unchecked, so InitEncoder must come first. Dispose
 * destroys and frees the native object.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace VCDiffDotNet.LowLevel
{
    public class Encoder : IDisposable
    {
        /// <summary>
        /// Null until InitEncoder runs and again after ReleaseWrapper; every native call in this
        /// class goes through it.
        /// </summary>
        unsafe private VCDiffWrapper* vcdiffWrapper;

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool InitEncoder(
            byte[] source,
            [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool checksum,
            [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool interleaved,
            [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool json,
            [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool target_matches)
        {
            // A repeated InitEncoder tears down the previous native object first, so one instance
            // can be reused with a new dictionary and flags.
            if (this.vcdiffWrapper != null)
            {
                NativeMethods.Destroy(this.vcdiffWrapper);      // Calling the destructor
                NativeMethods.delete(this.vcdiffWrapper);
            }
            VCDiffWrapper* memory = (VCDiffWrapper*)NativeMethods.@new(40);
            VCDiffWrapper* wrapper;
            // If Construct throws, constructed stays false and the finally block frees only the
            // raw block, because no object exists to destroy.
            bool constructed = false;
            try
            {
                // A failed raw allocation leaves wrapper null.
                wrapper = memory != null ? NativeMethods.Construct(memory) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    NativeMethods.delete(memory);
            }
            this.vcdiffWrapper = wrapper;
            // The flags are set before the dictionary and before InitEncoder, so they are in force
            // when initialisation reads them.
            NativeMethods.SetEncoderFlags(wrapper, checksum, interleaved, json, target_matches);

            // The unmanaged copy of the dictionary lives only for the SetDictionary call. It is freed
            // before InitEncoder runs.
            IntPtr p = Marshal.AllocHGlobal(source.Length);
            try
            {
                //copy the managed byte array to the unmanaged memory.
                Marshal.Copy(source, 0, p, source.Length);

                // The whole source is passed as one block, so its full length must fit in a uint.
                NativeMethods.SetDictionary(this.vcdiffWrapper, (sbyte*)p.ToPointer(), (uint)source.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
            // The result of InitEncoder is the outcome of initialisation, returned as a one-byte bool.
            return NativeMethods.InitEncoder(this.vcdiffWrapper);
        }

        // Each step hands its native output to Tools.Convert, which frees it.
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool StartEncoding(out byte[] output)
        {
            sbyte* buff;
            uint size;
            // Called once, before any EncodeChunk; its output comes first in the delta stream.
            bool result = NativeMethods.StartEncoding(this.vcdiffWrapper, &buff, &size);
            output = Tools.Convert(buff, size);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool EncodeChunk(byte[] data, out byte[] output)
        {
            sbyte* buff;
            uint size;
            bool result;
            // Pins data only while the native call reads it; the output conversion happens after
            // the pin ends.
            fixed (byte* p = data)
            {
                result = NativeMethods.EncodeChunk(this.vcdiffWrapper, (sbyte*)p, (uint)data.Length, &buff, &size);
            }
            // output may be empty when the chunk produced no bytes yet; Tools.Convert then returns
            // a zero-length array.
            output = Tools.Convert(buff, size);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FinishEncoding(out byte[] output)
        {
            sbyte* buff;
            uint size;
            // Flushes whatever the encoder still holds; its output must be written after every
            // chunk's output.
            bool result = NativeMethods.FinishEncoding(this.vcdiffWrapper, &buff, &size);
            output = Tools.Convert(buff, size);
            return result;
        }

        public unsafe Encoder()
        {
            this.vcdiffWrapper = null;
        }

        /// <summary>
        /// Destroy runs the destructor, then delete frees the memory; clearing the pointer makes
        /// repeat calls do nothing.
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
            // Only Dispose(true) reaches ReleaseWrapper.
            if (disposing)
                this.ReleaseWrapper();
        }

        /// <summary>
        /// Suppressing finalization has no effect here beyond the call itself, since the class
        /// declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
