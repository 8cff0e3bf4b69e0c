// Stand-in for open-vcdiff's streaming decoder (see vcdiff_format.h). It takes the delta in pieces
// of any size, keeps a partial window until it is whole, and decodes RFC 3284 deltas made with the
// default code table, in the standard or the extended ('S': interleaved, Adler-32) format.
#ifndef OPEN_VCDIFF_VCDECODER_H_
#define OPEN_VCDIFF_VCDECODER_H_

#include <cstring>
#include "vcdiff_format.h"

namespace open_vcdiff {

class VCDiffStreamingDecoder {
 public:
  void SetAllowVcdTarget(bool allow) { allow_vcd_target_ = allow; }
  bool SetMaximumTargetFileSize(size_t size) { max_file_size_ = size; return true; }
  bool SetMaximumTargetWindowSize(size_t size) { max_window_size_ = size; return true; }

  void StartDecoding(const char* dictionary, size_t size) {
    dictionary_ = dictionary, dictionary_size_ = size;
    pending_.clear(), target_.clear();
    header_read_ = failed_ = false;
  }

  // False once the delta is found bad; bytes that end inside a window wait for the next chunk.
  bool DecodeChunk(const char* data, size_t length, std::string* out) {
    if (failed_) return false;
    pending_.append(data, length);
    for (int decoded; (decoded = header_read_ ? DecodeWindow(out) : DecodeHeader()) != 0;) {
      if (decoded < 0) return !(failed_ = true);
    }
    return true;
  }

  bool FinishDecoding() { return !failed_ && header_read_ && pending_.empty(); }

 private:
  enum { NOOP, ADD, RUN, COPY };
  struct Instruction { unsigned char type, size, mode; };

  // The RFC's default code table (section 5.6): two instructions an opcode.
  struct CodeTable {
    Instruction entries[256][2] = {};
    CodeTable() {
      int i = 0;
      entries[i++][0] = {RUN, 0, 0};
      for (int size = 0; size <= 17; ++size) entries[i++][0] = {ADD, (unsigned char)size, 0};
      for (int mode = 0; mode < 9; ++mode) {
        entries[i++][0] = {COPY, 0, (unsigned char)mode};
        for (int size = 4; size <= 18; ++size) entries[i++][0] = {COPY, (unsigned char)size, (unsigned char)mode};
      }
      for (int mode = 0; mode < 9; ++mode)
        for (int add = 1; add <= 4; ++add)
          for (int copy = 4; copy <= (mode < 6 ? 6 : 4); ++copy, ++i)
            entries[i][0] = {ADD, (unsigned char)add, 0}, entries[i][1] = {COPY, (unsigned char)copy, (unsigned char)mode};
      for (int mode = 0; mode < 9; ++mode, ++i)
        entries[i][0] = {COPY, 4, (unsigned char)mode}, entries[i][1] = {ADD, 1, 0};
    }
  };

  // Reads bytes and integers; short_ marks a read past the end, bad_ an integer over 32 bits.
  struct Reader {
    const char *p, *end;
    bool short_, bad_;
    Reader(const char* begin, const char* finish) : p(begin), end(finish), short_(false), bad_(false) {}
    size_t Left() const { return end - p; }
    const char* Take(uint64_t n) {
      if (n > Left()) return short_ = true, nullptr;
      return (p += n) - n;
    }
    int Byte() {
      const char* b = Take(1);
      return b ? static_cast<unsigned char>(*b) : 0;
    }
    uint64_t Varint() {
      uint64_t value = 0;
      for (int i = 0; i < 5; ++i) {
        int b = Byte();
        value = (value << 7) | (b & 0x7F);
        if (!(b & 0x80) || short_) return value > 0xFFFFFFFFu ? (bad_ = true, 0) : value;
      }
      return bad_ = true, 0;
    }
  };

  // Each returns 1 for a part decoded, 0 when it needs more bytes, -1 for a bad delta.
  int DecodeHeader() {
    if (pending_.size() < 5) return 0;
    if (memcmp(pending_.data(), kMagic, 3) || (pending_[3] != 0 && pending_[3] != 'S')) return -1;
    if (pending_[4] != 0) return -1;  // a secondary compressor or a code table of its own
    pending_.erase(0, 5);
    header_read_ = true;
    return 1;
  }

  int DecodeWindow(std::string* out) {
    if (pending_.empty()) return 0;
    Reader window(pending_.data(), pending_.data() + pending_.size());
    int indicator = window.Byte();
    uint64_t segment_size = 0, segment_position = 0;
    if (indicator & (VCD_SOURCE | VCD_TARGET)) segment_size = window.Varint(), segment_position = window.Varint();
    uint64_t delta_size = window.Varint();
    if (window.bad_) return -1;
    if (window.short_ || delta_size > window.Left()) return 0;

    Reader delta(window.p, window.p + delta_size);
    uint64_t target_size = delta.Varint();
    int delta_indicator = delta.Byte();
    uint64_t data_size = delta.Varint(), instructions_size = delta.Varint(), addresses_size = delta.Varint();
    uint64_t checksum = (indicator & VCD_ADLER32) ? delta.Varint() : 0;
    bool from_target = indicator & VCD_TARGET;
    const char* base = from_target ? target_.data() : dictionary_;
    if (delta.short_ || delta.bad_ || (indicator & ~7) || (indicator & 3) == 3 || delta_indicator != 0 ||
        (from_target && !allow_vcd_target_) || segment_position + segment_size > (from_target ? target_.size() : dictionary_size_) ||
        target_size > max_window_size_ || target_.size() + target_size > max_file_size_ ||
        data_size + instructions_size + addresses_size != delta.Left())
      return -1;

    Reader data(delta.p, delta.p + data_size);
    Reader instructions(data.end, data.end + instructions_size);
    Reader addresses(instructions.end, delta.end);
    bool interleaved = data_size == 0 && addresses_size == 0;  // all in the instructions section
    Reader& adds = interleaved ? instructions : data;
    Reader& copies = interleaved ? instructions : addresses;
    static const CodeTable table;
    uint64_t near[4] = {}, same[256 * 3] = {};
    int next_near = 0;
    std::string result;
    while (instructions.Left()) {
      const Instruction* pair = table.entries[instructions.Byte()];
      for (int k = 0; k < 2; ++k) {
        const Instruction& op = pair[k];
        if (op.type == NOOP) continue;
        uint64_t size = op.size ? op.size : instructions.Varint();
        if (instructions.bad_ || result.size() + size > target_size) return -1;
        if (op.type == ADD) {
          const char* bytes = adds.Take(size);
          if (bytes) result.append(bytes, size);
        } else if (op.type == RUN) {
          result.append(size, static_cast<char>(adds.Byte()));
        } else {
          uint64_t here = segment_size + result.size(), address;
          if (op.mode == 0) address = copies.Varint();                        // VCD_SELF
          else if (op.mode == 1) address = here - copies.Varint();            // VCD_HERE
          else if (op.mode < 6) address = near[op.mode - 2] + copies.Varint();
          else address = same[(op.mode - 6) * 256 + copies.Byte()];
          if (copies.short_ || copies.bad_ || address >= here) return -1;
          near[next_near] = address, next_near = (next_near + 1) % 4;
          same[address % (256 * 3)] = address;
          for (uint64_t end = address + size; address < end; ++address)
            result += address < segment_size ? base[segment_position + address] : result[address - segment_size];
        }
        if (instructions.short_ || adds.short_) return -1;
      }
    }
    if (result.size() != target_size || adds.Left() || copies.Left()) return -1;
    if ((indicator & VCD_ADLER32) && Adler32(result.data(), result.size()) != checksum) return -1;
    target_ += result;
    *out += result;
    pending_.erase(0, delta.end - pending_.data());
    return 1;
  }

  const char* dictionary_ = nullptr;
  size_t dictionary_size_ = 0;
  bool allow_vcd_target_ = true;
  size_t max_file_size_ = 1 << 26, max_window_size_ = 1 << 26;
  std::string pending_;  // delta bytes not decoded yet
  std::string target_;   // the target decoded so far, for VCD_TARGET windows
  bool header_read_ = false, failed_ = false;
};

}  // namespace open_vcdiff

#endif  // OPEN_VCDIFF_VCDECODER_H_
