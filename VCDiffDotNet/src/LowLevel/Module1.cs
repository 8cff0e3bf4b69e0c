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
    unsafe static class Module1
    {
        const string Library = "VCDiffWrapper";

        [DllImport(Library, EntryPoint = "wrapper_new")]
        public static extern void* @new(uint size);
        [DllImport(Library, EntryPoint = "wrapper_delete")]
        public static extern void delete(void* memory);
        [DllImport(Library)]
        public static extern VCDiffWrapper* oa(void* memory);
        [DllImport(Library)]
        public static extern void ob(VCDiffWrapper* wrapper);
        [DllImport(Library)]
        public static extern void oc(sbyte* buffer);

        // Encoder: flags, dictionary, init, then StartEncoding, EncodeChunk, FinishEncoding.
        [DllImport(Library)]
        public static extern void nz(VCDiffWrapper* wrapper, [MarshalAs(UnmanagedType.U1)] bool checksum, [MarshalAs(UnmanagedType.U1)] bool interleaved, [MarshalAs(UnmanagedType.U1)] bool json, [MarshalAs(UnmanagedType.U1)] bool target_matches);
        [DllImport(Library)]
        public static extern void ny(VCDiffWrapper* wrapper, sbyte* dictionary, uint size);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool nx(VCDiffWrapper* wrapper);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool nw(VCDiffWrapper* wrapper, sbyte** buffer, uint* size);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool nv(VCDiffWrapper* wrapper, sbyte* data, uint length, sbyte** buffer, uint* size);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool nu(VCDiffWrapper* wrapper, sbyte** buffer, uint* size);

        // Decoder: limits, dictionary (ny), init, then StartDecoding, DecodeChunk, FinishDecoding.
        [DllImport(Library)]
        public static extern void nt(VCDiffWrapper* wrapper, [MarshalAs(UnmanagedType.U1)] bool allow_vcd_target);
        [DllImport(Library)]
        public static extern void ns(VCDiffWrapper* wrapper, uint max_target_file_size);
        [DllImport(Library)]
        public static extern void nr(VCDiffWrapper* wrapper, uint max_target_window_size);
        [DllImport(Library)]
        public static extern void nq(VCDiffWrapper* wrapper);
        [DllImport(Library)]
        public static extern void np(VCDiffWrapper* wrapper);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool no(VCDiffWrapper* wrapper, sbyte* data, uint length, sbyte** buffer, uint* size);
        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool nn(VCDiffWrapper* wrapper);
    }
}
