/*
 * Stand-in for the native Trapeze engine: PDF documents behind a TrapezePDF handle (PDFDocument), handed on to
 * mupdf: open, create, append, insert and delete pages, save, compact, and the data of a page (its image, text,
 * rotation, content, thumbnail, scale and annotations). Part of the plain stand-in in stubs/, not the real
 * engine. A page's scale XML is kept in the page's dictionary (/TrapezeScale); its annotations in the store
 * beside the document, as for the viewer.
 */
#include "ocr.h"
#include "trapeze_codes.h"
#include <algorithm>
#include <cmath>
#include <fstream>
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <mutex>
#include <set>
#include <unistd.h>

namespace {

enum {
    AllButAnnotations = 0x2, Dib = 0x4, ThumbnailDib = 0x10, OcrText = 0x20, HasThumbnail = 0x400, ForceResolution = 0x800,
    PageAnnotationsFlag = 0x1000, PageSize = 0x8000, IsValid = 0x10000, PageInfo = 0x20000, ScaleXml = 0x80000
};
enum { OptionResolution = 0x1, OptionColourType = 0x2, OptionRgb24Compression = 0x10, OptionGrey256Compression = 0x20,
       OptionOpenPassword = 0x100, OptionDither = 0x200 };
enum { ColourBlackAndWhite = 0, ColourGrey16 = 2, ColourGrey256 = 4, ColourPalette256 = 5, ColourRgb24 = 6, ColourOther = 8 };
enum { ContentNone = 0, ContentImages = 1, ContentOther = 2 };
enum { CompressionNone = 0, CompressionPackBits = 1, CompressionG4 = 2, CompressionLzw = 5, CompressionJpeg = 6,
       CompressionJbig2 = 11, CompressionJpeg2000 = 12 };
const int32_t PasswordRequired = 86, BadFileData = 0x2000004, GenericWrite = 0x40000000, UnitInch = 2;

struct PdfOptionInfo {
    int16_t size; uint16_t optionsToChange, flags; uint8_t colourType, resolutionUnit; uint32_t resolution;
    uint8_t compressionMethod; const char *password; int32_t ditherMode; uint32_t optionsToChange2;
    void *compressionOptions; uint32_t flags2;
};
struct InsertPageInfo {
    int16_t size, flags; void *hData; int32_t dataSize, widthThou, heightThou; int16_t rotation, compression;
    int32_t imageWidth, imageHeight; uint8_t colourSpace, bitCount; void *colourMap;
};
struct ResolutionScale { int32_t xNumerator, xDenominator, yNumerator, yDenominator; int16_t unit; };
struct PageDataResolution { intptr_t size; ResolutionScale resolution; };
struct PageSizeAndRotation { TPZ_WinPoint size; int16_t rotation; };
struct PageDataInfo { uint8_t compression, contentType, colourType; int32_t maxDpi, minDpi; };
struct AnnotationsInfo { int32_t xDotsPer1000Inches, yDotsPer1000Inches; intptr_t size; };
struct CompactInfo { int16_t size, flags; const char *source, *destination; };

/* The options are the engine's, for the whole process. */
struct Options {
    uint32_t resolution = 0; uint8_t colourType = ColourRgb24, rgbCompression = CompressionNone, greyCompression = CompressionNone;
    std::string password;
} options;
std::mutex optionsLock;

struct Pdf {
    std::recursive_mutex lock;
    fz_context *context = nullptr;
    pdf_document *document = nullptr;
    std::string path;
    bool writable = false;
    std::map<int32_t, Annotations> annotations;   /* by page number */
};

std::mutex pdfsLock;
std::set<Pdf *> pdfs;

Pdf *Find(void *handle) {
    std::lock_guard<std::mutex> guard(pdfsLock);
    return pdfs.count((Pdf *)handle) ? (Pdf *)handle : nullptr;
}

void Drop(Pdf *pdf) {
    if (pdf->context) {
        pdf_drop_document(pdf->context, pdf->document);
        fz_drop_context(pdf->context);
    }
    delete pdf;
}

/* A new handle for a document made by a function of a context; errno as the function leaves it. */
template <typename Make> void *NewPdf(const std::string &path, bool writable, Make make) {
    Pdf *pdf = new Pdf();
    pdf->path = path;
    pdf->writable = writable;
    pdf->context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    int error = TPZ_ERROR_NOT_ENOUGH_MEMORY;
    if (pdf->context) {
        fz_register_document_handlers(pdf->context);
        fz_try(pdf->context) { error = make(pdf->context, pdf->document); }
        fz_catch(pdf->context) { error = BadFileData; }
    }
    if (error) { Drop(pdf); return Fail(error, (void *)nullptr); }
    pdf->annotations = LoadAnnotationStore(path);
    std::lock_guard<std::mutex> guard(pdfsLock);
    pdfs.insert(pdf);
    return Succeed((void *)pdf);
}

/* Runs mupdf work on an open document; FALSE with an error when it throws. */
template <typename Work> BOOL32 WithPdf(void *handle, int32_t failure, Work work) {
    Pdf *pdf = Find(handle);
    if (!pdf) return Fail(TPZ_ERROR_INVALID_HANDLE, 0);
    std::lock_guard<std::recursive_mutex> guard(pdf->lock);
    int error = 0;
    fz_try(pdf->context) { error = work(*pdf, pdf->context); }
    fz_catch(pdf->context) { error = failure; }
    return error ? Fail(error, 0) : Succeed(1);
}

/* Moves the annotations of the pages from a page on by a number of places. */
void ShiftAnnotations(Pdf &pdf, int32_t from, int32_t by) {
    std::map<int32_t, Annotations> shifted;
    for (auto &page : pdf.annotations)
        if (page.first < from) shifted[page.first] = page.second;
        else if (page.first + by >= from) shifted[page.first + by] = page.second;
    pdf.annotations = shifted;
}

/* What a page draws: whether it has images or other content, and the first image's kind and resolutions. */
struct ContentDevice {
    fz_device super;
    bool images, other;
    fz_image *image;
    int32_t maxDpi, minDpi;
};

void Other(fz_context *, fz_device *device) { ((ContentDevice *)device)->other = true; }
void FillPath(fz_context *c, fz_device *d, const fz_path *, int, fz_matrix, fz_colorspace *, const float *, float, fz_color_params) { Other(c, d); }
void StrokePath(fz_context *c, fz_device *d, const fz_path *, const fz_stroke_state *, fz_matrix, fz_colorspace *, const float *, float, fz_color_params) { Other(c, d); }
void FillText(fz_context *c, fz_device *d, const fz_text *, fz_matrix, fz_colorspace *, const float *, float, fz_color_params) { Other(c, d); }
void StrokeText(fz_context *c, fz_device *d, const fz_text *, const fz_stroke_state *, fz_matrix, fz_colorspace *, const float *, float, fz_color_params) { Other(c, d); }
void FillShade(fz_context *c, fz_device *d, fz_shade *, fz_matrix, float, fz_color_params) { Other(c, d); }
void FillImage(fz_context *context, fz_device *device, fz_image *image, fz_matrix ctm, float, fz_color_params) {
    ContentDevice *content = (ContentDevice *)device;
    content->images = true;
    if (!content->image) content->image = fz_keep_image(context, image);
    float inches = sqrtf(ctm.a * ctm.a + ctm.b * ctm.b) / 72.0f;
    int32_t dpi = inches > 0 ? (int32_t)lroundf(image->w / inches) : 0;
    content->maxDpi = std::max(content->maxDpi, dpi);
    content->minDpi = content->minDpi ? std::min(content->minDpi, dpi) : dpi;
}
void FillImageMask(fz_context *c, fz_device *d, fz_image *image, fz_matrix ctm, fz_colorspace *, const float *, float alpha, fz_color_params params) {
    FillImage(c, d, image, ctm, alpha, params);
}

uint8_t CompressionOf(fz_context *context, fz_image *image) {
    fz_compressed_buffer *buffer = fz_compressed_image_buffer(context, image);
    switch (buffer ? buffer->params.type : FZ_IMAGE_UNKNOWN) {
    case FZ_IMAGE_FAX: return CompressionG4;
    case FZ_IMAGE_LZW: return CompressionLzw;
    case FZ_IMAGE_RLD: return CompressionPackBits;
    case FZ_IMAGE_JPEG: return CompressionJpeg;
    case FZ_IMAGE_JBIG2: return CompressionJbig2;
    case FZ_IMAGE_JPX: return CompressionJpeg2000;
    default: return CompressionNone;
    }
}

uint8_t ColourTypeOf(fz_context *context, fz_image *image) {
    if (image->imagemask || (image->n == 1 && image->bpc == 1)) return ColourBlackAndWhite;
    if (image->colorspace && fz_colorspace_is_indexed(context, image->colorspace)) return ColourPalette256;
    if (image->n == 1) return image->bpc <= 4 ? ColourGrey16 : ColourGrey256;
    return ColourRgb24;
}

PageDataInfo Content(fz_context *context, fz_page *page) {
    ContentDevice *device = (ContentDevice *)fz_new_device_of_size(context, sizeof(ContentDevice));
    device->super.fill_path = FillPath;
    device->super.stroke_path = StrokePath;
    device->super.fill_text = FillText;
    device->super.stroke_text = StrokeText;
    device->super.fill_shade = FillShade;
    device->super.fill_image = FillImage;
    device->super.fill_image_mask = FillImageMask;
    PageDataInfo info = {CompressionNone, ContentNone, ColourOther, 0, 0};
    fz_try(context) {
        fz_run_page(context, page, &device->super, fz_identity, nullptr);
        fz_close_device(context, &device->super);
        info.contentType = (uint8_t)((device->images ? ContentImages : 0) | (device->other ? ContentOther : 0));
        if (device->image) {
            info.compression = CompressionOf(context, device->image);
            info.colourType = ColourTypeOf(context, device->image);
            info.maxDpi = device->maxDpi;
            info.minDpi = device->minDpi;
        }
    }
    fz_always(context) {
        fz_drop_image(context, device->image);
        fz_drop_device(context, &device->super);
    }
    fz_catch(context) { fz_rethrow(context); }
    return info;
}

} // namespace

std::vector<OcrBlock> PdfPageText(fz_context *context, fz_page *page, int dotsPerInch) {
    std::vector<OcrBlock> blocks;
    fz_stext_page *text = fz_new_stext_page_from_page(context, page, nullptr);
    float scale = dotsPerInch / 72.0f;
    for (fz_stext_block *block = text->first_block; block; block = block->next) {
        if (block->type != FZ_STEXT_BLOCK_TEXT) continue;
        for (fz_stext_line *line = block->u.t.first_line; line; line = line->next) {
            OcrBlock ocr;
            for (fz_stext_char *c = line->first_char; c; c = c->next) {
                fz_rect box = fz_rect_from_quad(c->quad);
                bool space = c->c == ' ';
                ocr.chars.push_back({(char)(c->c < 128 ? c->c : '?'), !space,
                                     {(int32_t)(box.x0 * scale), (int32_t)(box.y0 * scale), (int32_t)ceilf(box.x1 * scale),
                                      (int32_t)ceilf(box.y1 * scale)}});
            }
            if (!ocr.chars.empty()) blocks.push_back(std::move(ocr));
        }
    }
    fz_drop_stext_page(context, text);
    return blocks;
}

namespace {

/* The resolution a page is drawn at: an image page at its image's own resolution unless one is forced. */
int DotsPerInch(fz_context *context, fz_page *page, bool force) {
    uint32_t resolution;
    {
        std::lock_guard<std::mutex> guard(optionsLock);
        resolution = options.resolution;
    }
    if (!force) {
        PageDataInfo info = Content(context, page);
        if (info.contentType == ContentImages && info.maxDpi > 0) return info.maxDpi;
    }
    return resolution ? (int)resolution : PdfDotsPerInch;
}

void *DibOfOptions(const Page &page) {
    uint8_t colourType;
    {
        std::lock_guard<std::mutex> guard(optionsLock);
        colourType = options.colourType;
    }
    return PageToDib(page, colourType == ColourBlackAndWhite ? 1 : colourType == ColourGrey256 || colourType == ColourGrey16 ? 8 : 24);
}

/* The data of one page, by flags; errno tells what became of it. */
void *PageData(Pdf &pdf, fz_context *context, int32_t pageNum, int32_t flags, void *inOut) {
    pdf_document *document = pdf.document;
    if (flags & IsValid) {
        /* Page 0 is the document's own data. A repaired file is dodgy, a page that cannot be drawn broken. */
        *(BOOL32 *)inOut = !pdf_was_repaired(context, document);
        if (pageNum == 0) return Succeed((void *)nullptr);
        fz_page *page = nullptr;
        int error = 0;
        fz_try(context) {
            page = fz_load_page(context, (fz_document *)document, pageNum - 1);
            Content(context, page);
        }
        fz_always(context) { fz_drop_page(context, page); }
        fz_catch(context) { error = BadFileData; }
        return Fail(error, (void *)nullptr);
    }
    if (pageNum < 1 || pageNum > pdf_count_pages(context, document)) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    pdf_obj *object = pdf_lookup_page_obj(context, document, pageNum - 1);
    if (flags & ScaleXml) {
        pdf_obj *scale = pdf_dict_gets(context, object, "TrapezeScale");
        if (!scale) return Succeed((void *)nullptr);
        const char *xml = pdf_to_str_buf(context, scale);
        size_t length = pdf_to_str_len(context, scale);
        *(intptr_t *)inOut = (intptr_t)length;
        std::string text(xml, length);
        return Succeed(StubGlobalFromBytes(text.c_str(), length + 1));
    }
    if (flags & HasThumbnail) {
        *(BOOL32 *)inOut = pdf_dict_gets(context, object, "Thumb") != nullptr;
        return Succeed((void *)nullptr);
    }
    if (flags & ThumbnailDib) {
        pdf_obj *thumb = pdf_dict_gets(context, object, "Thumb");
        if (!thumb) return Fail(TPZ_ERROR_FILE_NOT_FOUND, (void *)nullptr);
        fz_image *image = pdf_load_image(context, document, thumb);
        fz_pixmap *pixmap = nullptr, *rgb = nullptr;
        Page page;
        fz_try(context) {
            pixmap = fz_get_pixmap_from_image(context, image, nullptr, nullptr, nullptr, nullptr);
            rgb = fz_convert_pixmap(context, pixmap, fz_device_rgb(context), nullptr, nullptr, fz_default_color_params, 0);
            page = {rgb->w, rgb->h, 72, 72, 0, std::vector<uint8_t>((size_t)rgb->w * rgb->h * 3), {}};
            for (int y = 0; y < rgb->h; y++)
                memcpy(&page.rgb[(size_t)y * rgb->w * 3], rgb->samples + (size_t)y * rgb->stride, (size_t)rgb->w * 3);
        }
        fz_always(context) {
            fz_drop_pixmap(context, rgb);
            fz_drop_pixmap(context, pixmap);
            fz_drop_image(context, image);
        }
        fz_catch(context) { fz_rethrow(context); }
        void *dib = PageToDib(page);
        *(intptr_t *)inOut = (intptr_t)StubGlobalSize(dib);
        return Succeed(dib);
    }
    if (flags & PageAnnotationsFlag) {
        auto found = pdf.annotations.find(pageNum);
        if (found == pdf.annotations.end() || found->second.empty()) return Succeed((void *)nullptr);
        Annotations annotations = found->second;
        AnnotationsInfo *info = (AnnotationsInfo *)inOut;
        if ((flags & ForceResolution) && info->xDotsPer1000Inches > 0 && info->yDotsPer1000Inches > 0)
            annotations = ScaledAnnotations(annotations, info->xDotsPer1000Inches / (1000.0 * PdfDotsPerInch),
                                            info->yDotsPer1000Inches / (1000.0 * PdfDotsPerInch));
        AnnotationSet *set = NewAnnotationSet(annotations);
        info->size = AnnotationSetSize(set);
        return Succeed((void *)&set->self);
    }
    fz_page *page = fz_load_page(context, (fz_document *)document, pageNum - 1);
    void *result = nullptr;
    fz_try(context) {
        if (flags & PageInfo) {
            PageDataInfo info = Content(context, page);
            result = StubGlobalFromBytes(&info, sizeof info);
        } else if (flags & PageSize) {
            fz_rect bounds = fz_bound_page(context, page);
            PageSizeAndRotation size = {{(int32_t)lroundf(bounds.x1 - bounds.x0), (int32_t)lroundf(bounds.y1 - bounds.y0)},
                                        (int16_t)pdf_to_int(context, pdf_dict_get_inheritable(context, object, PDF_NAME(Rotate)))};
            result = StubGlobalFromBytes(&size, sizeof size);
        } else if (flags & OcrText) {
            std::vector<OcrBlock> text = PdfPageText(context, page, PdfDotsPerInch);
            int32_t size = 0;
            if (!text.empty()) result = MakeOcrBlob(text, size);
            *(intptr_t *)inOut = size;
        } else if (flags & Dib) {
            int dpi = DotsPerInch(context, page, (flags & ForceResolution) != 0);
            Page pixels = RenderFzPage(context, page, dpi);
            auto found = pdf.annotations.find(pageNum);
            if (!(flags & AllButAnnotations) && found != pdf.annotations.end()) {
                double scale = (double)dpi / PdfDotsPerInch;
                BurnIn(ScaledAnnotations(found->second, scale, scale), pixels, false, false);
            }
            ((PageDataResolution *)inOut)->resolution = {dpi, 1, dpi, 1, UnitInch};
            result = DibOfOptions(pixels);
        } else {
            errno = TPZ_ERROR_INVALID_PARAMETER;
        }
    }
    fz_always(context) { fz_drop_page(context, page); }
    fz_catch(context) { fz_rethrow(context); }
    if (result || (flags & OcrText)) errno = 0;
    return result;
}

/* Saves a document to its path, through a file beside it, with garbage collection when compacting. */
void SaveTo(fz_context *context, pdf_document *document, const std::string &path, bool compact) {
    std::string temporary = path + ".saving";
    pdf_write_options write = pdf_default_write_options;
    if (compact) { write.do_garbage = 3; write.do_compress = 1; }
    pdf_save_document(context, document, temporary.c_str(), &write);
    if (rename(temporary.c_str(), path.c_str()) != 0) fz_throw(context, FZ_ERROR_GENERIC, "cannot replace %s", path.c_str());
}

} // namespace

TPZ_EXPORT void *OpenTrapezePDF(const char *path, uint32_t access) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    if (!std::ifstream(path)) return Fail(TPZ_ERROR_FILE_NOT_FOUND, (void *)nullptr);
    int16_t type = DocumentTypeOfFile(path);
    if (type != 9 && type != 17) return Fail(TPZ_ERROR_UNRECOGNISED_FILE_FORMAT, (void *)nullptr); /* PDF or RRPDF */
    bool writable = (access & GenericWrite) != 0;
    if (writable && ::access(path, W_OK) != 0) return Fail(5, (void *)nullptr); /* ERROR_ACCESS_DENIED */
    std::string password;
    {
        std::lock_guard<std::mutex> guard(optionsLock);
        password = options.password;
    }
    return NewPdf(path, writable, [&](fz_context *context, pdf_document *&document) {
        document = pdf_open_document(context, path);
        if (pdf_needs_password(context, document) && !pdf_authenticate_password(context, document, password.c_str()))
            return PasswordRequired;
        return 0;
    });
}

TPZ_EXPORT void *CreateTrapezePDF(const char *path, const char *source) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    return NewPdf(path, true, [&](fz_context *context, pdf_document *&document) {
        document = source ? pdf_open_document(context, source) : pdf_create_document(context);
        return 0;
    });
}

TPZ_EXPORT BOOL32 CloseTrapezePDF(void *handle) {
    {
        std::lock_guard<std::mutex> guard(pdfsLock);
        if (!pdfs.erase((Pdf *)handle)) return Fail(TPZ_ERROR_INVALID_HANDLE, 0);
    }
    Drop((Pdf *)handle);
    return Succeed(1);
}

TPZ_EXPORT int32_t GetTrapezePDFPageCount(void *handle) {
    int32_t count = -1;
    BOOL32 ok = WithPdf(handle, BadFileData, [&](Pdf &pdf, fz_context *context) {
        count = pdf_count_pages(context, pdf.document);
        return 0;
    });
    return ok ? Succeed(count) : -1;
}

TPZ_EXPORT BOOL32 AppendTrapezePDFPage(void *handle, const char *path, int32_t pageNum) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    return WithPdf(handle, BadFileData, [&](Pdf &pdf, fz_context *context) {
        pdf_document *source = pdf_open_document(context, path);
        int error = 0;
        fz_try(context) {
            if (pageNum < 1 || pageNum > pdf_count_pages(context, source)) error = TPZ_ERROR_INVALID_PARAMETER;
            else {
                pdf_graft_page(context, pdf.document, -1, source, pageNum - 1);
                Annotations annotations = LoadAnnotationStore(path)[pageNum];
                if (!annotations.empty()) pdf.annotations[pdf_count_pages(context, pdf.document)] = annotations;
            }
        }
        fz_always(context) { pdf_drop_document(context, source); }
        fz_catch(context) { fz_rethrow(context); }
        return error;
    });
}

TPZ_EXPORT BOOL32 InsertTrapezePDFPage(void *handle, int32_t pageNum, const InsertPageInfo *info) {
    if (!info || !(info->flags & 2) || !info->hData) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    return WithPdf(handle, BadFileData, [&](Pdf &pdf, fz_context *context) {
        if (pageNum < 1 || pageNum > pdf_count_pages(context, pdf.document) + 1) return (int)TPZ_ERROR_INVALID_PARAMETER;
        const uint8_t *dib = (const uint8_t *)StubGlobalLock(info->hData);
        if (!dib) return (int)TPZ_ERROR_INVALID_HANDLE;
        Page page;
        bool read = DibToPage(dib, page);
        StubGlobalUnlock(info->hData);
        if (!read) return 0x2000005; /* unsupported image type */
        page.rotation = info->rotation;
        AddPdfImagePage(context, pdf.document, page, info->widthThou * 0.072f, info->heightThou * 0.072f, pageNum - 1);
        ShiftAnnotations(pdf, pageNum, 1);
        return 0;
    });
}

TPZ_EXPORT BOOL32 DeleteTrapezePDFPage(void *handle, int32_t pageNum) {
    return WithPdf(handle, BadFileData, [&](Pdf &pdf, fz_context *context) {
        if (pageNum < 1 || pageNum > pdf_count_pages(context, pdf.document)) return (int)TPZ_ERROR_INVALID_PARAMETER;
        pdf_delete_page(context, pdf.document, pageNum - 1);
        pdf.annotations.erase(pageNum);
        ShiftAnnotations(pdf, pageNum + 1, -1);
        return 0;
    });
}

TPZ_EXPORT BOOL32 SaveTrapezePDF(void *handle) {
    return WithPdf(handle, 5 /* ERROR_ACCESS_DENIED */, [&](Pdf &pdf, fz_context *context) {
        if (!pdf.writable) return 5;
        SaveTo(context, pdf.document, pdf.path, false);
        SaveAnnotationStore(pdf.path, pdf.annotations);
        return 0;
    });
}

TPZ_EXPORT BOOL32 CompactTrapezePDF(const CompactInfo *info) {
    if (!info || !info->source) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return Fail(TPZ_ERROR_NOT_ENOUGH_MEMORY, 0);
    pdf_document *document = nullptr;
    int error = 0;
    fz_try(context) {
        document = pdf_open_document(context, info->source);
        SaveTo(context, document, info->destination ? info->destination : info->source, true);
    }
    fz_always(context) { pdf_drop_document(context, document); }
    fz_catch(context) { error = BadFileData; }
    fz_drop_context(context);
    return error ? Fail(error, 0) : Succeed(1);
}

uint8_t PdfImageCompression(bool grey) {
    std::lock_guard<std::mutex> guard(optionsLock);
    return grey ? options.greyCompression : options.rgbCompression;
}

TPZ_EXPORT BOOL32 SetTrapezePDFOptions(const PdfOptionInfo *info) {
    if (!info) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    std::lock_guard<std::mutex> guard(optionsLock);
    if (info->optionsToChange & OptionResolution) options.resolution = info->resolution;
    if (info->optionsToChange & OptionColourType) options.colourType = info->colourType;
    if (info->optionsToChange & OptionRgb24Compression) options.rgbCompression = info->compressionMethod;
    if (info->optionsToChange & OptionGrey256Compression) options.greyCompression = info->compressionMethod;
    if (info->optionsToChange & OptionOpenPassword) options.password = info->password ? info->password : "";
    return Succeed(1);
}

TPZ_EXPORT void *GetTrapezePDFPageData(void *handle, int32_t pageNum, int32_t flags, void *inOut) {
    void *result = nullptr;
    int error = 0;
    BOOL32 ok = WithPdf(handle, BadFileData, [&](Pdf &pdf, fz_context *context) {
        result = PageData(pdf, context, pageNum, flags, inOut);
        error = errno;
        return 0;
    });
    return ok ? Fail(error, result) : nullptr;
}

TPZ_EXPORT BOOL32 SetTrapezePDFPageData(void *handle, int32_t pageNum, void *hData, int32_t size) {
    const char *xml = hData ? (const char *)StubGlobalLock(hData) : nullptr;
    if (!xml || size < 0) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    std::string scale(xml, size);
    StubGlobalUnlock(hData);
    return WithPdf(handle, BadFileData, [&](Pdf &pdf, fz_context *context) {
        if (pageNum < 1 || pageNum > pdf_count_pages(context, pdf.document)) return (int)TPZ_ERROR_INVALID_PARAMETER;
        pdf_obj *object = pdf_lookup_page_obj(context, pdf.document, pageNum - 1);
        pdf_dict_puts_drop(context, object, "TrapezeScale", pdf_new_string(context, scale.data(), scale.size()));
        return 0;
    });
}

TPZ_EXPORT BOOL32 SetTrapezePDFPageAnnotations(void *handle, int32_t pageNum, void *annotations, int32_t) {
    AnnotationSet *set = FindAnnotationSet(annotations);
    if (annotations && !set) return Fail(TPZ_ERROR_INVALID_HANDLE, 0);
    return WithPdf(handle, BadFileData, [&](Pdf &pdf, fz_context *context) {
        if (pageNum < 1 || pageNum > pdf_count_pages(context, pdf.document)) return (int)TPZ_ERROR_INVALID_PARAMETER;
        pdf.annotations[pageNum] = set ? set->annotations : Annotations();
        return 0;
    });
}
