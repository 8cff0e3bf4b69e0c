/*
 * Encodes or decodes a delta by streaming through the low-level Encoder and Decoder. The source
 * stream is read wholly into memory as the dictionary, and the other input is read in BufferSize
 * pieces. Each piece is fed to a chunk call, and the bytes returned are written straight to the
 * output stream. A step that returns false becomes an InvalidDataException naming that step, and
 * the using blocks still dispose the native object. The class holds no native state, so its own
 * Dispose only suppresses finalization.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using VCDiffDotNet.LowLevel;

namespace VCDiffDotNet
{
    public class VCDiff : IDisposable
    {
        /// <summary>
        /// Stored by reference, so changes made to the Setting later affect later Encode and Decode
        /// calls.
        /// </summary>
        Setting setting;

        public VCDiff(Setting setting)
        {
            this.setting = setting;
        }

        public VCDiff()
        {
            this.setting = new Setting();
        }

        /// <summary>
        /// Encodes target against the whole of source (the dictionary) into delta, BufferSize
        /// bytes of target at a time.
        /// </summary>
        public unsafe void Encode(Stream source, Stream target, Stream delta)
        {
            using (Encoder encoder = new Encoder())
            {
                byte[] output;
                // Reads all of source before any target bytes, so memory use grows with the
                // dictionary size.
                Check(encoder.InitEncoder(ReadAll(source), this.setting.Checksum, this.setting.Interleaved, this.setting.Json, this.setting.TargetMatches), "InitEncoder");
                // The start output is written before any chunk output, keeping the delta's byte
                // order.
                Check(encoder.StartEncoding(out output), "StartEncoding");
                this.WriteOutput(delta, output);
                byte[] inBuff = new byte[this.setting.BufferSize];
                uint bytes_read;
                // ReadInput always returns true, so the loop stops only when Read returns 0 at end
                // of stream.
                while (this.ReadInput(target, inBuff, &bytes_read) && bytes_read > 0)
                {
                    Check(encoder.EncodeChunk(Chunk(inBuff, bytes_read), out output), "EncodeChunk");
                    this.WriteOutput(delta, output);
                }
                Check(encoder.FinishEncoding(out output), "FinishEncoding");
                this.WriteOutput(delta, output);
            }
        }

        /// <summary>
        /// Decodes delta against the whole of source into target, BufferSize bytes of delta at a
        /// time.
        /// </summary>
        public unsafe void Decode(Stream source, Stream delta, Stream target)
        {
            using (Decoder decoder = new Decoder())
            {
                // InitDecoder returns nothing, so no Check wraps it.
                decoder.InitDecoder(ReadAll(source), this.setting.AllowVcdTarget, this.setting.MaxTargetFileSize, this.setting.MaxTargetWindowSize);
                decoder.StartDecoding();
                byte[] inBuff = new byte[this.setting.BufferSize];
                uint bytes_read;
                byte[] output;
                while (this.ReadInput(delta, inBuff, &bytes_read) && bytes_read > 0)
                {
                    // Each piece's decoded bytes are written at once, so target grows as delta is
                    // read.
                    Check(decoder.DecodeChunk(Chunk(inBuff, bytes_read), out output), "DecodeChunk");
                    this.WriteOutput(target, output);
                }
                // FinishDecoding yields no output; only its result is checked.
                Check(decoder.FinishDecoding(), "FinishDecoding");
            }
        }

        /// <summary>
        /// Turns a false result into an exception whose message names the failed step.
        /// </summary>
        private static void Check(bool succeeded, string step)
        {
            if (!succeeded)
                throw new InvalidDataException(step + " failed.");
        }

        /// <summary>
        /// Copies from the stream's current position to its end.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        /// <summary>
        /// The first length bytes of inBuff, as an array of that length.
        /// </summary>
        private static byte[] Chunk(byte[] inBuff, uint length)
        {
            // A full read reuses the buffer without copying. For example, with BufferSize 1048576,
            // a final read of 1000 bytes gives a new 1000-byte array.
            if (length == inBuff.Length)
                return inBuff;
            byte[] chunk = new byte[length];
            Buffer.BlockCopy(inBuff, 0, chunk, 0, (int)length);
            return chunk;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool WriteOutput(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool ReadInput(Stream targetStream, byte[] inBuff, uint* bytes_read)
        {
            *bytes_read = (uint)targetStream.Read(inBuff, 0, this.setting.BufferSize);
            return true;
        }

        /// <summary>
        /// Empty because this class owns nothing to release; the Encoder and Decoder are disposed
        /// inside Encode and Decode.
        /// </summary>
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
