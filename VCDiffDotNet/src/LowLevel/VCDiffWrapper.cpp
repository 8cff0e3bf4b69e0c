// VCDiffDotNet's native half: the VCDiffWrapper that Encoder and Decoder own through a raw pointer,
// over open-vcdiff, and the C entry points that NativeMethods declares. Built into
// libVCDiffWrapper.so.
#include <cstdlib>
#include <cstring>
#include <new>
#include <google/vcdecoder.h>
#include <google/vcencoder.h>

using namespace open_vcdiff;

class VCDiffWrapper {
 public:
  ~VCDiffWrapper() {
    delete encoder_;
    delete hashed_;
    delete decoder_;
    free(dictionary_);
  }

  VCDiffStreamingDecoder* Decoder() {
    if (decoder_ == nullptr) decoder_ = new VCDiffStreamingDecoder();
    return decoder_;
  }

  char* dictionary_ = nullptr;  // the copy made by SetDictionary, shared by the encoder and the decoder
  uint32_t dictionary_size_ = 0;
  unsigned char format_ = VCD_STANDARD_FORMAT;
  bool target_matches_ = false;
  HashedDictionary* hashed_ = nullptr;
  VCDiffStreamingEncoder* encoder_ = nullptr;
  VCDiffStreamingDecoder* decoder_ = nullptr;
};

static_assert(sizeof(VCDiffWrapper) <= 40, "Encoder and Decoder allocate 40 bytes for a VCDiffWrapper");

// Hands out a malloc'd copy of the output, never null, for Tools.Convert to free through FreeBuffer.
static bool HandOut(bool succeeded, const std::string& output, char** buffer, uint32_t* size) {
  *buffer = static_cast<char*>(malloc(output.size() + 1));
  memcpy(*buffer, output.data(), output.size());
  *size = static_cast<uint32_t>(output.size());
  return succeeded;
}

extern "C" {

void* wrapper_new(uint32_t size) { return malloc(size); }
void wrapper_delete(void* memory) { free(memory); }
VCDiffWrapper* Construct(void* memory) { return new (memory) VCDiffWrapper(); }
void Destroy(VCDiffWrapper* wrapper) { wrapper->~VCDiffWrapper(); }
void FreeBuffer(char* buffer) { free(buffer); }

void SetEncoderFlags(VCDiffWrapper* wrapper, bool checksum, bool interleaved, bool json, bool target_matches) {
  wrapper->format_ = (checksum ? VCD_FORMAT_CHECKSUM : 0) | (interleaved ? VCD_FORMAT_INTERLEAVED : 0) | (json ? VCD_FORMAT_JSON : 0);
  wrapper->target_matches_ = target_matches;
}

void SetDictionary(VCDiffWrapper* wrapper, const char* dictionary, uint32_t size) {
  free(wrapper->dictionary_);
  wrapper->dictionary_ = static_cast<char*>(malloc(size + 1));
  memcpy(wrapper->dictionary_, dictionary, size);
  wrapper->dictionary_size_ = size;
}

bool InitEncoder(VCDiffWrapper* wrapper) {
  wrapper->hashed_ = new HashedDictionary(wrapper->dictionary_, wrapper->dictionary_size_);
  if (!wrapper->hashed_->Init()) return false;
  wrapper->encoder_ = new VCDiffStreamingEncoder(wrapper->hashed_, wrapper->format_, wrapper->target_matches_);
  return true;
}

bool StartEncoding(VCDiffWrapper* wrapper, char** buffer, uint32_t* size) {
  std::string output;
  return HandOut(wrapper->encoder_->StartEncoding(&output), output, buffer, size);
}

bool EncodeChunk(VCDiffWrapper* wrapper, const char* data, uint32_t length, char** buffer, uint32_t* size) {
  std::string output;
  return HandOut(wrapper->encoder_->EncodeChunk(data, length, &output), output, buffer, size);
}

bool FinishEncoding(VCDiffWrapper* wrapper, char** buffer, uint32_t* size) {
  std::string output;
  return HandOut(wrapper->encoder_->FinishEncoding(&output), output, buffer, size);
}

void SetAllowVcdTarget(VCDiffWrapper* wrapper, bool allow_vcd_target) { wrapper->Decoder()->SetAllowVcdTarget(allow_vcd_target); }
void SetMaximumTargetFileSize(VCDiffWrapper* wrapper, uint32_t size) { wrapper->Decoder()->SetMaximumTargetFileSize(size); }
void SetMaximumTargetWindowSize(VCDiffWrapper* wrapper, uint32_t size) { wrapper->Decoder()->SetMaximumTargetWindowSize(size); }
// Makes the decoder ready: the three setters made it already when they ran, with the limits they set.
void InitDecoder(VCDiffWrapper* wrapper) { wrapper->Decoder(); }
void StartDecoding(VCDiffWrapper* wrapper) { wrapper->decoder_->StartDecoding(wrapper->dictionary_, wrapper->dictionary_size_); }

bool DecodeChunk(VCDiffWrapper* wrapper, const char* data, uint32_t length, char** buffer, uint32_t* size) {
  std::string output;
  return HandOut(wrapper->decoder_->DecodeChunk(data, length, &output), output, buffer, size);
}

bool FinishDecoding(VCDiffWrapper* wrapper) { return wrapper->decoder_->FinishDecoding(); }

}  // extern "C"
