/*
 * Stand-in for the native Trapeze engine: annotations, their XML, their store beside a document, the sets behind
 * TrapezeAnnotations handles and burning them into pixels. Part of the plain stand-in in stubs/, not the real
 * engine. XML is read with mupdf's parser.
 */
#include "document.h"
#include <algorithm>
#include <cmath>
#include <ctime>
#include <fstream>
#include <mupdf/fitz.h>
#include <mutex>
#include <set>
#include <sstream>

namespace {

std::mutex setsLock;
std::set<AnnotationSet *> sets;

std::string Escape(const std::string &text) {
    std::string escaped;
    for (char c : text) {
        switch (c) {
        case '&': escaped += "&amp;"; break;
        case '<': escaped += "&lt;"; break;
        case '>': escaped += "&gt;"; break;
        case '"': escaped += "&quot;"; break;
        default: escaped += c;
        }
    }
    return escaped;
}

std::string Hex(int32_t colour) {
    char text[16];
    snprintf(text, sizeof text, "%08X", (uint32_t)colour);
    return text;
}

/* Exemption code pairs in an attribute: each string ended by '|' instead of a null. */
std::string PackCodes(const std::string &pairs) {
    std::string packed = pairs;
    std::replace(packed.begin(), packed.end(), '\0', '|');
    return packed;
}

std::string AnnotationXml(const Annotation &annotation) {
    std::ostringstream xml;
    xml << "  <Annotation>\n";
    if (!annotation.groups.empty()) {
        xml << "    <Groups>\n";
        for (const std::string &group : annotation.groups) xml << "      <Group>" << Escape(group) << "</Group>\n";
        xml << "    </Groups>\n";
    }
    const TPZ_WinRect &r = annotation.rect;
    xml << "    <Type" << annotation.xmlType << " X=\"" << r.left << "\" Y=\"" << r.top << "\" Width=\"" << r.right - r.left
        << "\" Height=\"" << r.bottom - r.top << "\" BackColor=\"#" << Hex(annotation.backColour) << "\"";
    if (annotation.displayBackColour != -1) xml << " DisplayBackColor=\"#" << Hex(annotation.displayBackColour) << "\"";
    if (annotation.borderWidth) xml << " BorderColor=\"#" << Hex(annotation.borderColour) << "\" BorderWidth=\"" << annotation.borderWidth << "\"";
    if (!annotation.text.empty())
        xml << " Text=\"" << Escape(annotation.text) << "\" FontName=\"" << Escape(annotation.fontName) << "\" FontSize=\""
            << annotation.fontSize << "\" FontStyle=\"" << annotation.fontStyle << "\" FontColor=\"#" << Hex(annotation.fontColour) << "\"";
    if (!annotation.picture.empty()) xml << " Picture=\"" << Escape(annotation.picture) << "\"";
    if (!annotation.exemptionCodes.empty()) xml << " ExemptionCodes=\"" << Escape(PackCodes(annotation.exemptionCodes)) << "\"";
    if (!annotation.created.empty()) xml << " Created=\"" << annotation.created << "\"";
    if (!annotation.modified.empty()) xml << " Modified=\"" << annotation.modified << "\"";
    if (annotation.displayMode) xml << " DisplayMode=\"" << annotation.displayMode << "\"";
    if (!annotation.selectable) xml << " Selectable=\"0\"";
    if (annotation.hidden) xml << " Hidden=\"1\"";
    for (const auto &property : annotation.properties) xml << " Prop_" << property.first << "=\"" << property.second << "\"";
    xml << ">\n    </Type" << annotation.xmlType << ">\n  </Annotation>\n";
    return xml.str();
}

int32_t IntAttribute(fz_xml *node, const char *name, int32_t otherwise) {
    const char *value = fz_xml_att(node, name);
    return value ? (int32_t)strtoll(value, nullptr, 10) : otherwise;
}

int32_t ColourAttribute(fz_xml *node, const char *name, int32_t otherwise) {
    const char *value = fz_xml_att(node, name);
    if (!value) return otherwise;
    if (*value == '#') value++;
    return (int32_t)strtoul(value, nullptr, 16);
}

std::string StringAttribute(fz_xml *node, const char *name) {
    const char *value = fz_xml_att(node, name);
    return value ? value : "";
}

bool ReadAnnotation(fz_xml *element, Annotation &annotation) {
    for (fz_xml *child = fz_xml_down(element); child; child = fz_xml_next(child)) {
        const char *tag = fz_xml_tag(child);
        if (!tag) continue;
        if (!strcmp(tag, "Groups")) {
            for (fz_xml *group = fz_xml_find_down(child, "Group"); group; group = fz_xml_find_next(group, "Group")) {
                const char *name = fz_xml_text(fz_xml_down(group));
                annotation.groups.push_back(name ? name : "");
            }
        } else if (!strncmp(tag, "Type", 4)) {
            annotation.xmlType = atoi(tag + 4);
            int32_t x = IntAttribute(child, "X", 0), y = IntAttribute(child, "Y", 0);
            annotation.rect = {x, y, x + IntAttribute(child, "Width", 0), y + IntAttribute(child, "Height", 0)};
            annotation.backColour = ColourAttribute(child, "BackColor", 0);
            annotation.displayBackColour = ColourAttribute(child, "DisplayBackColor", -1);
            annotation.borderColour = ColourAttribute(child, "BorderColor", 0);
            annotation.borderWidth = IntAttribute(child, "BorderWidth", 0);
            annotation.text = StringAttribute(child, "Text");
            annotation.fontName = StringAttribute(child, "FontName");
            annotation.fontSize = IntAttribute(child, "FontSize", 10);
            annotation.fontStyle = IntAttribute(child, "FontStyle", 0);
            annotation.fontColour = ColourAttribute(child, "FontColor", 0);
            annotation.picture = StringAttribute(child, "Picture");
            annotation.exemptionCodes = StringAttribute(child, "ExemptionCodes");
            std::replace(annotation.exemptionCodes.begin(), annotation.exemptionCodes.end(), '|', '\0');
            annotation.created = StringAttribute(child, "Created");
            annotation.modified = StringAttribute(child, "Modified");
            annotation.displayMode = IntAttribute(child, "DisplayMode", 0);
            annotation.selectable = IntAttribute(child, "Selectable", 1) != 0;
            annotation.hidden = IntAttribute(child, "Hidden", 0) != 0;
        }
    }
    return annotation.xmlType > 0;
}

/* Parses XML and hands its root to a reader; false when it is not well formed. */
template <typename Reader> bool ParseXml(const std::string &xml, Reader read) {
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return false;
    bool ok = false;
    fz_buffer *buffer = nullptr;
    fz_xml *document = nullptr;
    fz_try(context) {
        buffer = fz_new_buffer_from_copied_data(context, (const unsigned char *)xml.data(), xml.size());
        document = fz_parse_xml(context, buffer, 0);
        ok = read(fz_xml_root(document));
    }
    fz_always(context) {
        fz_drop_xml(context, document);
        fz_drop_buffer(context, buffer);
    }
    fz_catch(context) { ok = false; }
    fz_drop_context(context);
    return ok;
}

bool ReadAnnotationsElement(fz_xml *element, Annotations &annotations) {
    if (!element || !fz_xml_is_tag(element, "Annotations")) return false;
    for (fz_xml *child = fz_xml_find_down(element, "Annotation"); child; child = fz_xml_find_next(child, "Annotation")) {
        Annotation annotation;
        if (ReadAnnotation(child, annotation)) annotations.push_back(std::move(annotation));
    }
    return true;
}

std::string StorePath(const std::string &documentPath) { return documentPath + ".annotations.xml"; }

} // namespace

std::string NormalPairs(std::string pairs) {
    while (pairs.size() >= 2 && pairs[pairs.size() - 1] == 0 && pairs[pairs.size() - 2] == 0) pairs.pop_back();
    return pairs == std::string(1, '\0') ? "" : pairs;
}

std::string PairsOfHandle(void *handle) {
    const char *pairs = handle ? (const char *)StubGlobalLock(handle) : nullptr;
    if (!pairs) return "";
    std::string copy(pairs, StubGlobalSize(handle));
    StubGlobalUnlock(handle);
    return NormalPairs(copy);
}

bool AnnotationFromInfo(int32_t typeCode, const void *info, Annotation &annotation) {
    if (!info) return false;
    annotation.created = AnnotationNow();
    switch (typeCode) {
    case TPZ_INSERT_REDACTION: {
        const TPZ_RectangleRedactionInfo *redaction = (const TPZ_RectangleRedactionInfo *)info;
        annotation.xmlType = TPZ_XML_REDACTION;
        annotation.rect = redaction->rectangle;
        annotation.displayBackColour = redaction->displayBackColour;
        if ((redaction->flags & 2) && redaction->pExemptionCodes)
            annotation.exemptionCodes = PairsOfHandle(redaction->pExemptionCodes->hCodeDescriptionPairs);
        return true;
    }
    case TPZ_INSERT_RECTANGLE: {
        const TPZ_RectangleAnnotationInfo *rectangle = (const TPZ_RectangleAnnotationInfo *)info;
        annotation.xmlType = rectangle->redaction ? TPZ_XML_REDACTION : TPZ_XML_RECTANGLE;
        annotation.rect = rectangle->rectangle;
        annotation.backColour = rectangle->backColour;
        annotation.displayBackColour = rectangle->displayBackColour;
        annotation.borderColour = rectangle->borderColour;
        annotation.borderWidth = rectangle->borderStyle ? rectangle->borderWidth : 0;
        annotation.text = rectangle->text ? rectangle->text : "";
        annotation.fontName = rectangle->fontName ? rectangle->fontName : "";
        annotation.fontSize = rectangle->fontSize;
        annotation.fontStyle = rectangle->fontStyle;
        annotation.fontColour = rectangle->fontColour;
        return true;
    }
    case TPZ_INSERT_PICTURE: {
        const TPZ_PictureAnnotationInfo *picture = (const TPZ_PictureAnnotationInfo *)info;
        annotation.xmlType = TPZ_XML_PICTURE;
        annotation.rect = picture->rectangle;
        annotation.backColour = -1;
        annotation.picture = picture->filePath ? picture->filePath : "";
        return true;
    }
    default: return false;
    }
}

std::string AnnotationsXml(const Annotations &annotations) {
    std::string xml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<Annotations>\n";
    for (const Annotation &annotation : annotations) xml += AnnotationXml(annotation);
    return xml + "</Annotations>";
}

bool ParseAnnotationsXml(const std::string &xml, Annotations &annotations) {
    return ParseXml(xml, [&](fz_xml *root) { return ReadAnnotationsElement(root, annotations); });
}

std::map<int32_t, Annotations> LoadAnnotationStore(const std::string &documentPath) {
    std::map<int32_t, Annotations> pages;
    std::ifstream file(StorePath(documentPath), std::ios::binary);
    if (!file) return pages;
    std::stringstream content;
    content << file.rdbuf();
    ParseXml(content.str(), [&](fz_xml *root) {
        for (fz_xml *page = fz_xml_find_down(root, "Page"); page; page = fz_xml_find_next(page, "Page"))
            ReadAnnotationsElement(fz_xml_find_down(page, "Annotations"), pages[IntAttribute(page, "Number", 0)]);
        return true;
    });
    return pages;
}

void SaveAnnotationStore(const std::string &documentPath, const std::map<int32_t, Annotations> &pages) {
    std::string xml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<Pages>\n";
    bool any = false;
    for (const auto &page : pages) {
        if (page.second.empty()) continue;
        any = true;
        std::string annotations = AnnotationsXml(page.second);
        xml += "<Page Number=\"" + std::to_string(page.first) + "\">\n" + annotations.substr(annotations.find("<Annotations>")) + "\n</Page>\n";
    }
    if (!any) { remove(StorePath(documentPath).c_str()); return; }
    std::ofstream(StorePath(documentPath), std::ios::binary) << xml << "</Pages>\n";
}

std::string AnnotationNow() {
    time_t now = time(nullptr);
    struct tm utc;
    gmtime_r(&now, &utc);
    char text[32];
    strftime(text, sizeof text, "%Y-%m-%d %H:%M:%S", &utc);
    return text;
}

std::vector<std::string> GroupsOf(const Annotations &annotations) {
    std::vector<std::string> groups;
    for (const Annotation &annotation : annotations)
        for (const std::string &group : annotation.groups)
            if (std::find(groups.begin(), groups.end(), group) == groups.end()) groups.push_back(group);
    return groups;
}

int32_t RemoveGroup(Annotations &annotations, const std::string &group) {
    size_t before = annotations.size();
    annotations.erase(std::remove_if(annotations.begin(), annotations.end(), [&](const Annotation &annotation) {
        return std::find(annotation.groups.begin(), annotation.groups.end(), group) != annotation.groups.end();
    }), annotations.end());
    return (int32_t)(before - annotations.size());
}

AnnotationSet *NewAnnotationSet(const Annotations &annotations) {
    AnnotationSet *set = new AnnotationSet{nullptr, annotations};
    set->self = set;
    std::lock_guard<std::mutex> guard(setsLock);
    sets.insert(set);
    return set;
}

AnnotationSet *FindAnnotationSet(void *handle) {
    std::lock_guard<std::mutex> guard(setsLock);
    return sets.count((AnnotationSet *)handle) ? (AnnotationSet *)handle : nullptr;
}

void DeleteAnnotationSet(AnnotationSet *set) {
    {
        std::lock_guard<std::mutex> guard(setsLock);
        sets.erase(set);
    }
    delete set;
}

int32_t AnnotationSetSize(const AnnotationSet *set) {
    return set->annotations.empty() ? 0 : (int32_t)AnnotationsXml(set->annotations).size();
}

Annotations ScaledAnnotations(Annotations annotations, double x, double y) {
    for (Annotation &annotation : annotations) {
        TPZ_WinRect &r = annotation.rect;
        r = {(int32_t)lround(r.left * x), (int32_t)lround(r.top * y), (int32_t)lround(r.right * x), (int32_t)lround(r.bottom * y)};
    }
    return annotations;
}

namespace {

/* The styles of a rectangle's text (RectangleAnnotationFontStyle). */
enum { FontBold = 0x1, FontItalic = 0x2, FontStrikeout = 0x4, FontUnderline = 0x8, FontCentre = 0x20, FontVCentre = 0x40,
       FontRight = 0x80 };

/* The base-14 font of mupdf for a font family and style: Courier for fixed fonts, Times for serif ones, Helvetica
   otherwise. */
std::string Base14Font(const std::string &family, int32_t style) {
    std::string name = Lower(family);
    bool bold = style & FontBold, italic = style & FontItalic;
    if (name.find("courier") != std::string::npos || name.find("mono") != std::string::npos)
        return std::string("Courier") + (bold || italic ? "-" : "") + (bold ? "Bold" : "") + (italic ? "Oblique" : "");
    if (name.find("times") != std::string::npos || (name.find("serif") != std::string::npos && name.find("sans") == std::string::npos))
        return bold ? (italic ? "Times-BoldItalic" : "Times-Bold") : (italic ? "Times-Italic" : "Times-Roman");
    return std::string("Helvetica") + (bold || italic ? "-" : "") + (bold ? "Bold" : "") + (italic ? "Oblique" : "");
}

/* A colour of the library (0x00BBGGRR) as mupdf's RGB; no colour (-1) is black. */
void Rgb(int32_t colour, float rgb[3]) {
    if (colour == -1) colour = 0;
    for (int c = 0; c < 3; c++) rgb[c] = ((colour >> (8 * c)) & 0xFF) / 255.0f;
}

void FillRect(fz_context *context, fz_device *device, fz_matrix ctm, fz_rect rect, int32_t colour) {
    float rgb[3];
    Rgb(colour, rgb);
    fz_path *path = fz_new_path(context);
    fz_try(context) {
        fz_rectto(context, path, rect.x0, rect.y0, rect.x1, rect.y1);
        fz_fill_path(context, device, path, 0, ctm, fz_device_rgb(context), rgb, 1, fz_default_color_params);
    }
    fz_always(context) { fz_drop_path(context, path); }
    fz_catch(context) { fz_rethrow(context); }
}

/* Draws a rectangle's text in its font, size (points at the page's resolution), style and colour. */
void DrawText(fz_context *context, fz_device *device, fz_matrix ctm, const Annotation &annotation, int32_t dotsPerInch) {
    const TPZ_WinRect &r = annotation.rect;
    int32_t style = annotation.fontStyle;
    float size = annotation.fontSize * dotsPerInch / 72.0f, rgb[3];
    Rgb(annotation.fontColour, rgb);
    fz_font *font = fz_new_base14_font(context, Base14Font(annotation.fontName, style).c_str());
    fz_text *text = nullptr;
    fz_try(context) {
        fz_matrix trm = fz_make_matrix(size, 0, 0, -size, 0, 0);
        float width = fz_measure_string(context, font, trm, annotation.text.c_str(), 0, 0, FZ_BIDI_LTR, FZ_LANG_UNSET).e;
        float ascent = size * fz_font_ascender(context, font);
        trm.e = style & (FontCentre | FontRight) ? (style & FontRight ? r.right - width : (r.left + r.right - width) / 2) : r.left;
        trm.f = style & (FontCentre | FontVCentre) ? (r.top + r.bottom + ascent * 0.7f) / 2 : r.top + ascent;
        text = fz_new_text(context);
        fz_show_string(context, text, font, trm, annotation.text.c_str(), 0, 0, FZ_BIDI_LTR, FZ_LANG_UNSET);
        fz_fill_text(context, device, text, ctm, fz_device_rgb(context), rgb, 1, fz_default_color_params);
        float line = std::max(1.0f, size / 15);
        if (style & FontUnderline) FillRect(context, device, ctm, {trm.e, trm.f + line, trm.e + width, trm.f + 2 * line}, annotation.fontColour);
        if (style & FontStrikeout)
            FillRect(context, device, ctm, {trm.e, trm.f - ascent / 3, trm.e + width, trm.f - ascent / 3 + line}, annotation.fontColour);
    }
    fz_always(context) {
        fz_drop_text(context, text);
        fz_drop_font(context, font);
    }
    fz_catch(context) { fz_rethrow(context); }
}

/* Draws a picture file into its rectangle; one that cannot be read is left out. */
void DrawPicture(fz_context *context, fz_device *device, fz_matrix ctm, const Annotation &annotation) {
    const TPZ_WinRect &r = annotation.rect;
    fz_image *image = nullptr;
    fz_try(context) {
        image = fz_new_image_from_file(context, annotation.picture.c_str());
        fz_fill_image(context, device, image, fz_concat(fz_make_matrix(r.right - r.left, 0, 0, r.bottom - r.top, r.left, r.top), ctm),
                      1, fz_default_color_params);
    }
    fz_always(context) { fz_drop_image(context, image); }
    fz_catch(context) {}
}

} // namespace

void BurnIn(const Annotations &annotations, Page &page, bool redactionsOnly, bool includeHidden, int16_t rotation) {
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return;
    /* From the page the annotations were placed on to the page turned clockwise by the rotation. */
    float w = (float)page.width, h = (float)page.height;
    fz_matrix ctm = rotation == 90 ? fz_make_matrix(0, 1, -1, 0, w, 0) : rotation == 180 ? fz_make_matrix(-1, 0, 0, -1, w, h)
                  : rotation == 270 ? fz_make_matrix(0, -1, 1, 0, 0, h) : fz_identity;
    fz_pixmap *pixmap = nullptr;
    fz_device *device = nullptr;
    fz_try(context) {
        pixmap = fz_new_pixmap_with_data(context, fz_device_rgb(context), page.width, page.height, nullptr, 0, page.width * 3, page.rgb.data());
        device = fz_new_draw_device(context, fz_identity, pixmap);
        for (const Annotation &annotation : annotations) {
            if ((annotation.hidden || annotation.displayMode == 2) && !includeHidden) continue;
            bool redaction = annotation.xmlType == TPZ_XML_REDACTION;
            if (redactionsOnly && !redaction) continue;
            const TPZ_WinRect &r = annotation.rect;
            float b = (float)annotation.borderWidth;
            if (redaction || annotation.backColour != -1)
                FillRect(context, device, ctm, {(float)r.left, (float)r.top, (float)r.right, (float)r.bottom},
                         redaction && annotation.backColour == -1 ? 0 : annotation.backColour);
            if (!annotation.picture.empty()) DrawPicture(context, device, ctm, annotation);
            if (b > 0) {
                FillRect(context, device, ctm, {(float)r.left, (float)r.top, (float)r.right, r.top + b}, annotation.borderColour);
                FillRect(context, device, ctm, {(float)r.left, r.bottom - b, (float)r.right, (float)r.bottom}, annotation.borderColour);
                FillRect(context, device, ctm, {(float)r.left, (float)r.top, r.left + b, (float)r.bottom}, annotation.borderColour);
                FillRect(context, device, ctm, {r.right - b, (float)r.top, (float)r.right, (float)r.bottom}, annotation.borderColour);
            }
            if (annotation.xmlType == TPZ_XML_RECTANGLE && !annotation.text.empty())
                DrawText(context, device, ctm, annotation, page.yResolution > 0 ? page.yResolution : 96);
        }
        fz_close_device(context, device);
    }
    fz_always(context) {
        fz_drop_device(context, device);
        fz_drop_pixmap(context, pixmap);
    }
    fz_catch(context) {}
    fz_drop_context(context);
}
