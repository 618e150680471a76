/*
 * Stand-in for the native Trapeze engine: printing (Printing, PrintingParentForm and the viewer's Print). The
 * printer is a device, so this is a plain stand-in: each print job is written as a PDF into the folder that
 * TRAPEZE_STUB_PRINTER names. It has the fonts every PDF reader has (the standard 14); a font that a PDF names
 * but does not embed is missing. Part of the plain stand-in in stubs/, not the real engine.
 */
#include "notify.h"
#include "trapeze_codes.h"
#include <fstream>
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <set>

extern "C" void *CreateTrapezeWindow(uint32_t, int32_t, int32_t, int32_t, int32_t, void *, int32_t);
extern "C" BOOL32 DestroyTrapezeWindow(void *);

namespace {

struct PageRange { int32_t first, last; };
struct FontMissingNotification { NotificationHeader header; const char *defaultFont; const char *missingFonts; };

enum { MissingFontsShowDialog = 0, MissingFontsCancel = 1 };
enum { CheckPrintAnnotations = 0x10 };
const int32_t ErrorInvalidPrinterName = 1801, WmParentNotify = 0x210, WmCreate = 1;
const char DefaultFont[] = "Helvetica";

bool StandardFont(const std::string &name) {
    static const char *standard[] = {"Helvetica", "Times", "Courier", "Symbol", "ZapfDingbats"};
    for (const char *family : standard)
        if (name.compare(0, strlen(family), family) == 0) return true;
    return false;
}

/* The fonts that the pages of a PDF name and do not embed. */
std::vector<std::string> MissingFonts(const std::string &path) {
    std::set<std::string> missing;
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return {};
    pdf_document *document = nullptr;
    fz_try(context) {
        document = pdf_open_document(context, path.c_str());
        for (int i = 0; i < pdf_count_pages(context, document); i++) {
            pdf_obj *resources = pdf_dict_get_inheritable(context, pdf_lookup_page_obj(context, document, i), PDF_NAME(Resources));
            pdf_obj *fonts = pdf_dict_get(context, resources, PDF_NAME(Font));
            for (int f = 0; f < pdf_dict_len(context, fonts); f++) {
                pdf_obj *font = pdf_dict_get_val(context, fonts, f);
                pdf_obj *descendants = pdf_dict_get(context, font, PDF_NAME(DescendantFonts));
                pdf_obj *described = descendants ? pdf_array_get(context, descendants, 0) : font;
                pdf_obj *descriptor = pdf_dict_get(context, described, PDF_NAME(FontDescriptor));
                std::string name = pdf_to_name(context, pdf_dict_get(context, font, PDF_NAME(BaseFont)));
                bool embedded = pdf_dict_get(context, descriptor, PDF_NAME(FontFile)) || pdf_dict_get(context, descriptor, PDF_NAME(FontFile2)) ||
                                pdf_dict_get(context, descriptor, PDF_NAME(FontFile3));
                if (!embedded && !name.empty() && !StandardFont(name)) missing.insert(name);
            }
        }
    }
    fz_always(context) { pdf_drop_document(context, document); }
    fz_catch(context) { missing.clear(); }
    fz_drop_context(context);
    return std::vector<std::string>(missing.begin(), missing.end());
}

/* Tells the host of missing fonts while it wants to know; its reply says whether printing goes on. */
bool GoOnWithoutFonts(Viewer &viewer, const std::vector<std::string> &fonts) {
    if (fonts.empty() || !viewer.values[TPZ_PROP_CODE_FontsMissingNotification]) return true;
    std::string names;
    for (const std::string &font : fonts) names += font + std::string(1, '\0');
    names += '\0';
    FontMissingNotification notification = {{}, DefaultFont, names.data()};
    switch (Notify(viewer, &notification.header, TPN_FONT_MISSING)) {
    case MissingFontsShowDialog: return !DialogCancelled();
    case MissingFontsCancel: return false;
    default: return true;
    }
}

} // namespace

int32_t PrintPages(const std::vector<Page> &pages) {
    std::string printer = Folder("TRAPEZE_STUB_PRINTER");
    if (printer.empty()) return ErrorInvalidPrinterName;
    std::string path;
    for (int job = 1; path.empty() || std::ifstream(path); job++) path = printer + "/job-" + std::to_string(job) + ".pdf";
    return WriteDocument(path, 9 /* PDF */, pages);
}

/* The viewer's print dialog, accepted unchanged: the whole document, or the current page, with its annotations
   when that box is checked. */
int32_t PrintViewer(Viewer &viewer, uint32_t flags, bool currentPage) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (DialogCancelled()) return TPZ_ERROR_CANCELLED;
    std::vector<Page> pages = viewer.document->pages;
    if (currentPage) pages = {pages[viewer.document->currentPage - 1]};
    if (flags & CheckPrintAnnotations)
        for (Page &page : pages) BurnIn(page.annotations, page, false, false);
    int32_t error = PrintPages(pages);
    return error ? error : TPZ_MESSAGE_SUCCEEDED;
}

/* Prints a file, through a print viewer window made as a child of the parent, which is told of it first. */
TPZ_EXPORT BOOL32 PrintTrapezeDocument(void *parent, const char *path, int32_t rangeCount, const PageRange *ranges) {
    if (!path || (rangeCount > 0 && !ranges)) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    if (Folder("TRAPEZE_STUB_PRINTER").empty()) return Fail(ErrorInvalidPrinterName, 0);
    Document document;
    int error = ReadDocument(path, document);
    if (error) return Fail(error, 0);
    std::vector<Page> pages;
    for (int32_t r = 0; r < rangeCount; r++) {
        if (ranges[r].first < 1 || ranges[r].last < ranges[r].first || ranges[r].last > (int32_t)document.pages.size())
            return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
        pages.insert(pages.end(), document.pages.begin() + ranges[r].first - 1, document.pages.begin() + ranges[r].last);
    }
    if (rangeCount <= 0) pages = document.pages;
    void *window = CreateTrapezeWindow(0, 0, 0, 0, 0, parent, 0);
    Viewer *viewer = window ? FindViewer(window) : nullptr;
    if (!viewer) return Fail(1400, 0); /* ERROR_INVALID_WINDOW_HANDLE */
    SendToWindow(parent, WmParentNotify, WmCreate, (intptr_t)window);
    bool goOn = (document.type != 9 && document.type != 17) /* PDF or RRPDF */ || GoOnWithoutFonts(*viewer, MissingFonts(path));
    DestroyTrapezeWindow(window);
    if (!goOn) return Fail(TPZ_ERROR_CANCELLED, 0);
    error = PrintPages(pages);
    return error ? Fail(error, 0) : Succeed(1);
}
