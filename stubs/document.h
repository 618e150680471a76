/*
 * Stand-in for the native Trapeze engine: the document a viewer holds. Files are read and written for real, by
 * libtiff (TIFF) and mupdf (PDF and other images); pages are kept as 24-bit pixels.
 */
#pragma once
#include "annotations.h"

struct Page {
    int32_t width = 0, height = 0;      /* pixels */
    int32_t xResolution = 0, yResolution = 0; /* dots per inch */
    int16_t rotation = 0;               /* 0, 90, 180, 270 */
    std::vector<uint8_t> rgb;           /* width * height * 3, top row first */
    Annotations annotations;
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

/* Reads a file into a document; 0 or the error code. */
int ReadDocument(const std::string &path, Document &document);
/* Writes pages to a file of a type; 0 or the error code. */
int WriteDocument(const std::string &path, int16_t type, const std::vector<Page> &pages);
/* The document type of a file from its content, or -1. */
int16_t DocumentTypeOfFile(const std::string &path);
/* The document type named by a file's extension, or -1. */
int16_t DocumentTypeOfExtension(const std::string &path);
/* A page as a packed 24-bit DIB in a moveable global handle. */
void *PageToDib(const Page &page);
/* A packed DIB (locked pointer) as a page; false when its format is not read. */
bool DibToPage(const uint8_t *dib, Page &page);
