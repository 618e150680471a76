/*
 * Stand-in for the native Trapeze engine: reading and writing document files for real with libtiff and mupdf.
 * Part of the plain stand-in in stubs/, not the real engine.
 */
#include "document.h"
#include "trapeze_codes.h"
#include <algorithm>
#include <climits>
#include <fstream>
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <tiffio.h>
#include <cstdio>
#include <jpeglib.h>
#include <iterator>

namespace {

const int16_t TypeBmp = 0, TypeGif = 1, TypeJpeg = 2, TypePng = 5, TypeTiff = 6, TypePdf = 9, TypeRxf = 15, TypeRrpdf = 17;
/* The marks that tell RXF from TIFF (the Software tag) and RRPDF from PDF (a key of the document information). */
const char RxfMark[] = "Trapeze RXF", RrpdfMark[] = "/TrapezeRRPDF true";
/* The CompressionMethod codes that image pages of PDFs are written with; any other is written as Flate. */
const uint8_t CompressionNone = 0, CompressionJpeg6 = 6, CompressionJpeg7 = 7;

/* A rectangle of a page of a size, turned clockwise with the page by a rotation. */
TPZ_WinRect Turn(const TPZ_WinRect &r, int32_t width, int32_t height, int rotation) {
    switch (rotation) {
    case 90: return {height - r.bottom, r.left, height - r.top, r.right};
    case 180: return {width - r.right, height - r.bottom, width - r.left, height - r.top};
    case 270: return {r.top, width - r.right, r.bottom, width - r.left};
    default: return r;
    }
}

/* A page as it is turned by its rotation, its annotations and text boxes turned with it. */
Page Turned(const Page &page) {
    if (page.rotation == 0) return page;
    Page turned = page;
    turned.rotation = 0;
    if (page.rotation != 180) {
        std::swap(turned.width, turned.height);
        std::swap(turned.xResolution, turned.yResolution);
    }
    for (int32_t y = 0; y < page.height; y++)
        for (int32_t x = 0; x < page.width; x++) {
            TPZ_WinRect at = Turn({x, y, x + 1, y + 1}, page.width, page.height, page.rotation);
            memcpy(&turned.rgb[((size_t)at.top * turned.width + at.left) * 3], &page.rgb[((size_t)y * page.width + x) * 3], 3);
        }
    for (Annotation &annotation : turned.annotations) annotation.rect = Turn(annotation.rect, page.width, page.height, page.rotation);
    for (OcrBlock &block : turned.text)
        for (OcrChar &c : block.chars) c.rect = Turn(c.rect, page.width, page.height, page.rotation);
    return turned;
}

/* Pixels (1 or 3 samples each) as a JPEG file's bytes. */
std::string JpegBytes(const uint8_t *samples, int32_t width, int32_t height, int components, int32_t xResolution, int32_t yResolution) {
    unsigned char *bytes = nullptr;
    unsigned long size = 0;
    jpeg_compress_struct compress;
    jpeg_error_mgr errors;
    compress.err = jpeg_std_error(&errors);
    jpeg_create_compress(&compress);
    jpeg_mem_dest(&compress, &bytes, &size);
    compress.image_width = width;
    compress.image_height = height;
    compress.input_components = components;
    compress.in_color_space = components == 1 ? JCS_GRAYSCALE : JCS_RGB;
    jpeg_set_defaults(&compress);
    compress.density_unit = 1;
    compress.X_density = (UINT16)xResolution;
    compress.Y_density = (UINT16)yResolution;
    jpeg_start_compress(&compress, TRUE);
    while (compress.next_scanline < compress.image_height) {
        JSAMPROW row = (JSAMPROW)&samples[(size_t)compress.next_scanline * width * components];
        jpeg_write_scanlines(&compress, &row, 1);
    }
    jpeg_finish_compress(&compress);
    jpeg_destroy_compress(&compress);
    std::string jpeg((const char *)bytes, size);
    free(bytes);
    return jpeg;
}

/* The image XObject of a page's pixels, grey when they all are, compressed by the method set for that colour
   type: none, JPEG (DCT) or, for any other method, Flate. */
pdf_obj *AddPageImage(fz_context *context, pdf_document *pdf, const Page &page) {
    size_t count = (size_t)page.width * page.height;
    bool grey = true;
    for (size_t i = 0; i < count && grey; i++) grey = page.rgb[i * 3] == page.rgb[i * 3 + 1] && page.rgb[i * 3] == page.rgb[i * 3 + 2];
    std::string samples;
    if (grey) for (size_t i = 0; i < count; i++) samples += (char)page.rgb[i * 3];
    else samples.assign((const char *)page.rgb.data(), count * 3);
    uint8_t method = PdfImageCompression(grey);
    bool jpeg = method == CompressionJpeg6 || method == CompressionJpeg7;
    const char *filter = jpeg ? "DCTDecode" : method == CompressionNone ? nullptr : "FlateDecode";
    pdf_obj *image = pdf_new_dict(context, pdf, 7), *added = nullptr;
    fz_buffer *buffer = nullptr;
    fz_try(context) {
        if (jpeg) {
            std::string jpeg = JpegBytes((const uint8_t *)samples.data(), page.width, page.height, grey ? 1 : 3, page.xResolution, page.yResolution);
            buffer = fz_new_buffer_from_copied_data(context, (const unsigned char *)jpeg.data(), jpeg.size());
        } else if (filter) {
            size_t size = 0;
            unsigned char *deflated = fz_new_deflated_data(context, &size, (const unsigned char *)samples.data(), samples.size(), FZ_DEFLATE_DEFAULT);
            buffer = fz_new_buffer_from_data(context, deflated, size);
        } else {
            buffer = fz_new_buffer_from_copied_data(context, (const unsigned char *)samples.data(), samples.size());
        }
        pdf_dict_put(context, image, PDF_NAME(Type), PDF_NAME(XObject));
        pdf_dict_put(context, image, PDF_NAME(Subtype), PDF_NAME(Image));
        pdf_dict_put_int(context, image, PDF_NAME(Width), page.width);
        pdf_dict_put_int(context, image, PDF_NAME(Height), page.height);
        pdf_dict_put(context, image, PDF_NAME(ColorSpace), grey ? PDF_NAME(DeviceGray) : PDF_NAME(DeviceRGB));
        pdf_dict_put_int(context, image, PDF_NAME(BitsPerComponent), 8);
        if (filter) pdf_dict_put_name(context, image, PDF_NAME(Filter), filter);
        added = pdf_add_stream(context, pdf, buffer, image, filter != nullptr);
    }
    fz_always(context) {
        fz_drop_buffer(context, buffer);
        pdf_drop_obj(context, image);
    }
    fz_catch(context) { fz_rethrow(context); }
    return added;
}

bool ReadTiff(const std::string &path, Document &document) {
    TIFFSetWarningHandler(nullptr);
    TIFF *tiff = TIFFOpen(path.c_str(), "r");
    if (!tiff) return false;
    bool ok = true;
    do {
        Page page;
        uint32_t width = 0, height = 0;
        float xres = 0, yres = 0;
        uint16_t unit = RESUNIT_INCH;
        TIFFGetField(tiff, TIFFTAG_IMAGEWIDTH, &width);
        TIFFGetField(tiff, TIFFTAG_IMAGELENGTH, &height);
        TIFFGetField(tiff, TIFFTAG_XRESOLUTION, &xres);
        TIFFGetField(tiff, TIFFTAG_YRESOLUTION, &yres);
        TIFFGetFieldDefaulted(tiff, TIFFTAG_RESOLUTIONUNIT, &unit);
        double toInch = unit == RESUNIT_CENTIMETER ? 2.54 : 1.0;
        page.width = (int32_t)width;
        page.height = (int32_t)height;
        page.xResolution = xres > 0 ? (int32_t)(xres * toInch + 0.5) : 200;
        page.yResolution = yres > 0 ? (int32_t)(yres * toInch + 0.5) : page.xResolution;
        std::vector<uint32_t> raster((size_t)width * height);
        if (!TIFFReadRGBAImageOriented(tiff, width, height, raster.data(), ORIENTATION_TOPLEFT, 0)) { ok = false; break; }
        page.rgb.resize((size_t)width * height * 3);
        for (size_t i = 0; i < raster.size(); i++) {
            page.rgb[i * 3] = TIFFGetR(raster[i]);
            page.rgb[i * 3 + 1] = TIFFGetG(raster[i]);
            page.rgb[i * 3 + 2] = TIFFGetB(raster[i]);
        }
        document.pages.push_back(std::move(page));
    } while (TIFFReadDirectory(tiff));
    TIFFClose(tiff);
    return ok && !document.pages.empty();
}

bool ReadWithMupdf(const std::string &path, Document &document) {
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return false;
    bool ok = true;
    fz_document *file = nullptr;
    fz_image *image = nullptr;
    fz_pixmap *pixmap = nullptr, *rgb = nullptr;
    fz_try(context) {
        if (document.type == TypePdf || document.type == TypeRrpdf) {
            /* PDF pages are rendered at 150 dpi. */
            fz_register_document_handlers(context);
            file = fz_open_document(context, path.c_str());
            int count = fz_count_pages(context, file);
            for (int i = 0; i < count; i++) {
                fz_page *source = fz_load_page(context, file, i);
                fz_try(context) { document.pages.push_back(RenderFzPage(context, source, PdfDotsPerInch)); }
                fz_always(context) { fz_drop_page(context, source); }
                fz_catch(context) { fz_rethrow(context); }
            }
        } else {
            /* An image keeps its pixels and its own resolution. */
            image = fz_new_image_from_file(context, path.c_str());
            pixmap = fz_get_pixmap_from_image(context, image, nullptr, nullptr, nullptr, nullptr);
            rgb = fz_convert_pixmap(context, pixmap, fz_device_rgb(context), nullptr, nullptr, fz_default_color_params, pixmap->alpha);
            Page page;
            page.width = rgb->w;
            page.height = rgb->h;
            page.xResolution = image->xres > 0 ? image->xres : 96;
            page.yResolution = image->yres > 0 ? image->yres : page.xResolution;
            page.rgb.resize((size_t)rgb->w * rgb->h * 3);
            /* Transparent pixels (premultiplied) are shown over white. */
            for (int y = 0; y < rgb->h; y++)
                for (int x = 0; x < rgb->w; x++) {
                    const unsigned char *sample = rgb->samples + (size_t)y * rgb->stride + (size_t)x * rgb->n;
                    for (int c = 0; c < 3; c++)
                        page.rgb[((size_t)y * rgb->w + x) * 3 + c] = rgb->alpha ? (uint8_t)std::min(255, sample[c] + 255 - sample[3]) : sample[c];
                }
            document.pages.push_back(std::move(page));
        }
    }
    fz_always(context) {
        fz_drop_pixmap(context, rgb);
        fz_drop_pixmap(context, pixmap);
        fz_drop_image(context, image);
        fz_drop_document(context, file);
    }
    fz_catch(context) { ok = false; }
    fz_drop_context(context);
    return ok && !document.pages.empty();
}

bool WriteTiff(const std::string &path, const std::vector<Page> &pages, bool rxf) {
    TIFF *tiff = TIFFOpen(path.c_str(), "w");
    if (!tiff) return false;
    for (const Page &page : pages) {
        if (rxf) TIFFSetField(tiff, TIFFTAG_SOFTWARE, RxfMark);
        TIFFSetField(tiff, TIFFTAG_IMAGEWIDTH, (uint32_t)page.width);
        TIFFSetField(tiff, TIFFTAG_IMAGELENGTH, (uint32_t)page.height);
        TIFFSetField(tiff, TIFFTAG_SAMPLESPERPIXEL, 3);
        TIFFSetField(tiff, TIFFTAG_BITSPERSAMPLE, 8);
        TIFFSetField(tiff, TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_RGB);
        TIFFSetField(tiff, TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
        TIFFSetField(tiff, TIFFTAG_COMPRESSION, COMPRESSION_LZW);
        TIFFSetField(tiff, TIFFTAG_ROWSPERSTRIP, 16);
        TIFFSetField(tiff, TIFFTAG_XRESOLUTION, (float)page.xResolution);
        TIFFSetField(tiff, TIFFTAG_YRESOLUTION, (float)page.yResolution);
        TIFFSetField(tiff, TIFFTAG_RESOLUTIONUNIT, RESUNIT_INCH);
        TIFFSetField(tiff, TIFFTAG_ORIENTATION, ORIENTATION_TOPLEFT);
        for (int32_t y = 0; y < page.height; y++) {
            if (TIFFWriteScanline(tiff, (void *)&page.rgb[(size_t)y * page.width * 3], y, 0) < 0) { TIFFClose(tiff); return false; }
        }
        TIFFWriteDirectory(tiff);
    }
    TIFFClose(tiff);
    return true;
}

} // namespace

Page RenderFzPage(fz_context *context, fz_page *source, int dotsPerInch) {
    float scale = dotsPerInch / 72.0f;
    fz_pixmap *pixmap = fz_new_pixmap_from_page(context, source, fz_scale(scale, scale), fz_device_rgb(context), 0);
    Page page;
    page.width = pixmap->w;
    page.height = pixmap->h;
    page.xResolution = page.yResolution = dotsPerInch;
    page.rgb.resize((size_t)pixmap->w * pixmap->h * 3);
    for (int y = 0; y < pixmap->h; y++)
        memcpy(&page.rgb[(size_t)y * pixmap->w * 3], pixmap->samples + (size_t)y * pixmap->stride, (size_t)pixmap->w * 3);
    fz_drop_pixmap(context, pixmap);
    return page;
}

void AddPdfImagePage(fz_context *context, pdf_document *pdf, const Page &page, float width, float height, int at) {
    pdf_obj *resources = nullptr, *object = nullptr;
    fz_buffer *contents = nullptr;
    fz_try(context) {
        resources = pdf_new_dict(context, pdf, 1);
        pdf_obj *xobjects = pdf_dict_put_dict(context, resources, PDF_NAME(XObject), 1);
        pdf_dict_puts_drop(context, xobjects, "Im0", AddPageImage(context, pdf, page));
        char operators[160];
        snprintf(operators, sizeof operators, "q %g 0 0 %g 0 0 cm /Im0 Do Q", width, height);
        std::string content = operators;
        if (!page.text.empty()) {
            pdf_obj *fonts = pdf_dict_put_dict(context, resources, PDF_NAME(Font), 1);
            pdf_obj *font = pdf_dict_puts_dict(context, fonts, "F1", 3);
            pdf_dict_put(context, font, PDF_NAME(Type), PDF_NAME(Font));
            pdf_dict_put(context, font, PDF_NAME(Subtype), PDF_NAME(Type1));
            pdf_dict_put_name(context, font, PDF_NAME(BaseFont), "Helvetica");
            double x = (double)width / page.width, y = (double)height / page.height;
            /* Each line is drawn at its box, about as wide as it (a Helvetica glyph is about half an em). */
            for (const OcrBlock &block : page.text) {
                TPZ_WinRect box = {INT32_MAX, INT32_MAX, INT32_MIN, INT32_MIN};
                std::string line;
                for (const OcrChar &c : block.chars) {
                    line += c.c == '(' || c.c == ')' || c.c == '\\' ? std::string("\\") + c.c : std::string(1, c.c);
                    if (c.hasRect)
                        box = {std::min(box.left, c.rect.left), std::min(box.top, c.rect.top), std::max(box.right, c.rect.right),
                               std::max(box.bottom, c.rect.bottom)};
                }
                if (box.right <= box.left || box.bottom <= box.top) continue;
                double size = (box.bottom - box.top) * y;
                snprintf(operators, sizeof operators, " BT 3 Tr /F1 %g Tf %g Tz %g %g Td (", size,
                         100.0 * (box.right - box.left) * x / (0.5 * size * block.chars.size()), box.left * x, height - box.bottom * y);
                content += operators + line + ") Tj ET";
            }
        }
        contents = fz_new_buffer_from_copied_data(context, (const unsigned char *)content.data(), content.size());
        object = pdf_add_page(context, pdf, fz_make_rect(0, 0, width, height), page.rotation, resources, contents);
        pdf_insert_page(context, pdf, at, object);
    }
    fz_always(context) {
        pdf_drop_obj(context, object);
        fz_drop_buffer(context, contents);
        pdf_drop_obj(context, resources);
    }
    fz_catch(context) { fz_rethrow(context); }
}

namespace {

/* Writes PDF pages (each page image at its resolution) or a single PNG page with mupdf. */
bool WriteWithMupdf(const std::string &path, int16_t type, const std::vector<Page> &pages) {
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return false;
    bool ok = true;
    pdf_document *pdf = nullptr;
    fz_try(context) {
        if (type != TypePng) pdf = pdf_create_document(context);
        if (type == TypeRrpdf) {
            pdf_obj *info = pdf_dict_put_dict(context, pdf_trailer(context, pdf), PDF_NAME(Info), 1);
            pdf_dict_puts_drop(context, info, "TrapezeRRPDF", PDF_TRUE);
        }
        for (const Page &page : pages) {
            if (pdf) {
                AddPdfImagePage(context, pdf, page, page.width * 72.0f / page.xResolution, page.height * 72.0f / page.yResolution, -1);
                continue;
            }
            fz_pixmap *pixmap = fz_new_pixmap(context, fz_device_rgb(context), page.width, page.height, nullptr, 0);
            for (int32_t y = 0; y < page.height; y++)
                memcpy(pixmap->samples + (size_t)y * pixmap->stride, &page.rgb[(size_t)y * page.width * 3], (size_t)page.width * 3);
            pixmap->xres = page.xResolution;
            pixmap->yres = page.yResolution;
            fz_save_pixmap_as_png(context, pixmap, path.c_str());
            fz_drop_pixmap(context, pixmap);
        }
        if (pdf) pdf_save_document(context, pdf, path.c_str(), nullptr);
    }
    fz_always(context) { pdf_drop_document(context, pdf); }
    fz_catch(context) { ok = false; }
    fz_drop_context(context);
    return ok;
}

bool WriteJpeg(const std::string &path, const Page &page) {
    std::string jpeg = JpegBytes(page.rgb.data(), page.width, page.height, 3, page.xResolution, page.yResolution);
    std::ofstream file(path, std::ios::binary);
    return (bool)file.write(jpeg.data(), jpeg.size());
}

/* A BMP file is a DIB behind a 14-byte file header. */
bool WriteBmp(const std::string &path, const Page &page) {
    void *dib = PageToDib(page);
    size_t size = StubGlobalSize(dib);
    uint32_t header[3] = {(uint32_t)(14 + size), 0, 14 + 40};
    std::ofstream file(path, std::ios::binary);
    file.write("BM", 2).write((const char *)header, sizeof header).write((const char *)StubGlobalLock(dib), size);
    StubGlobalUnlock(dib);
    StubGlobalFree(dib);
    return (bool)file;
}

/* The OCR text of a document's pages is kept beside it in "<document>.ocr": "TOCS", then for each page with
   text its number, its blob's size and the blob. */
std::string OcrStorePath(const std::string &path) { return path + ".ocr"; }

void LoadOcrStore(const std::string &path, std::vector<Page> &pages) {
    std::ifstream file(OcrStorePath(path), std::ios::binary);
    char magic[4];
    if (!file.read(magic, 4) || memcmp(magic, "TOCS", 4)) return;
    int32_t entry[2];
    while (file.read((char *)entry, sizeof entry)) {
        std::string blob(entry[1] > 0 ? entry[1] : 0, '\0');
        if (!file.read(&blob[0], blob.size())) break;
        if (entry[0] >= 1 && entry[0] <= (int32_t)pages.size()) ParseOcrBlob(blob.data(), blob.size(), pages[entry[0] - 1].text);
    }
}

} // namespace

void SaveOcrStore(const std::string &path, const std::vector<Page> &pages) {
    std::string store = "TOCS";
    for (size_t i = 0; i < pages.size(); i++) {
        if (pages[i].text.empty()) continue;
        std::string blob = OcrBlobBytes(pages[i].text);
        int32_t entry[2] = {(int32_t)i + 1, (int32_t)blob.size()};
        store.append((const char *)entry, sizeof entry).append(blob);
    }
    if (store.size() == 4) remove(OcrStorePath(path).c_str());
    else std::ofstream(OcrStorePath(path), std::ios::binary) << store;
}

namespace {

bool FileHas(const std::string &path, const char *mark) {
    std::ifstream file(path, std::ios::binary);
    std::string content((std::istreambuf_iterator<char>(file)), std::istreambuf_iterator<char>());
    return content.find(mark) != std::string::npos;
}

} // namespace

int16_t DocumentTypeOfFile(const std::string &path) {
    std::ifstream file(path, std::ios::binary);
    unsigned char head[8] = {0};
    if (!file.read((char *)head, sizeof head) && file.gcount() < 4) return -1;
    if ((head[0] == 'I' && head[1] == 'I' && head[2] == 42) || (head[0] == 'M' && head[1] == 'M' && head[3] == 42))
        return FileHas(path, RxfMark) ? TypeRxf : TypeTiff;
    if (!memcmp(head, "%PDF", 4)) return FileHas(path, RrpdfMark) ? TypeRrpdf : TypePdf;
    if (!memcmp(head, "\x89PNG", 4)) return TypePng;
    if (head[0] == 0xFF && head[1] == 0xD8) return TypeJpeg;
    if (!memcmp(head, "GIF8", 4)) return TypeGif;
    if (head[0] == 'B' && head[1] == 'M') return TypeBmp;
    return -1;
}

int16_t DocumentTypeOfExtension(const std::string &path) {
    std::string extension = Lower(path.substr(path.find_last_of('.') == std::string::npos ? path.size() : path.find_last_of('.')));
    if (extension == ".tif" || extension == ".tiff") return TypeTiff;
    if (extension == ".pdf") return TypePdf;
    if (extension == ".png") return TypePng;
    if (extension == ".jpg" || extension == ".jpeg") return TypeJpeg;
    if (extension == ".gif") return TypeGif;
    if (extension == ".bmp") return TypeBmp;
    if (extension == ".rxf") return TypeRxf;
    return -1;
}

int ReadDocument(const std::string &path, Document &document) {
    std::ifstream exists(path);
    if (!exists) return TPZ_ERROR_FILE_NOT_FOUND;
    document.type = DocumentTypeOfFile(path);
    if (document.type < 0) return TPZ_ERROR_UNRECOGNISED_FILE_FORMAT;
    bool ok = document.type == TypeTiff || document.type == TypeRxf ? ReadTiff(path, document) : ReadWithMupdf(path, document);
    if (!ok) return 0x2000004; /* bad file data */
    document.path = path;
    document.saveType = document.type;
    for (auto &page : LoadAnnotationStore(path))
        if (page.first >= 1 && page.first <= (int32_t)document.pages.size()) document.pages[page.first - 1].annotations = page.second;
    LoadOcrStore(path, document.pages);
    return 0;
}

int WriteDocument(const std::string &path, int16_t type, const std::vector<Page> &unturned) {
    if (unturned.empty()) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    /* Pages are written as they are turned; only a document with a turned page is copied. */
    std::vector<Page> turned;
    if (std::any_of(unturned.begin(), unturned.end(), [](const Page &page) { return page.rotation != 0; }))
        for (const Page &page : unturned) turned.push_back(Turned(page));
    const std::vector<Page> &pages = turned.empty() ? unturned : turned;
    bool multiPage = type == TypeTiff || type == TypeRxf || type == TypePdf || type == TypeRrpdf;
    if (!multiPage && pages.size() > 1) return TPZ_ERROR_CANNOT_SAVE_MULTI_PAGE_DOCUMENT;
    bool ok;
    if (type == TypeTiff || type == TypeRxf) ok = WriteTiff(path, pages, type == TypeRxf);
    else if (type == TypePdf || type == TypeRrpdf || type == TypePng) ok = WriteWithMupdf(path, type, pages);
    else if (type == TypeJpeg) ok = WriteJpeg(path, pages[0]);
    else if (type == TypeBmp) ok = WriteBmp(path, pages[0]);
    else return TPZ_ERROR_CALL_NOT_IMPLEMENTED;
    if (!ok) return 5; /* ERROR_ACCESS_DENIED */
    std::map<int32_t, Annotations> store;
    for (size_t i = 0; i < pages.size(); i++) store[(int32_t)i + 1] = pages[i].annotations;
    SaveAnnotationStore(path, store);
    SaveOcrStore(path, pages);
    return 0;
}

void *PageToDib(const Page &page, int bitCount) {
    size_t stride = (((size_t)page.width * bitCount + 31) / 32) * 4;
    int colours = bitCount <= 8 ? 1 << bitCount : 0;
    size_t bitsAt = 40 + (size_t)colours * 4;
    std::vector<uint8_t> dib(bitsAt + stride * page.height);
    int32_t header[10] = {40, page.width, page.height, 1 | (bitCount << 16), 0, (int32_t)(stride * page.height),
                          (int32_t)(page.xResolution / 0.0254 + 0.5), (int32_t)(page.yResolution / 0.0254 + 0.5), colours, 0};
    memcpy(dib.data(), header, sizeof header);
    for (int i = 0; i < colours; i++) {
        uint8_t grey = (uint8_t)(i * 255 / (colours - 1));
        dib[40 + i * 4] = dib[40 + i * 4 + 1] = dib[40 + i * 4 + 2] = grey;
    }
    for (int32_t y = 0; y < page.height; y++) {
        uint8_t *row = &dib[bitsAt + stride * (page.height - 1 - y)];
        const uint8_t *source = &page.rgb[(size_t)y * page.width * 3];
        for (int32_t x = 0; x < page.width; x++) {
            const uint8_t *rgb = source + x * 3;
            int grey = Grey(rgb);
            if (bitCount == 24) { row[x * 3] = rgb[2]; row[x * 3 + 1] = rgb[1]; row[x * 3 + 2] = rgb[0]; }
            else if (bitCount == 8) row[x] = (uint8_t)grey;
            else if (grey >= 128) row[x / 8] |= (uint8_t)(0x80 >> (x % 8));
        }
    }
    return StubGlobalFromBytes(dib.data(), dib.size());
}

bool DibToPage(const uint8_t *dib, Page &page) {
    int32_t header[10];
    memcpy(header, dib, sizeof header);
    int bitCount = header[3] >> 16, compression = header[4];
    if (compression != 0 || (bitCount != 24 && bitCount != 32 && bitCount != 8 && bitCount != 1)) return false;
    int32_t width = header[1], height = header[2] < 0 ? -header[2] : header[2];
    bool bottomUp = header[2] > 0;
    int colours = bitCount <= 8 ? (header[8] ? header[8] : 1 << bitCount) : 0;
    const uint8_t *palette = dib + header[0];
    const uint8_t *bits = palette + colours * 4;
    size_t stride = (((size_t)width * bitCount + 31) / 32) * 4;
    page.width = width;
    page.height = height;
    page.xResolution = header[6] > 0 ? (int32_t)(header[6] * 0.0254 + 0.5) : 96;
    page.yResolution = header[7] > 0 ? (int32_t)(header[7] * 0.0254 + 0.5) : page.xResolution;
    page.rgb.assign((size_t)width * height * 3, 0);
    for (int32_t y = 0; y < height; y++) {
        const uint8_t *row = bits + stride * (bottomUp ? height - 1 - y : y);
        for (int32_t x = 0; x < width; x++) {
            const uint8_t *bgr;
            if (bitCount >= 24) bgr = row + x * (bitCount / 8);
            else if (bitCount == 8) bgr = palette + row[x] * 4;
            else bgr = palette + ((row[x / 8] >> (7 - x % 8)) & 1) * 4;
            uint8_t *target = &page.rgb[((size_t)y * width + x) * 3];
            target[0] = bgr[2]; target[1] = bgr[1]; target[2] = bgr[0];
        }
    }
    return true;
}
