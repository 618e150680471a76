/*
 * Stand-in for the native Trapeze engine: document files (TrapezeFile and TiffDocument): their type and
 * capabilities, whether another writer holds a lock on one, conversions between TIFF and PDF (and Office
 * documents to PDF, handed on to LibreOffice's headless converter), OCR of a TIFF's pages, saving a DIB, and
 * the pages of a TIFF. Part of the plain stand-in in stubs/, not the real engine.
 */
#include "ocr.h"
#include "trapeze_codes.h"
#include <cmath>
#include <algorithm>
#include <fcntl.h>
#include <memory>
#include <fstream>
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <mutex>
#include <set>
#include <spawn.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

namespace {

typedef BOOL32 (*ProgressCallback)(int16_t percentComplete, void *parameter);

struct ConvertTiffToPdfInfo {
    int16_t size; uint16_t optionsToChange, flags; const char *sourceTiffPath, *destPdfPath, *xmpProperties;
    uint32_t optionsToChange2, flags2; int32_t xmpPaddingSize; ProgressCallback progress; void *progressParameter;
};
struct PdfToTiffInfo {
    int16_t size; uint16_t optionsToChange, flags; uint8_t colourType, resolutionUnits; int32_t dotsPer1000;
    uint8_t blackWhiteCompression, grey256Compression, rgb24Compression; const char *openPassword, *sourceFilePath;
    int32_t pageNum; const char *destFilePath; ProgressCallback progress; void *progressParameter; int32_t ditherMode;
    uint32_t optionsToChange2; uint8_t palette2Compression, grey16Compression, palette16Compression, palette256Compression;
    void *compressionOptions; uint32_t optionFlags2; int32_t firstTextPageNo, lastTextPageNo, textPageListCount; void *textPageList;
};
struct OcrTextRequest { int16_t size, flags; void *tiff; int32_t ifdNum; void *ocrText; int32_t ocrTextSize; };

enum { TiffToPdfA = 0x1, TiffToPdfOcrText = 0x2, TiffToPdfProgress = 0x20, TiffToPdfOffice = 0x40, UseOptions2 = 0x8000 };
enum { Options2Thumbnails = 0x40, Options2BurnIn = 0x10000 };
enum { PdfResolution = 0x1, PdfColourType = 0x2, PdfTextToTiff = 0x80, PdfOpenPassword = 0x100, RapidRedactPdf = 0x400 };
enum { TypeUnknown = 8, TypeTiff = 6, TypePdf = 9, TypeRxf = 15, TypeRrpdf = 17 };
enum { CapOpen = 1, CapAnnotate = 2, CapRedact = 4 };
const int32_t PasswordRequired = 86, BadFileData = 0x2000004, UnsupportedImage = 0x2000005;
const int DefaultTiffDotsPerInch = 200, ThumbnailWidth = 96;

/* Whether another open file description holds a lock on the file (Mono's FileStream.Lock takes one). */
bool LockedByAnother(int file) {
    struct flock lock = {};
    lock.l_type = F_WRLCK;
    lock.l_whence = SEEK_SET;
    return fcntl(file, F_OFD_GETLK, &lock) == 0 && lock.l_type != F_UNLCK;
}

/* Tells the caller's progress callback how far a conversion is; false when it cancels. */
bool Progress(ProgressCallback progress, void *parameter, size_t done, size_t count) {
    return !progress || progress((int16_t)(100 * done / (count ? count : 1)), parameter);
}

/* Reduces pixels to a colour type: black and white, or grey. */
void ReduceColours(Page &page, uint8_t colourType) {
    if (colourType != 0 && colourType != 2 && colourType != 4) return;
    for (size_t i = 0; i < page.rgb.size(); i += 3) {
        int grey = Grey(&page.rgb[i]);
        if (colourType == 0) grey = grey >= 128 ? 255 : 0;
        page.rgb[i] = page.rgb[i + 1] = page.rgb[i + 2] = (uint8_t)grey;
    }
}

/* Runs LibreOffice's headless converter on an Office document into a folder; 0 or an error. */
int RunOffice(const std::string &source, const std::string &folder, bool pdfA) {
    std::string filter = pdfA ? "pdf:writer_pdf_Export:{\"SelectPdfVersion\":{\"type\":\"long\",\"value\":\"1\"}}" : "pdf";
    std::string profile = "-env:UserInstallation=file://" + folder + "/profile";
    const char *argv[] = {"soffice", profile.c_str(), "--headless", "--convert-to", filter.c_str(), "--outdir", folder.c_str(),
                          source.c_str(), nullptr};
    pid_t child;
    if (posix_spawnp(&child, "soffice", nullptr, nullptr, (char **)argv, environ) != 0) return TPZ_ERROR_CALL_NOT_IMPLEMENTED;
    int status = 0;
    waitpid(child, &status, 0);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : UnsupportedImage;
}

int ConvertOffice(const ConvertTiffToPdfInfo &info) {
    char folder[] = "/tmp/trapeze-office-XXXXXX";
    if (!mkdtemp(folder)) return 5;
    int error = RunOffice(info.sourceTiffPath, folder, (info.optionsToChange & TiffToPdfA) && (info.flags & TiffToPdfA));
    std::string name = info.sourceTiffPath;
    name = name.substr(name.find_last_of('/') + 1);
    std::string converted = std::string(folder) + "/" + name.substr(0, name.find_last_of('.')) + ".pdf";
    if (!error && !std::ifstream(converted)) error = UnsupportedImage;
    if (!error) {
        std::ifstream in(converted, std::ios::binary);
        std::ofstream out(info.destPdfPath, std::ios::binary);
        if (!(out << in.rdbuf())) error = 5;
    }
    std::string clean = std::string("rm -rf '") + folder + "'";
    if (system(clean.c_str()) != 0) { /* a temporary folder left behind */ }
    if (!error && !Progress(info.progress, info.progressParameter, 1, 1)) error = TPZ_ERROR_CANCELLED;
    return error;
}

/* Adds a small image of the page as its thumbnail (/Thumb). */
void AddThumbnail(fz_context *context, pdf_document *pdf, int index, const Page &page) {
    int width = ThumbnailWidth, height = std::max(1, page.height * ThumbnailWidth / std::max(1, page.width));
    fz_pixmap *pixmap = fz_new_pixmap(context, fz_device_rgb(context), width, height, nullptr, 0);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            memcpy(pixmap->samples + (size_t)y * pixmap->stride + x * 3,
                   &page.rgb[((size_t)(y * page.height / height) * page.width + x * page.width / width) * 3], 3);
    fz_image *image = nullptr;
    fz_try(context) {
        image = fz_new_image_from_pixmap(context, pixmap, nullptr);
        pdf_dict_puts_drop(context, pdf_lookup_page_obj(context, pdf, index), "Thumb", pdf_add_image(context, pdf, image));
    }
    fz_always(context) {
        fz_drop_image(context, image);
        fz_drop_pixmap(context, pixmap);
    }
    fz_catch(context) { fz_rethrow(context); }
}

int ConvertTiffToPdf(const ConvertTiffToPdfInfo &info) {
    Document document;
    int error = ReadDocument(info.sourceTiffPath, document);
    if (error) return error;
    ProgressCallback progress = (info.optionsToChange & TiffToPdfProgress) ? info.progress : nullptr;
    bool options2 = (info.optionsToChange & UseOptions2) != 0;
    bool burnIn = options2 && (info.optionsToChange2 & Options2BurnIn) && (info.flags2 & Options2BurnIn);
    bool thumbnails = options2 && (info.optionsToChange2 & Options2Thumbnails) && (info.flags2 & Options2Thumbnails);
    bool keepText = !(info.optionsToChange & TiffToPdfOcrText) || (info.flags & TiffToPdfOcrText);
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return TPZ_ERROR_NOT_ENOUGH_MEMORY;
    pdf_document *pdf = nullptr;
    fz_try(context) {
        pdf = pdf_create_document(context);
        for (size_t i = 0; i < document.pages.size() && !error; i++) {
            Page &page = document.pages[i];
            if (burnIn) BurnIn(page.annotations, page, false, false);
            if (!keepText) page.text.clear();
            AddPdfImagePage(context, pdf, page, page.width * 72.0f / page.xResolution, page.height * 72.0f / page.yResolution, -1);
            if (thumbnails) AddThumbnail(context, pdf, (int)i, page);
            if (!Progress(progress, info.progressParameter, i + 1, document.pages.size())) error = TPZ_ERROR_CANCELLED;
        }
        if (!error) pdf_save_document(context, pdf, info.destPdfPath, nullptr);
    }
    fz_always(context) { pdf_drop_document(context, pdf); }
    fz_catch(context) { error = BadFileData; }
    fz_drop_context(context);
    return error;
}

int ConvertPdf(const PdfToTiffInfo &info) {
    int dpi = (info.optionsToChange & PdfResolution) && info.dotsPer1000 > 0 ? (int)lround(info.dotsPer1000 / 1000.0) : DefaultTiffDotsPerInch;
    bool toRrpdf = (info.optionsToChange & RapidRedactPdf) != 0;
    bool keepText = (info.optionsToChange & PdfTextToTiff) != 0;
    std::map<int32_t, Annotations> annotations = LoadAnnotationStore(info.sourceFilePath);
    std::vector<Page> pages;
    int error = 0;
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return TPZ_ERROR_NOT_ENOUGH_MEMORY;
    fz_document *document = nullptr;
    fz_try(context) {
        fz_register_document_handlers(context);
        document = fz_open_document(context, info.sourceFilePath);
        if (fz_needs_password(context, document) &&
            !fz_authenticate_password(context, document, (info.optionsToChange & PdfOpenPassword) && info.openPassword ? info.openPassword : ""))
            error = PasswordRequired;
        int count = error ? 0 : fz_count_pages(context, document);
        int first = info.pageNum > 0 ? info.pageNum : 1, last = info.pageNum > 0 ? info.pageNum : count;
        if (!error && (first < 1 || last > count)) error = TPZ_ERROR_INVALID_PARAMETER;
        for (int n = first; !error && n <= last; n++) {
            fz_page *source = fz_load_page(context, document, n - 1);
            fz_try(context) {
                Page page = RenderFzPage(context, source, dpi);
                if (keepText && !toRrpdf) page.text = PdfPageText(context, source, dpi);
                /* Annotations are placed at 150 dpi on PDF pages; an RRPDF has its redactions burnt in. */
                page.annotations = ScaledAnnotations(annotations[n], (double)dpi / PdfDotsPerInch, (double)dpi / PdfDotsPerInch);
                if (toRrpdf) {
                    BurnIn(page.annotations, page, true, true);
                    page.annotations.clear();
                }
                if (info.optionsToChange & PdfColourType) ReduceColours(page, info.colourType);
                pages.push_back(std::move(page));
            }
            fz_always(context) { fz_drop_page(context, source); }
            fz_catch(context) { fz_rethrow(context); }
            if (!Progress(info.progress, info.progressParameter, n - first + 1, last - first + 1)) error = TPZ_ERROR_CANCELLED;
        }
    }
    fz_always(context) { fz_drop_document(context, document); }
    fz_catch(context) { error = BadFileData; }
    fz_drop_context(context);
    return error ? error : WriteDocument(info.destFilePath, toRrpdf ? TypeRrpdf : TypeTiff, pages);
}

/* The TIFF documents behind TrapezeTiff handles. */
std::mutex tiffsLock;
std::set<Document *> tiffs;

Document *FindTiff(void *handle) {
    std::lock_guard<std::mutex> guard(tiffsLock);
    return tiffs.count((Document *)handle) ? (Document *)handle : nullptr;
}

BOOL32 GiveTiffText(void *handle, int32_t ifd, void **text, int32_t *size) {
    Document *document = FindTiff(handle);
    if (!document || !text || !size) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    if (ifd < 0 || ifd >= (int32_t)document->pages.size()) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    *size = 0;
    *text = document->pages[ifd].text.empty() ? nullptr : MakeOcrBlob(document->pages[ifd].text, *size);
    return Succeed(1);
}

} // namespace

/* The type of a file from its content; -1 with error 32 when another writer holds a lock on it. */
TPZ_EXPORT int16_t GetTrapezeDocumentType(const char *path) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, (int16_t)-1);
    int file = open(path, O_RDONLY);
    if (file < 0) return Fail(errno == ENOENT ? TPZ_ERROR_FILE_NOT_FOUND : 5, (int16_t)-1);
    bool locked = LockedByAnother(file);
    close(file);
    if (locked) return Fail(TPZ_ERROR_FILE_IN_USE, (int16_t)-1);
    int16_t type = DocumentTypeOfFile(path);
    return Succeed(type < 0 ? (int16_t)TypeUnknown : type);
}

TPZ_EXPORT int16_t GetTrapezeDocumentTypeFromExtension(const char *extension) {
    if (!extension) return Fail(TPZ_ERROR_INVALID_PARAMETER, (int16_t)-1);
    int16_t type = Lower(extension) == ".rrpdf" ? (int16_t)TypeRrpdf : DocumentTypeOfExtension(extension);
    return Succeed(type < 0 ? (int16_t)TypeUnknown : type);
}

/* What the stand-in can do with a type: TIFF, RXF, PDF and RRPDF are opened, annotated and redacted; the other
   image types it reads are opened and annotated. */
TPZ_EXPORT int32_t GetTrapezeDocumentTypeCaps(int16_t type) {
    switch (type) {
    case TypeTiff: case TypeRxf: case TypePdf: case TypeRrpdf: return Succeed(CapOpen | CapAnnotate | CapRedact);
    case 0: case 1: case 2: case 5: return Succeed(CapOpen | CapAnnotate);
    default:
        if (type < 0 || type > 27) return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
        return Succeed(0);
    }
}

TPZ_EXPORT BOOL32 ConvertTrapezeTIFFToPDFEx(const ConvertTiffToPdfInfo *info) {
    if (!info || !info->sourceTiffPath || !info->destPdfPath) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    int error = (info->optionsToChange & TiffToPdfOffice) ? ConvertOffice(*info) : ConvertTiffToPdf(*info);
    if (error) remove(info->destPdfPath);
    return error ? Fail(error, 0) : Succeed(1);
}

TPZ_EXPORT BOOL32 ConvertTrapezePDFToTIFFEx(const PdfToTiffInfo *info) {
    if (!info || !info->sourceFilePath || !info->destFilePath) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    if (!std::ifstream(info->sourceFilePath)) return Fail(TPZ_ERROR_FILE_NOT_FOUND, 0);
    int16_t type = DocumentTypeOfFile(info->sourceFilePath);
    if (type != TypePdf && type != TypeRrpdf) return Fail(TPZ_ERROR_UNRECOGNISED_FILE_FORMAT, 0);
    int error = ConvertPdf(*info);
    if (error) remove(info->destFilePath);
    return error ? Fail(error, 0) : Succeed(1);
}

/* Recognises the text of a TIFF's pages (those without text, or all when replacing) and keeps it with them. */
TPZ_EXPORT BOOL32 OCRTrapezeTIFF(const char *path, int32_t replace, void *, void *) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    Document document;
    int error = ReadDocument(path, document);
    if (error) return Fail(error, 0);
    if (document.type != TypeTiff && document.type != TypeRxf) return Fail(UnsupportedImage, 0);
    for (Page &page : document.pages)
        if (replace || page.text.empty()) page.text = RecognisePage(page);
    SaveOcrStore(path, document.pages);
    return Succeed(1);
}

TPZ_EXPORT BOOL32 SaveTrapezeDIB(const char *path, const void *, const uint8_t *dib, int16_t type, void *) {
    if (!path || !dib) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    Page page;
    if (!DibToPage(dib, page)) return Fail(UnsupportedImage, 0);
    int error = WriteDocument(path, type, {page});
    return error ? Fail(error, 0) : Succeed(1);
}

TPZ_EXPORT void *OpenTrapezeTIFF(const char *path, uint32_t) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    std::unique_ptr<Document> document(new Document());
    int error = ReadDocument(path, *document);
    if (!error && document->type != TypeTiff && document->type != TypeRxf) error = TPZ_ERROR_UNRECOGNISED_FILE_FORMAT;
    if (error) return Fail(error, (void *)nullptr);
    std::lock_guard<std::mutex> guard(tiffsLock);
    tiffs.insert(document.get());
    return Succeed((void *)document.release());
}

TPZ_EXPORT BOOL32 CloseTrapezeTIFF(void *handle) {
    std::lock_guard<std::mutex> guard(tiffsLock);
    if (!tiffs.erase((Document *)handle)) return Fail(TPZ_ERROR_INVALID_HANDLE, 0);
    delete (Document *)handle;
    return Succeed(1);
}

/* A page (image file directory, from 0) as a DIB, with its annotations burnt in unless asked without (2). */
TPZ_EXPORT void *GetTrapezeTIFFDib(void *handle, int32_t ifd, int32_t flags) {
    Document *document = FindTiff(handle);
    if (!document) return Fail(TPZ_ERROR_INVALID_HANDLE, (void *)nullptr);
    if (ifd < 0 || ifd >= (int32_t)document->pages.size()) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    Page page = document->pages[ifd];
    if (!(flags & 2)) BurnIn(page.annotations, page, false, false);
    return Succeed(PageToDib(page));
}

TPZ_EXPORT BOOL32 GetTrapezeTIFFOCRText(void *handle, int32_t ifd, void **text, int32_t *size) {
    return GiveTiffText(handle, ifd, text, size);
}

TPZ_EXPORT BOOL32 GetTrapezeTIFFOCRTextEx(OcrTextRequest *request) {
    if (!request) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    return GiveTiffText(request->tiff, request->ifdNum, &request->ocrText, &request->ocrTextSize);
}
