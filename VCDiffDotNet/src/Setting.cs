/*
 * Holds the options that VCDiff passes to the Encoder and the Decoder, plus the size of each read
 * from the input stream. The constructor sets defaults, and the properties read and write the
 * fields with no checks.
 */
using System;

namespace VCDiffDotNet
{
    public class Setting
    {
        public Setting()
        {
            // 1 << 20 gives 1048576 bytes per read. A BufferSize of 0 makes the first read return
            // 0, so no chunks are sent.
            this.buffer_size = 1 << 20;
            // Used only by Decode; checksum, interleaved, json and target_matches are used only by
            // Encode.
            this.allow_vcd_target = true;
            this.checksum = false;
            this.interleaved = false;
            this.json = false;
            this.target_matches = false;
            // 1U << 26 is 67108864, which fits in an int, so the cast keeps the value; both limits
            // start equal.
            this.max_target_file_size = (int)(Setting.kDefaultMaxTargetSize);
            this.max_target_window_size = (int)(Setting.kDefaultMaxTargetSize);
        }

        /// <summary>
        /// Sets the array size allocated per Encode or Decode call; a negative value makes that
        /// allocation throw.
        /// </summary>
        public int BufferSize { get { return this.buffer_size; } set { this.buffer_size = value; } }
        public bool AllowVcdTarget { get { return this.allow_vcd_target; } set { this.allow_vcd_target = value; } }
        public bool Checksum { get { return this.checksum; } set { this.checksum = value; } }
        public bool Interleaved { get { return this.interleaved; } set { this.interleaved = value; } }
        public bool Json { get { return this.json; } set { this.json = value; } }
        public bool TargetMatches { get { return this.target_matches; } set { this.target_matches = value; } }
        public int MaxTargetFileSize { get { return this.max_target_file_size; } set { this.max_target_file_size = value; } }
        public int MaxTargetWindowSize { get { return this.max_target_window_size; } set { this.max_target_window_size = value; } }

        static UInt32 kDefaultMaxTargetSize = 1U << 26;     // 64MB; must be less than INT_MAX
        int buffer_size;
        bool allow_vcd_target;
        bool checksum;
        bool interleaved;
        bool json;
        bool target_matches;
        int max_target_file_size;
        int max_target_window_size;
    }
}
