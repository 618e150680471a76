/*
 * Stand-in for the native Trapeze engine: the document a viewer holds. Files are read and written for real, by
 * libtiff (TIFF) and mupdf (PDF and other images); pages are kept as 24-bit pixels.
 */
#pragma once
#include "annotations.h"

/* OCR text: lines of characters, each with its box in pixels or none (a space). */
struct OcrChar { char c; bool hasRect; TPZ_WinRect rect; };
struct OcrBlock { std::vector<OcrChar> chars; };

/* The resolution at which PDF pages are drawn as pixels for the viewer, and in which their annotations are placed. */
const int PdfDotsPerInch = 150;

/* The grey level of a 24-bit pixel. */
inline int Grey(const uint8_t *rgb) { return (rgb[0] * 299 + rgb[1] * 587 + rgb[2] * 114) / 1000; }

struct Page {
    int32_t width = 0, height = 0;      /* pixels */
    int32_t xResolution = 0, yResolution = 0; /* dots per inch */
    int16_t rotation = 0;               /* 0, 90, 180, 270 */
    std::vector<uint8_t> rgb;           /* width * height * 3, top row first */
    Annotations annotations;
    std::vector<OcrBlock> text;         /* recognised or set OCR text, kept beside the document file */
};

struct Document {
    std::string path;
    int16_t type = -1;                  /* DocumentTypes */
    int16_t saveType = -1;
    std::vector<Page> pages;
    int32_t currentPage = 1;
    bool changed = false;
    bool readOnly = false;
};

typedef struct fz_context fz_context;
typedef struct pdf_document pdf_document;
typedef struct fz_page fz_page;
/* Renders a page at a resolution into pixels; mupdf errors are thrown. */
Page RenderFzPage(fz_context *context, fz_page *page, int dotsPerInch);
/* Adds a page showing a page's pixels, of a size in points, to a PDF at a position (-1 at the end), with the
   page's OCR text drawn invisibly over it. */
void AddPdfImagePage(fz_context *context, pdf_document *pdf, const Page &page, float width, float height, int at);

/* The OCR text blob's bytes, and the blocks of such bytes (false when they are not a blob). */
std::string OcrBlobBytes(const std::vector<OcrBlock> &blocks);
bool ParseOcrBlob(const char *data, size_t size, std::vector<OcrBlock> &blocks);

/* Writes the OCR text of a document's pages beside it ("<document>.ocr"); ReadDocument reads it back. */
void SaveOcrStore(const std::string &path, const std::vector<Page> &pages);

/* Reads a file into a document; 0 or the error code. */
int ReadDocument(const std::string &path, Document &document);
/* Writes pages, as they are turned, to a file of a type; 0 or the error code. */
int WriteDocument(const std::string &path, int16_t type, const std::vector<Page> &pages);
/* The document type of a file from its content (RXF and RRPDF by the mark the stand-in writes), or -1. */
int16_t DocumentTypeOfFile(const std::string &path);
/* The document type named by a file's extension, or -1. */
int16_t DocumentTypeOfExtension(const std::string &path);
/* A page as a packed DIB (24-bit colour, 8-bit grey or 1-bit black and white) in a moveable global handle. */
void *PageToDib(const Page &page, int bitCount = 24);
/* A packed DIB (locked pointer) as a page; false when its format is not read. */
bool DibToPage(const uint8_t *dib, Page &page);

/* Draws annotations into a page's pixels with mupdf: redactions filled, rectangles with their fill, border and
   text, pictures from their files. The page is turned clockwise by a rotation from the one the annotations were
   placed on, and they turn with it. */
void BurnIn(const Annotations &annotations, Page &page, bool redactionsOnly, bool includeHidden, int16_t rotation = 0);

/* The compression set for the image pages of new PDFs, grey or in colour (pdf.cpp; CompressionMethod codes). */
uint8_t PdfImageCompression(bool grey);
