/*
 * Stand-in for the native Trapeze engine: the annotation entry points that work on a set of annotations behind a
 * TrapezeAnnotations handle (PageAnnotations and the static helpers of Trapeze). Part of the plain stand-in in
 * stubs/, not the real engine.
 */
#include "annotations.h"
#include "document.h"
#include "trapeze_codes.h"
#include <algorithm>
#include <fstream>
#include <mutex>
#include <sstream>

namespace {

struct BurnInInfo {
    int16_t size; int16_t rotation; void *annotations; int32_t annotationsSize; uint8_t *pDibData; uint8_t *pDib; int32_t flags;
};
const int32_t BurnInPlace = 2, BurnRedactionsOnly = 4, BurnIncludeHidden = 8;
const int32_t AllPages = -99;

/* The set behind a handle that may be NULL (an empty PageAnnotations): a new one is made for it. */
AnnotationSet *SetOf(void **handle) {
    if (!*handle) *handle = NewAnnotationSet({});
    return FindAnnotationSet(*handle);
}

/* Reads annotations from an annotation XML file, or from the store of a document (one page or all pages). */
bool ReadAnnotationsOf(const std::string &path, int32_t pageNum, Annotations &annotations) {
    std::ifstream file(path, std::ios::binary);
    if (!file) return Fail(TPZ_ERROR_FILE_NOT_FOUND, false);
    if (DocumentTypeOfFile(path) < 0) {
        std::stringstream content;
        content << file.rdbuf();
        return ParseAnnotationsXml(content.str(), annotations) ? true : Fail(TPZ_ERROR_UNRECOGNISED_FILE_FORMAT, false);
    }
    for (auto &page : LoadAnnotationStore(path))
        if (pageNum == AllPages || page.first == pageNum)
            annotations.insert(annotations.end(), page.second.begin(), page.second.end());
    return true;
}

} // namespace

TPZ_EXPORT void *LoadTrapezeAnnotations(const char *path, int32_t pageNum, int32_t *size, int32_t *warnings) {
    if (!path || !size) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    if (pageNum < 1 && pageNum != AllPages) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    Annotations annotations;
    if (!ReadAnnotationsOf(path, pageNum, annotations)) return nullptr;
    AnnotationSet *set = NewAnnotationSet(annotations);
    *size = AnnotationSetSize(set);
    if (warnings) *warnings = 0;
    return Succeed((void *)&set->self);
}

TPZ_EXPORT BOOL32 SaveTrapezeAnnotations(void *handle, int32_t, const char *path, uint8_t format) {
    AnnotationSet *set = FindAnnotationSet(handle);
    if (!set || !path) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    if (format != 1) return Fail(TPZ_ERROR_CALL_NOT_IMPLEMENTED, 0); /* only the XML format is written */
    std::ofstream file(path, std::ios::binary);
    if (!(file << AnnotationsXml(set->annotations))) return Fail(5, 0); /* ERROR_ACCESS_DENIED */
    return Succeed(1);
}

TPZ_EXPORT int32_t GetTrapezeAnnotationsCount(void *handle, int32_t) {
    AnnotationSet *set = FindAnnotationSet(handle);
    return set ? Succeed((int32_t)set->annotations.size()) : Fail(TPZ_ERROR_INVALID_HANDLE, -1);
}

TPZ_EXPORT BOOL32 DeleteTrapezeAnnotationGroup(void **handle, int32_t *size, const char *group) {
    AnnotationSet *set = handle ? FindAnnotationSet(*handle) : nullptr;
    if (!set || !size || !group) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    RemoveGroup(set->annotations, group);
    *size = AnnotationSetSize(set);
    return Succeed(1);
}

TPZ_EXPORT BOOL32 DestroyTrapezeAnnotations(void *handle) {
    if (!handle) return Succeed(1);
    AnnotationSet *set = FindAnnotationSet(handle);
    if (!set) return Fail(TPZ_ERROR_INVALID_HANDLE, 0);
    DeleteAnnotationSet(set);
    return Succeed(1);
}

TPZ_EXPORT void *GetTrapezeAnnotationData(void *handle, int32_t *size, uint8_t format) {
    AnnotationSet *set = FindAnnotationSet(handle);
    if (!set || !size) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    if (format != 1) return Fail(TPZ_ERROR_CALL_NOT_IMPLEMENTED, (void *)nullptr);
    std::string xml = AnnotationsXml(set->annotations);
    *size = (int32_t)xml.size();
    return Succeed(StubGlobalFromBytes(xml.data(), xml.size()));
}

TPZ_EXPORT void *BurnInTrapezeAnnotationsEx(BurnInInfo *info) {
    AnnotationSet *set = info ? FindAnnotationSet(info->annotations) : nullptr;
    if (!set || !info->pDib) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    Page page;
    if (!DibToPage(info->pDib, page)) return Fail(0x2000005, (void *)nullptr); /* unsupported image type */
    BurnIn(set->annotations, page, (info->flags & BurnRedactionsOnly) != 0, (info->flags & BurnIncludeHidden) != 0,
           info->rotation);
    int32_t header[10];
    memcpy(header, info->pDib, sizeof header);
    bool bottomUp = header[2] > 0;
    if ((info->flags & BurnInPlace) && (header[3] >> 16) == 24 && header[4] == 0 && info->pDibData) {
        size_t stride = ((size_t)page.width * 3 + 3) & ~(size_t)3;
        for (int32_t y = 0; y < page.height; y++) {
            uint8_t *row = info->pDibData + stride * (bottomUp ? page.height - 1 - y : y);
            for (int32_t x = 0; x < page.width; x++) {
                const uint8_t *rgb = &page.rgb[((size_t)y * page.width + x) * 3];
                row[x * 3] = rgb[2]; row[x * 3 + 1] = rgb[1]; row[x * 3 + 2] = rgb[0];
            }
        }
        return Succeed((void *)-1);
    }
    return Succeed(PageToDib(page));
}

TPZ_EXPORT int32_t GetTrapezeAnnotationGroupCount(void *handle, int32_t) {
    AnnotationSet *set = FindAnnotationSet(handle);
    return set ? Succeed((int32_t)GroupsOf(set->annotations).size()) : Fail(TPZ_ERROR_INVALID_HANDLE, -1);
}

/* The groups of one annotation, or of the whole set for -1, each ended by a null; the size needed. */
TPZ_EXPORT int32_t GetTrapezeAnnotationGroups(void *handle, int32_t, int32_t annotationNum, char *buffer, int32_t bufferSize) {
    AnnotationSet *set = FindAnnotationSet(handle);
    if (!set) return Fail(TPZ_ERROR_INVALID_HANDLE, -1);
    if (annotationNum < -1 || annotationNum >= (int32_t)set->annotations.size()) return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    std::string packed;
    for (const std::string &group : annotationNum == -1 ? GroupsOf(set->annotations) : set->annotations[annotationNum].groups)
        packed += group + std::string(1, '\0');
    if (buffer && bufferSize < (int32_t)packed.size()) return Fail(TPZ_ERROR_INSUFFICIENT_BUFFER, -1);
    if (buffer) memcpy(buffer, packed.data(), packed.size());
    return Succeed((int32_t)packed.size());
}

TPZ_EXPORT BOOL32 SetTrapezeAnnotationGroups(void **handle, int32_t *size, int32_t annotationNum, int32_t count, const char *names) {
    AnnotationSet *set = handle ? FindAnnotationSet(*handle) : nullptr;
    if (!set || !size || annotationNum < 0 || annotationNum >= (int32_t)set->annotations.size())
        return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    std::vector<std::string> groups;
    for (int32_t i = 0; names && i < count; i++, names += strlen(names) + 1) groups.push_back(names);
    set->annotations[annotationNum].groups = groups;
    *size = AnnotationSetSize(set);
    return Succeed(1);
}

TPZ_EXPORT int32_t InsertTrapezeAnnotation(void **handle, int32_t *size, int32_t typeCode, const void *info) {
    Annotation annotation;
    if (!handle || !size || typeCode == TPZ_INSERT_REDACTION || !AnnotationFromInfo(typeCode, info, annotation))
        return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    AnnotationSet *set = SetOf(handle);
    if (!set) return Fail(TPZ_ERROR_INVALID_HANDLE, -1);
    set->annotations.push_back(annotation);
    *size = AnnotationSetSize(set);
    return Succeed((int32_t)set->annotations.size() - 1);
}

TPZ_EXPORT BOOL32 ShowTrapezeAnnotations(void *handle, int32_t, BOOL32 show, const char *group) {
    AnnotationSet *set = FindAnnotationSet(handle);
    if (!set) return Fail(TPZ_ERROR_INVALID_HANDLE, 0);
    for (Annotation &annotation : set->annotations)
        if (!group || std::find(annotation.groups.begin(), annotation.groups.end(), group) != annotation.groups.end())
            annotation.hidden = !show;
    return Succeed(1);
}
