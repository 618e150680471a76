/*
 * Stand-in for the native Trapeze engine: finding barcodes (zbar). Part of the plain stand-in in stubs/.
 */
#pragma once
#include "document.h"

/* Trapeze.BarcodeFindInfo: the symbologies and orientations to find, the page, the rectangle, what is found. */
struct BarcodeFindInfo { int32_t size, flags, pageNum; TPZ_WinRect rect; void *found; };

/* The texts of the barcodes of the symbologies a set of flags names in a rectangle of a page (all of it when the
   rectangle has no area). */
std::vector<std::string> FindBarcodes(const Page &page, int32_t flags, TPZ_WinRect rect);
/* The block of found barcodes that the library reads, or null for none. */
void *MakeFoundBarcodes(const std::vector<std::string> &texts);
