/*
 * Stand-in for the native Trapeze engine: the state of a viewer window. It paints nothing; the window is a
 * handle, and what the viewer holds (properties, commands, preferences) is kept here.
 */
#pragma once
#include "document.h"
#include <map>
#include <memory>

struct CommandState {
    bool enabled = true;
    bool removed = false;
    bool notifyOnly = false;
};

/* A VARIANT as the library lays it out: its type, then its value at offset 8. */
struct TPZ_Variant {
    uint16_t vt;
    uint16_t reserved[3];
    int64_t value;
};

struct GetStringPropertyInfo { char *buffer; int32_t sizeInChars; };
struct GetAnnotationGroupsInfo { int32_t groupCount; int32_t sizeInChars; char *groupsBuffer; };
struct SetAnnotationGroupsInfo { int32_t groupCount; const char *groupNames; };

struct Viewer {
    void *window = nullptr;
    void *parent = nullptr;
    std::map<int, int32_t> values;              /* bool, int and colour properties */
    std::map<int, std::string> strings;
    std::map<int, std::vector<std::string>> groups;
    std::map<int, TPZ_WinRect> rects;
    std::map<int, TPZ_WinPoint> points;
    uint8_t exemptionCodeAction = 0;
    std::string exemptionCodePairs;             /* code\0description\0...\0 */
    std::map<int, CommandState> commands;
    bool messageBarShown = false;
    bool messageBarDisabled = false;
    std::map<std::string, TPZ_Variant> preferences;
    int32_t lastAddedAnnotation = -1;
    struct { int32_t annotation = -1; TPZ_WinPoint from = {}; TPZ_WinRect rect = {}; bool sizing = false, started = false,
             cancelled = false; } gesture;   /* the left button held down on an annotation */
    std::string mostRecentCodes;                /* code\0description\0... of the codes set last */
    std::vector<std::string> stamps;
    std::string title;                          /* of a created document */
    std::unique_ptr<Document> document;        /* null while no document is open */
};

/* The viewer behind a window handle, or null. */
Viewer *FindViewer(void *window);

/* Answers the two-pass string protocol: first the size with its null, then the text. */
int32_t GiveString(const std::string &value, GetStringPropertyInfo *info);
/* Answers the two-pass groups protocol: first the count and size, then the names, each ended by a null. */
int32_t GiveGroups(const std::vector<std::string> &names, GetAnnotationGroupsInfo *info);
std::vector<std::string> TakeGroups(const SetAnnotationGroupsInfo *info);
/* The engine's dialogs answer as a user who accepts them unchanged, or Cancel when TRAPEZE_STUB_DIALOGS=cancel. */
bool DialogCancelled();

/* The messages about annotations, exemption codes, stamps and preferences (viewer_annotations.cpp). */
int32_t HandleAnnotationMessage(Viewer &viewer, int32_t message, uintptr_t wParam, uintptr_t lParam);
/* Prints the viewer's document as its print dialog, accepted unchanged, would (printing.cpp). */
int32_t PrintViewer(Viewer &viewer, uint32_t flags, bool currentPage);
/* The messages about the OCR text and barcodes of the viewer's pages (viewer_text.cpp). */
int32_t HandleTextMessage(Viewer &viewer, int32_t message, uintptr_t wParam, uintptr_t lParam);
/* The annotation properties of the current page; false for another property. */
bool GetAnnotationProperty(Viewer &viewer, int code, uintptr_t lParam);
/* Loads the stamps the viewer offers: those of the file beside the stand-in, then those of a shared file. */
int32_t LoadStamps(Viewer &viewer, const char *sharedFile);
