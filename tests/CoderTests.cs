/*
 * Tests the Encoder and Decoder classes and the VCDiff stream wrapper end to end. The Encode and
 * Decode helpers drive the low-level calls in their required order: init, start, chunk, finish.
 * Decode can split a delta into pieces to exercise incremental decoding. Fixtures come from seeded
 * random bytes, so each run sees the same data. The tests cover delta size, round trips, JSON
 * output, a foreign delta, rejected input, VCD_TARGET gating and Setting propagation.
 */
using System;
using System.IO;
using System.Linq;
using Encoding = System.Text.Encoding;
using VCDiffDotNet;
using VCDiffDotNet.LowLevel;
using Xunit;

public class CoderTests
{
    /// <summary>
    /// Seed 1 gives the same 20000 bytes on every run. Target is 8000 + 300 + 6000 = 14300 bytes,
    /// with its two runs copied from dictionary offsets 5000 and 0.
    /// </summary>
    static readonly byte[] Dictionary = RandomBytes(1, 20000);
    // Long runs of the dictionary around a few new bytes.
    static readonly byte[] Target = Dictionary.Skip(5000).Take(8000).Concat(RandomBytes(2, 300)).Concat(Dictionary.Take(6000)).ToArray();

    static byte[] RandomBytes(int seed, int size)
    {
        byte[] bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Internal, so UpdaterTests can build patches with it. The whole target goes through one
    /// EncodeChunk, and the delta is the three outputs joined in call order.
    /// </summary>
    internal static byte[] Encode(byte[] dictionary, byte[] target, bool checksum = false, bool interleaved = false, bool json = false, bool targetMatches = false)
    {
        using (Encoder encoder = new Encoder())
        {
            byte[] start, chunk, finish;
            Assert.True(encoder.InitEncoder(dictionary, checksum, interleaved, json, targetMatches));
            Assert.True(encoder.StartEncoding(out start));
            Assert.True(encoder.EncodeChunk(target, out chunk));
            Assert.True(encoder.FinishEncoding(out finish));
            return start.Concat(chunk).Concat(finish).ToArray();
        }
    }

    // Feeds the delta in pieces of pieceSize bytes; null when the decoder reports failure.
    static byte[] Decode(byte[] dictionary, byte[] delta, int pieceSize = int.MaxValue, bool allowVcdTarget = true, int maxFileSize = 1 << 26)
    {
        using (Decoder decoder = new Decoder())
        {
            // Only the file-size limit varies across tests; the window limit stays at 1 << 26.
            decoder.InitDecoder(dictionary, allowVcdTarget, maxFileSize, 1 << 26);
            decoder.StartDecoding();
            MemoryStream target = new MemoryStream();
            // With the default pieceSize the loop runs once. With 1, it runs once per byte. When
            // delta.Length is not a multiple of pieceSize, the last Take is shorter.
            for (int i = 0; i < delta.Length; i += pieceSize)
            {
                byte[] output;
                if (!decoder.DecodeChunk(delta.Skip(i).Take(pieceSize).ToArray(), out output))
                    return null;
                target.Write(output, 0, output.Length);
            }
            // A failure at the end also yields null, so callers see one signal for any decoder
            // error.
            return decoder.FinishDecoding() ? target.ToArray() : null;
        }
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void EncodesSmallDeltaThatDecodesBackInSmallPieces(bool checksum, bool interleaved)
    {
        byte[] delta = Encode(Dictionary, Target, checksum, interleaved);
        // Target.Length / 20 is 715 bytes, so the delta must encode the 14000 dictionary bytes as
        // copies and little beyond the 300 new ones.
        Assert.True(delta.Length < Target.Length / 20);
        // A pieceSize of 1 makes the decoder resume after every byte, including inside the header
        // and instructions.
        Assert.Equal(Target, Decode(Dictionary, delta, 1));
    }

    [Fact]
    public void TargetMatchesCopyFromTheChunkItself()
    {
        byte[] target = Target.Concat(Target).ToArray();
        byte[] delta = Encode(new byte[0], target, targetMatches: true);
        // The bound is 28600 * 2 / 3 = 19066. With no dictionary, the first 14300 bytes must be
        // added literally, so the bound passes only if the second half is coded as a copy from the
        // first.
        Assert.True(delta.Length < target.Length * 2 / 3);
        Assert.Equal(target, Decode(new byte[0], delta));
    }

    [Fact]
    public void JsonListsTheInstructions()
    {
        string json = Encoding.ASCII.GetString(Encode(Dictionary, Target, json: true));
        // The numbers follow the Target layout: 8000 bytes copied from offset 5000, the 300 new
        // bytes as an add, and 6000 bytes copied from offset 0.
        Assert.StartsWith("[{\"copy\":{\"address\":5000,\"size\":8000}},{\"add\":\"", json);
        Assert.EndsWith("{\"copy\":{\"address\":0,\"size\":6000}}]", json);
    }

    [Fact]
    public void DecodesADeltaMadeByXdelta3()
    {
        string old = string.Concat(Enumerable.Range(0, 100).Select(i => "line " + i + ": the quick brown fox\n"));
        byte[] delta = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "xdelta3.vcdiff"));
        Assert.Equal(old.Replace("line 5", "LINE 5"), Encoding.ASCII.GetString(Decode(Encoding.ASCII.GetBytes(old), delta)));
    }

    [Fact]
    public void BadTruncatedOrOversizedDeltasFail()
    {
        byte[] delta = Encode(Dictionary, Target);
        byte[] badHeader = (byte[])delta.Clone();
        // The first byte of a VCDIFF delta is the fixed magic 0xD6, so changing it fails the
        // header check.
        badHeader[0] = 0xD5;
        Assert.Null(Decode(Dictionary, badHeader));
        // Dropping the last byte leaves the final window incomplete.
        Assert.Null(Decode(Dictionary, delta.Take(delta.Length - 1).ToArray()));
        // The limit is one byte under the 14300-byte target.
        Assert.Null(Decode(Dictionary, delta, maxFileSize: Target.Length - 1));

        byte[] text = Encoding.ASCII.GetBytes("a window with its checksum");
        // With checksum on, the window carries a checksum of its target, so a flipped bit in the
        // text fails even though the delta still parses.
        byte[] summed = Encode(new byte[0], text, checksum: true);
        Assert.Equal(text, Decode(new byte[0], summed));
        summed[summed.Length - 3] ^= 1;  // a byte of the added text
        Assert.Null(Decode(new byte[0], summed));
    }

    [Fact]
    public void VcdTargetWindowsNeedAllowVcdTarget()
    {
        // Window 1 adds "abcd"; window 2 copies those 4 bytes from the target decoded so far.
        byte[] delta = { 0xD6, 0xC3, 0xC4, 0, 0, 0, 10, 4, 0, 4, 1, 0, (byte)'a', (byte)'b', (byte)'c', (byte)'d', 5, 2, 4, 0, 7, 4, 0, 0, 1, 1, 20, 0 };
        Assert.Equal("abcdabcd", Encoding.ASCII.GetString(Decode(new byte[0], delta)));
        // The same bytes must fail when VCD_TARGET is refused, so the second window is what the
        // flag gates.
        Assert.Null(Decode(new byte[0], delta, allowVcdTarget: false));
    }

    [Fact]
    public void VCDiffCodesWholeStreamsChunkByChunk()
    {
        // BufferSize 1000 is below Target's 14300 bytes, so both streams pass through in several
        // chunks.
        VCDiff vcdiff = new VCDiff(new Setting { BufferSize = 1000 });
        MemoryStream delta = new MemoryStream(), target = new MemoryStream();
        vcdiff.Encode(new MemoryStream(Dictionary), new MemoryStream(Target), delta);
        vcdiff.Decode(new MemoryStream(Dictionary), new MemoryStream(delta.ToArray()), target);
        Assert.Equal(Target, target.ToArray());
    }

    [Fact]
    public void VCDiffPassesItsSettingToTheCoder()
    {
        MemoryStream delta = new MemoryStream();
        new VCDiff(new Setting { Interleaved = true }).Encode(new MemoryStream(Dictionary), new MemoryStream(Target), delta);
        // Byte 3 is the header's version byte, which the interleaved format sets to 'S'.
        Assert.Equal((byte)'S', delta.ToArray()[3]);
        VCDiff limited = new VCDiff(new Setting { MaxTargetFileSize = Target.Length - 1 });
        // The file limit of 14299 rejects the delta, and VCDiff reports that as
        // InvalidDataException rather than a return value.
        Assert.Throws<InvalidDataException>(() => limited.Decode(new MemoryStream(Dictionary), new MemoryStream(delta.ToArray()), new MemoryStream()));
    }
}
