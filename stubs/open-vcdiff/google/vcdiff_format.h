// Stand-in for Google's open-vcdiff library, which no registry here serves: only the members that
// VCDiffDotNet's VCDiffWrapper calls, written for this project. This file holds the RFC 3284
// pieces the encoder and the decoder share.
#ifndef OPEN_VCDIFF_VCDIFF_FORMAT_H_
#define OPEN_VCDIFF_VCDIFF_FORMAT_H_

#include <cstddef>
#include <cstdint>
#include <string>

namespace open_vcdiff {

enum VCDiffFormatExtensionFlagValues {
  VCD_STANDARD_FORMAT = 0x00,
  VCD_FORMAT_INTERLEAVED = 0x01,
  VCD_FORMAT_CHECKSUM = 0x02,
  VCD_FORMAT_JSON = 0x04
};
typedef int VCDiffFormatExtensionFlags;

// Win_Indicator bits; VCD_ADLER32 marks a window that carries the checksum of its target.
enum { VCD_SOURCE = 0x01, VCD_TARGET = 0x02, VCD_ADLER32 = 0x04 };

// The header's magic bytes; the version is 0 for RFC 3284, 'S' for the extended format.
const char kMagic[3] = {'\xD6', '\xC3', '\xC4'};

inline uint32_t Adler32(const char* data, size_t size) {
  uint32_t a = 1, b = 0;
  for (size_t i = 0; i < size; ++i) {
    a = (a + static_cast<unsigned char>(data[i])) % 65521;
    b = (b + a) % 65521;
  }
  return (b << 16) | a;
}

// Appends value in the RFC's integer form: base 128, most significant digit first, the high bit
// set on every byte but the last.
inline void AppendVarint(uint64_t value, std::string* out) {
  char digits[10];
  size_t n = sizeof digits;
  digits[--n] = value & 0x7F;
  while (value >>= 7) digits[--n] = static_cast<char>((value & 0x7F) | 0x80);
  out->append(digits + n, sizeof digits - n);
}

}  // namespace open_vcdiff

#endif  // OPEN_VCDIFF_VCDIFF_FORMAT_H_
