/*
 * Stand-in for the native Trapeze engine: OCR text. Text with its boxes is kept in a flat blob in a moveable
 * global block (no pointers inside, so the library may copy it as bytes): "TOCR", the block count, then for each
 * block its character count, its characters and, for each character, whether it has a box and the box. Blocks
 * are lines of text. Part of the plain stand-in in stubs/, not the real engine.
 */
#pragma once
#include "document.h"

/* A new blob in a moveable global block; its size in bytes is given back. */
void *MakeOcrBlob(const std::vector<OcrBlock> &blocks, int32_t &size);
/* Reads a blob; false when the handle holds none. */
bool ReadOcrBlob(void *handle, std::vector<OcrBlock> &blocks);
/* The text of a PDF page in lines, each character with its box in pixels at a resolution (pdf.cpp). */
std::vector<OcrBlock> PdfPageText(fz_context *context, fz_page *page, int dotsPerInch);
/* Recognises the text of a page's pixels, in pixel coordinates (tesseract). */
std::vector<OcrBlock> RecognisePage(const Page &page);
