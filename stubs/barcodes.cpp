/*
 * Stand-in for the native Trapeze engine: barcodes found in a DIB or a viewer's page, handed on to zbar. Part of
 * the plain stand-in in stubs/, not the real engine. What is found is one block: a count and a pointer to the
 * texts (the layout Trapeze.GetBarcodesFromTpzBarcodes reads), freed by DestroyTrapezeBarcodes.
 */
#include "barcodes.h"
#include "trapeze_codes.h"
#include <algorithm>
#include <zbar.h>

using namespace zbar;

namespace {

/* Trapeze.BarcodeFindFlags and the symbologies of zbar they name. */
const struct { int32_t flags; zbar_symbol_type_t type; } Symbologies[] = {
    {0x0010 | 0x0020 | 0x0040, ZBAR_CODE39}, {0x0080 | 0x0100, ZBAR_I25}, {0x0200, ZBAR_UPCA}, {0x0400, ZBAR_UPCE},
    {0x0800, ZBAR_EAN8}, {0x1000, ZBAR_EAN13}, {0x2000, ZBAR_CODE128}, {0x4000, ZBAR_CODABAR},
};

struct FoundBarcodes { int32_t count; char **texts; };

} // namespace

std::vector<std::string> FindBarcodes(const Page &page, int32_t flags, TPZ_WinRect rect) {
    if (rect.right <= rect.left || rect.bottom <= rect.top) rect = {0, 0, page.width, page.height};
    rect = {std::max(rect.left, 0), std::max(rect.top, 0), std::min(rect.right, page.width), std::min(rect.bottom, page.height)};
    std::vector<std::string> texts;
    if (rect.right <= rect.left || rect.bottom <= rect.top) return texts;
    int width = rect.right - rect.left, height = rect.bottom - rect.top;
    unsigned char *grey = (unsigned char *)malloc((size_t)width * height);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            grey[(size_t)y * width + x] = (unsigned char)Grey(&page.rgb[((size_t)(y + rect.top) * page.width + x + rect.left) * 3]);
        }
    zbar_image_scanner_t *scanner = zbar_image_scanner_create();
    zbar_image_scanner_set_config(scanner, ZBAR_NONE, ZBAR_CFG_ENABLE, 0);
    for (const auto &symbology : Symbologies)
        if (flags & symbology.flags) zbar_image_scanner_set_config(scanner, symbology.type, ZBAR_CFG_ENABLE, 1);
    zbar_image_t *image = zbar_image_create();
    zbar_image_set_format(image, zbar_fourcc('Y', '8', '0', '0'));
    zbar_image_set_size(image, width, height);
    zbar_image_set_data(image, grey, (unsigned long)width * height, zbar_image_free_data);
    if (zbar_scan_image(scanner, image) > 0)
        for (const zbar_symbol_t *symbol = zbar_image_first_symbol(image); symbol; symbol = zbar_symbol_next(symbol))
            texts.push_back(zbar_symbol_get_data(symbol));
    zbar_image_destroy(image);
    zbar_image_scanner_destroy(scanner);
    return texts;
}

void *MakeFoundBarcodes(const std::vector<std::string> &texts) {
    if (texts.empty()) return nullptr;
    size_t size = sizeof(FoundBarcodes) + texts.size() * sizeof(char *);
    for (const std::string &text : texts) size += text.size() + 1;
    FoundBarcodes *found = (FoundBarcodes *)malloc(size);
    found->count = (int32_t)texts.size();
    found->texts = (char **)(found + 1);
    char *next = (char *)(found->texts + texts.size());
    for (size_t i = 0; i < texts.size(); i++) {
        found->texts[i] = next;
        memcpy(next, texts[i].c_str(), texts[i].size() + 1);
        next += texts[i].size() + 1;
    }
    return found;
}

TPZ_EXPORT BOOL32 FindTrapezeBarcodes(const void *, const uint8_t *dib, BarcodeFindInfo *info) {
    Page page;
    if (!dib || !info) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    if (!DibToPage(dib, page)) return Fail(0x2000005, 0); /* unsupported image type */
    info->found = MakeFoundBarcodes(FindBarcodes(page, info->flags, info->rect));
    return Succeed(1);
}

TPZ_EXPORT BOOL32 DestroyTrapezeBarcodes(void *found) {
    free(found);
    return Succeed(1);
}
