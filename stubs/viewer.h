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
    bool checked = false;
};

/* A VARIANT as the library lays it out: its type, then its value at offset 8. */
struct TPZ_Variant {
    uint16_t vt;
    uint16_t reserved[3];
    int64_t value;
};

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
    std::string messageBarText;
    bool messageBarShown = false;
    bool messageBarDisabled = false;
    std::map<std::string, std::pair<int16_t, int16_t>> toolPopups; /* name -> location, adjustment */
    std::map<std::string, TPZ_Variant> preferences;
    std::string title;                          /* of a created document */
    std::unique_ptr<Document> document;        /* null while no document is open */
};

/* The viewer behind a window handle, or null. */
Viewer *FindViewer(void *window);
