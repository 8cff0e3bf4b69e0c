/*
 * Declares the P/Invoke surface of the native wrapper. The empty struct only types the pointers. A
 * wrapper lives in memory from @new, is built there by Construct, and is torn down with Destroy
 * and then delete. The encoder and decoder calls each take that pointer. Every bool crosses as one
 * byte (U1), so managed and native sizes agree.
 */
using System.Runtime.InteropServices;

namespace VCDiffDotNet.LowLevel
{
    /// <summary>
    /// The native VCDiffWrapper (VCDiffWrapper.cpp); managed code holds it only through pointers.
    /// </summary>
    struct VCDiffWrapper
    {
    }

    /// <summary>
    /// The entry points of libVCDiffWrapper.so, in the order Encoder and Decoder use them.
    /// </summary>
    unsafe static class NativeMethods
    {
        /// <summary>
        /// The name has no prefix or extension; the runtime maps it to the platform's file, such as
        /// libVCDiffWrapper.so on Linux.
        /// </summary>
        const string Library = "VCDiffWrapper";

        /// <summary>
        /// The @ lets the keyword new serve as a method name; the exported symbols are wrapper_new
        /// and wrapper_delete.
        /// </summary>
        [DllImport(Library, EntryPoint = "wrapper_new")]
        public static extern void* @new(uint size);
        [DllImport(Library, EntryPoint = "wrapper_delete")]
        public static extern void delete(void* memory);
        [DllImport(Library)]
        public static extern VCDiffWrapper* Construct(void* memory);
        [DllImport(Library)]
        public static extern void Destroy(VCDiffWrapper* wrapper);
        [DllImport(Library)]
        public static extern void FreeBuffer(sbyte* buffer);

        // Encoder: flags, dictionary, init, then StartEncoding, EncodeChunk, FinishEncoding.
        [DllImport(Library)]
        public static extern void SetEncoderFlags(VCDiffWrapper* wrapper, [MarshalAs(UnmanagedType.U1)] bool checksum, [MarshalAs(UnmanagedType.U1)] bool interleaved, [MarshalAs(UnmanagedType.U1)] bool json, [MarshalAs(UnmanagedType.U1)] bool target_matches);
        /// <summary>
        /// The dictionary crosses as a raw pointer with a byte count, so the caller supplies both.
        /// </summary>
        [DllImport(Library)]
        public static extern void SetDictionary(VCDiffWrapper* wrapper, sbyte* dictionary, uint size);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool InitEncoder(VCDiffWrapper* wrapper);
        /// <summary>
        /// Each output call returns success and writes a native buffer pointer and its byte count
        /// through the two pointer arguments. Such buffers are what FreeBuffer takes.
        /// </summary>
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool StartEncoding(VCDiffWrapper* wrapper, sbyte** buffer, uint* size);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool EncodeChunk(VCDiffWrapper* wrapper, sbyte* data, uint length, sbyte** buffer, uint* size);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool FinishEncoding(VCDiffWrapper* wrapper, sbyte** buffer, uint* size);

        // Decoder: limits, dictionary, init, then StartDecoding, DecodeChunk, FinishDecoding.
        [DllImport(Library)]
        public static extern void SetAllowVcdTarget(VCDiffWrapper* wrapper, [MarshalAs(UnmanagedType.U1)] bool allow_vcd_target);
        /// <summary>
        /// The limits are unsigned 32-bit byte counts.
        /// </summary>
        [DllImport(Library)]
        public static extern void SetMaximumTargetFileSize(VCDiffWrapper* wrapper, uint max_target_file_size);
        [DllImport(Library)]
        public static extern void SetMaximumTargetWindowSize(VCDiffWrapper* wrapper, uint max_target_window_size);
        /// <summary>
        /// Unlike InitEncoder, InitDecoder and StartDecoding report nothing; decoder failures
        /// surface only through DecodeChunk and FinishDecoding.
        /// </summary>
        [DllImport(Library)]
        public static extern void InitDecoder(VCDiffWrapper* wrapper);
        [DllImport(Library)]
        public static extern void StartDecoding(VCDiffWrapper* wrapper);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool DecodeChunk(VCDiffWrapper* wrapper, sbyte* data, uint length, sbyte** buffer, uint* size);
        /// <summary>
        /// FinishDecoding hands back no bytes, so all decoded output arrives through DecodeChunk.
        /// Its bool is the last point where the decoder can report failure.
        /// </summary>
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool FinishDecoding(VCDiffWrapper* wrapper);
    }
}
