/*
 * Stand-in for the native Trapeze engine: the notifications a viewer sends to its parent window, with the
 * layouts of SelvaRen.Notifications (an NMHDR header, then the fields of each notification).
 */
#pragma once
#include "viewer.h"

struct NotificationHeader { void *hwndFrom; uintptr_t idFrom; int32_t code; };
struct PageNumbersNotification { NotificationHeader header; int32_t oldPageNum, newPageNum; };
struct PageRangeNotification { NotificationHeader header; int32_t firstPageNum, pageCount; };
struct CommandNotification { NotificationHeader header; int32_t commandCode; };
struct CommandCompleteNotification { NotificationHeader header; int32_t commandCode; BOOL32 succeeded; };
struct StatusTextNotification { NotificationHeader header; int32_t code; int32_t commandCode; char *text; int32_t textSize; };
struct PagesMovedNotification { NotificationHeader header; int32_t pageCount; };
struct NonFileDocRetrievedNotification {
    NotificationHeader header; const char *docOrigin; const char *filePath; BOOL32 isTempFile, cancel, deleteTempFile;
};
struct ProgressNotification { NotificationHeader header; int16_t percentComplete; BOOL32 cancel; };
struct SaveCompletedNotification { NotificationHeader header; BOOL32 succeeded; };

/* Sends a message to a Mono window through Mono's dispatch; 0 outside Mono. */
intptr_t SendToWindow(void *window, int32_t message, intptr_t wParam, intptr_t lParam);
/* The screen rectangle of a Mono window (Mono's XplatUI); false outside Mono. */
bool WindowRect(void *window, TPZ_WinRect &rect);
/* Sends a notification from the viewer's window to its parent while notifications are on; the reply, or 0. */
intptr_t Notify(Viewer &viewer, NotificationHeader *notification, int32_t code);
