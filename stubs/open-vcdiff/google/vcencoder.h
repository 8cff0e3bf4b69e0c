// Stand-in for open-vcdiff's encoder (see vcdiff_format.h). It writes a header, then one window a
// chunk: COPYs of what a hash of blocks finds in the dictionary (and, with target matches, in the
// chunk's earlier bytes), and ADDs of the rest; or, with VCD_FORMAT_JSON, a JSON list of those
// instructions instead of the binary delta.
#ifndef OPEN_VCDIFF_VCENCODER_H_
#define OPEN_VCDIFF_VCENCODER_H_

#include <cstdio>
#include <cstring>
#include <unordered_map>
#include "vcdiff_format.h"

namespace open_vcdiff {

const size_t kBlockSize = 16;
typedef std::unordered_map<uint64_t, size_t> BlockTable;

inline uint64_t BlockHash(const char* block) {  // FNV-1a over kBlockSize bytes
  uint64_t hash = 14695981039346656037ull;
  for (size_t i = 0; i < kBlockSize; ++i) hash = (hash ^ static_cast<unsigned char>(block[i])) * 1099511628211ull;
  return hash;
}

class HashedDictionary {
 public:
  HashedDictionary(const char* data, size_t size) : data_(data), size_(size) {}

  bool Init() {
    for (size_t i = 0; i + kBlockSize <= size_; i += kBlockSize) blocks_.emplace(BlockHash(data_ + i), i);
    return true;
  }

  const char* data_;
  size_t size_;
  BlockTable blocks_;  // the hash of each block to where it starts
};

class VCDiffStreamingEncoder {
 public:
  VCDiffStreamingEncoder(const HashedDictionary* dictionary, VCDiffFormatExtensionFlags format, bool look_for_target_matches)
      : dictionary_(dictionary), format_(format), target_matches_(look_for_target_matches) {}

  bool StartEncoding(std::string* out) {
    if (format_ & VCD_FORMAT_JSON) {
      *out += '[';
    } else {
      out->append(kMagic, 3);
      *out += (format_ & (VCD_FORMAT_INTERLEAVED | VCD_FORMAT_CHECKSUM)) ? 'S' : '\0';
      *out += '\0';
    }
    return true;
  }

  bool EncodeChunk(const char* data, size_t length, std::string* out) {
    if (length == 0) return true;
    std::string sections[3];  // data, instructions, addresses
    bool interleaved = format_ & VCD_FORMAT_INTERLEAVED;
    Sections s = {&sections[interleaved ? 1 : 0], &sections[1], &sections[interleaved ? 1 : 2], out};
    const char* dict = dictionary_->data_;
    size_t dict_size = dictionary_->size_, added = 0, i = 0, next_block = 0;
    BlockTable own;  // blocks of this chunk, for target matches
    while (i + kBlockSize <= length) {
      for (; target_matches_ && next_block < i && next_block + kBlockSize <= length; next_block += kBlockSize)
        own.emplace(BlockHash(data + next_block), next_block);
      uint64_t hash = BlockHash(data + i);
      const char* from = nullptr;
      size_t at = 0, base = 0, from_size = 0;
      BlockTable::const_iterator found = dictionary_->blocks_.find(hash);
      if (found != dictionary_->blocks_.end() && !memcmp(dict + found->second, data + i, kBlockSize)) {
        from = dict, at = found->second, from_size = dict_size;
      } else if (target_matches_ && (found = own.find(hash)) != own.end() && !memcmp(data + found->second, data + i, kBlockSize)) {
        from = data, at = found->second, base = dict_size, from_size = length;
      }
      if (!from) {
        ++i;
        continue;
      }
      size_t start = i, end = i + kBlockSize;
      for (; start > added && at > 0 && from[at - 1] == data[start - 1]; --at) --start;
      while (end < length && at + (end - start) < from_size && from[at + (end - start)] == data[end]) ++end;
      Add(data + added, start - added, s);
      Copy(end - start, base + at, s);
      i = added = end;
    }
    Add(data + added, length - added, s);
    if (format_ & VCD_FORMAT_JSON) return true;

    std::string delta;
    AppendVarint(length, &delta);
    delta += '\0';  // Delta_Indicator: no section is compressed
    for (const std::string& section : sections) AppendVarint(section.size(), &delta);
    if (format_ & VCD_FORMAT_CHECKSUM) AppendVarint(Adler32(data, length), &delta);
    for (const std::string& section : sections) delta += section;
    *out += static_cast<char>((dict_size ? VCD_SOURCE : 0) | (format_ & VCD_FORMAT_CHECKSUM ? VCD_ADLER32 : 0));
    if (dict_size) {  // the source segment is the whole dictionary
      AppendVarint(dict_size, out);
      AppendVarint(0, out);
    }
    AppendVarint(delta.size(), out);
    *out += delta;
    return true;
  }

  bool FinishEncoding(std::string* out) {
    if (format_ & VCD_FORMAT_JSON) *out += ']';
    return true;
  }

 private:
  struct Sections {
    std::string *data, *instructions, *addresses, *json;
  };

  // ADD and COPY in VCD_SELF mode, through the default code table's opcodes: 2 to 18 carry
  // sizes 1 to 17, 20 to 34 sizes 4 to 18; 1 and 19 take the size from the instructions.
  void Add(const char* data, size_t size, const Sections& s) {
    if (size == 0) return;
    if (format_ & VCD_FORMAT_JSON) {
      std::string text;
      for (size_t i = 0; i < size; ++i) {
        unsigned char c = data[i];
        char escaped[8];
        snprintf(escaped, sizeof escaped, c < 0x20 || c > 0x7E ? "\\u%04x" : c == '"' || c == '\\' ? "\\%c" : "%c", c);
        text += escaped;
      }
      Json("{\"add\":\"" + text + "\"}", s);
      return;
    }
    *s.instructions += static_cast<char>(size <= 17 ? 1 + size : 1);
    if (size > 17) AppendVarint(size, s.instructions);
    s.data->append(data, size);
  }

  void Copy(size_t size, size_t address, const Sections& s) {
    if (format_ & VCD_FORMAT_JSON) {
      Json("{\"copy\":{\"address\":" + std::to_string(address) + ",\"size\":" + std::to_string(size) + "}}", s);
      return;
    }
    *s.instructions += static_cast<char>(size <= 18 ? 16 + size : 19);
    if (size > 18) AppendVarint(size, s.instructions);
    AppendVarint(address, s.addresses);
  }

  void Json(const std::string& item, const Sections& s) {
    if (json_items_++) *s.json += ',';
    *s.json += item;
  }

  const HashedDictionary* dictionary_;
  VCDiffFormatExtensionFlags format_;
  bool target_matches_;
  size_t json_items_ = 0;
};

}  // namespace open_vcdiff

#endif  // OPEN_VCDIFF_VCENCODER_H_
