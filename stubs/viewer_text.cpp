/*
 * Stand-in for the native Trapeze engine: the OCR text and barcodes of the viewer's pages. Part of the plain
 * stand-in in stubs/, not the real engine.
 */
#include "barcodes.h"
#include "ocr.h"
#include "trapeze_codes.h"
#include "viewer.h"

namespace {

struct OcrInfoRec { int16_t size; uint16_t flags; uint8_t format; int32_t pageNum; void *rect; void *ocrText; int32_t textSize; };
struct OcrTextDataRec { int32_t size; void *ocrText; };

Page *PageOf(Viewer &viewer, intptr_t pageNum) {
    if (pageNum < 1 || pageNum > (intptr_t)viewer.document->pages.size()) return nullptr;
    return &viewer.document->pages[pageNum - 1];
}

} // namespace

int32_t HandleTextMessage(Viewer &viewer, int32_t message, uintptr_t wParam, uintptr_t lParam) {
    if (message != TPZ_MSG_OcrPage && message != TPZ_MSG_GetOcrText && message != TPZ_MSG_SetOcrText &&
        message != TPZ_MSG_FindBarcodes)
        return TPZ_ERROR_CALL_NOT_IMPLEMENTED;
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (message == TPZ_MSG_SetOcrText && !lParam) {
        /* No text: the text of every page is cleared. */
        for (Page &page : viewer.document->pages) page.text.clear();
        viewer.document->changed = true;
        return TPZ_MESSAGE_SUCCEEDED;
    }
    if (!lParam) return TPZ_ERROR_INVALID_PARAMETER;
    Page *page = PageOf(viewer, message == TPZ_MSG_OcrPage ? ((OcrInfoRec *)lParam)->pageNum : (int32_t)wParam);
    if (!page) return TPZ_ERROR_INVALID_PARAMETER;
    switch (message) {
    case TPZ_MSG_OcrPage: {
        /* The page is recognised, and keeps the text; the caller owns the copy it is given. */
        OcrInfoRec *info = (OcrInfoRec *)lParam;
        page->text = RecognisePage(*page);
        viewer.document->changed = true;
        info->textSize = 0;
        info->ocrText = page->text.empty() ? nullptr : MakeOcrBlob(page->text, info->textSize);
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_GetOcrText: {
        OcrTextDataRec *info = (OcrTextDataRec *)lParam;
        info->size = 0;
        info->ocrText = page->text.empty() ? nullptr : MakeOcrBlob(page->text, info->size);
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_SetOcrText: {
        const OcrTextDataRec *info = (const OcrTextDataRec *)lParam;
        std::vector<OcrBlock> text;
        if (info->ocrText && !ReadOcrBlob(info->ocrText, text)) return TPZ_ERROR_INVALID_HANDLE;
        page->text = text;
        viewer.document->changed = true;
        return TPZ_MESSAGE_SUCCEEDED;
    }
    default: {
        BarcodeFindInfo *info = (BarcodeFindInfo *)lParam;
        info->found = MakeFoundBarcodes(FindBarcodes(*page, info->flags, info->rect));
        return TPZ_MESSAGE_SUCCEEDED;
    }
    }
}
