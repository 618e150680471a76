/*
 * Stand-in for the native Trapeze engine: the OCR text blob and its accessors (OcrText), and recognition of a
 * DIB, handed on to tesseract. Part of the plain stand-in in stubs/, not the real engine.
 */
#include "ocr.h"
#include "trapeze_codes.h"
#include <tesseract/capi.h>

namespace {

const char Magic[4] = {'T', 'O', 'C', 'R'};

void Put(std::string &blob, const void *data, size_t size) { blob.append((const char *)data, size); }

} // namespace

std::string OcrBlobBytes(const std::vector<OcrBlock> &blocks) {
    std::string blob(Magic, sizeof Magic);
    int32_t count = (int32_t)blocks.size();
    Put(blob, &count, sizeof count);
    for (const OcrBlock &block : blocks) {
        int32_t chars = (int32_t)block.chars.size();
        Put(blob, &chars, sizeof chars);
        for (const OcrChar &c : block.chars) blob += c.c;
        for (const OcrChar &c : block.chars) {
            int32_t hasRect = c.hasRect;
            Put(blob, &hasRect, sizeof hasRect);
            Put(blob, &c.rect, sizeof c.rect);
        }
    }
    return blob;
}

bool ParseOcrBlob(const char *data, size_t size, std::vector<OcrBlock> &blocks) {
    size_t at = 8;
    bool ok = size >= 8 && !memcmp(data, Magic, sizeof Magic);
    int32_t count = 0;
    if (ok) memcpy(&count, data + 4, 4);
    for (int32_t b = 0; ok && b < count; b++) {
        int32_t chars = 0;
        ok = at + 4 <= size;
        if (ok) memcpy(&chars, data + at, 4);
        at += 4;
        ok = ok && chars >= 0 && at + (size_t)chars * 21 <= size;
        if (!ok) break;
        OcrBlock block;
        block.chars.resize(chars);
        for (int32_t i = 0; i < chars; i++) block.chars[i].c = data[at + i];
        at += chars;
        for (int32_t i = 0; i < chars; i++, at += 20) {
            int32_t hasRect;
            memcpy(&hasRect, data + at, 4);
            block.chars[i].hasRect = hasRect != 0;
            memcpy(&block.chars[i].rect, data + at + 4, 16);
        }
        blocks.push_back(std::move(block));
    }
    return ok;
}

void *MakeOcrBlob(const std::vector<OcrBlock> &blocks, int32_t &size) {
    std::string blob = OcrBlobBytes(blocks);
    size = (int32_t)blob.size();
    return StubGlobalFromBytes(blob.data(), blob.size());
}

bool ReadOcrBlob(void *handle, std::vector<OcrBlock> &blocks) {
    const char *data = handle ? (const char *)StubGlobalLock(handle) : nullptr;
    if (!data) return false;
    bool ok = ParseOcrBlob(data, StubGlobalSize(handle), blocks);
    StubGlobalUnlock(handle);
    return ok;
}

TPZ_EXPORT int32_t GetTrapezeOCRTextCount(void *handle, int32_t) {
    std::vector<OcrBlock> blocks;
    if (!handle) return Succeed(0);
    return ReadOcrBlob(handle, blocks) ? Succeed((int32_t)blocks.size()) : Fail(TPZ_ERROR_INVALID_HANDLE, -1);
}

/* The characters of a block; with no buffer, their count. */
TPZ_EXPORT int32_t GetTrapezeOCRTextText(void *handle, int32_t, int32_t blockNum, char *buffer, int32_t size) {
    std::vector<OcrBlock> blocks;
    if (handle && !ReadOcrBlob(handle, blocks)) return Fail(TPZ_ERROR_INVALID_HANDLE, -1);
    if (blockNum < 0 || blockNum >= (int32_t)blocks.size()) return Fail(TPZ_ERROR_FILE_NOT_FOUND, -1);
    const std::vector<OcrChar> &chars = blocks[blockNum].chars;
    if (!buffer) return Succeed((int32_t)chars.size());
    int32_t count = size - 1 < (int32_t)chars.size() ? size - 1 : (int32_t)chars.size();
    for (int32_t i = 0; i < count; i++) buffer[i] = chars[i].c;
    if (size > 0) buffer[count < 0 ? 0 : count] = 0;
    return Succeed(count < 0 ? 0 : count);
}

/* The boxes of a range of a block's characters (a character without a box has none); with no array, their count. */
TPZ_EXPORT int32_t GetTrapezeOCRTextRects(void *handle, int32_t, int32_t blockNum, int32_t start, int32_t count, TPZ_WinRect *rects) {
    std::vector<OcrBlock> blocks;
    if (handle && !ReadOcrBlob(handle, blocks)) return Fail(TPZ_ERROR_INVALID_HANDLE, -1);
    if (blockNum < 0 || blockNum >= (int32_t)blocks.size()) return Fail(TPZ_ERROR_FILE_NOT_FOUND, -1);
    const std::vector<OcrChar> &chars = blocks[blockNum].chars;
    if (start < 0 || count < 0 || start + count > (int32_t)chars.size()) return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    int32_t found = 0;
    for (int32_t i = start; i < start + count; i++)
        if (chars[i].hasRect) {
            if (rects) rects[found] = chars[i].rect;
            found++;
        }
    return Succeed(found);
}

TPZ_EXPORT BOOL32 DestroyTrapezeOCRText(void *handle) {
    if (!handle) return Succeed(1);
    return StubGlobalFree(handle) ? Fail(TPZ_ERROR_INVALID_HANDLE, 0) : Succeed(1);
}

std::vector<OcrBlock> RecognisePage(const Page &page) {
    std::vector<OcrBlock> blocks;
    TessBaseAPI *api = TessBaseAPICreate();
    if (TessBaseAPIInit3(api, nullptr, "eng") != 0) { TessBaseAPIDelete(api); return blocks; }
    TessBaseAPISetImage(api, page.rgb.data(), page.width, page.height, 3, page.width * 3);
    TessBaseAPISetSourceResolution(api, page.xResolution > 0 ? page.xResolution : 200);
    TessResultIterator *symbols = TessBaseAPIRecognize(api, nullptr) == 0 ? TessBaseAPIGetIterator(api) : nullptr;
    const TessPageIterator *position = symbols ? TessResultIteratorGetPageIteratorConst(symbols) : nullptr;
    bool any = position != nullptr;
    while (any) {
        char *text = TessResultIteratorGetUTF8Text(symbols, tesseract::RIL_SYMBOL);
        int left, top, right, bottom;
        if (text && *text && TessPageIteratorBoundingBox(position, tesseract::RIL_SYMBOL, &left, &top, &right, &bottom)) {
            if (blocks.empty() || TessPageIteratorIsAtBeginningOf(position, tesseract::RIL_TEXTLINE)) blocks.emplace_back();
            else if (TessPageIteratorIsAtBeginningOf(position, tesseract::RIL_WORD)) blocks.back().chars.push_back({' ', false, {}});
            char c = (unsigned char)text[0] < 128 && !text[1] ? text[0] : '?';
            blocks.back().chars.push_back({c, true, {left, top, right, bottom}});
        }
        TessDeleteText(text);
        any = TessResultIteratorNext(symbols, tesseract::RIL_SYMBOL);
    }
    if (symbols) TessResultIteratorDelete(symbols);
    TessBaseAPIEnd(api);
    TessBaseAPIDelete(api);
    return blocks;
}

TPZ_EXPORT void *OCRTrapezeDIB(const TPZ_WinRect *, const void *, const uint8_t *dib, uint8_t, void *, int32_t, int32_t *size) {
    Page page;
    if (!dib || !size) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    if (!DibToPage(dib, page)) return Fail(0x2000005, (void *)nullptr); /* unsupported image type */
    std::vector<OcrBlock> text = RecognisePage(page);
    *size = 0;
    if (text.empty()) return Succeed((void *)nullptr);
    return Succeed(MakeOcrBlob(text, *size));
}
