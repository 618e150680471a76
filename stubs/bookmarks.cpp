/*
 * Stand-in for the native Trapeze engine: a tree of bookmarks and folders behind a handle, saved to and loaded
 * from a bookmarks file, or loaded from a PDF's outline with mupdf. Part of the plain stand-in in stubs/, not
 * the real engine.
 *
 * The bookmarks file is text, one item a line: its depth in the tree, "F" for a folder or "B" for a bookmark,
 * its page number, its name and its description, separated by tabs.
 */
#include "stub.h"
#include "trapeze_codes.h"
#include <fstream>
#include <mupdf/fitz.h>
#include <memory>
#include <mutex>
#include <set>
#include <sstream>

namespace {

struct Item { int32_t parent; int32_t page; bool folder; std::string name, description; bool deleted; };
struct Bookmarks { std::vector<Item> items; };

std::mutex bookmarksLock;
std::set<Bookmarks *> handles;

const int32_t Root = -1, End = -1, Error = -2;

Bookmarks *Find(void *handle) {
    std::lock_guard<std::mutex> guard(bookmarksLock);
    return handles.count((Bookmarks *)handle) ? (Bookmarks *)handle : nullptr;
}

void *Register(Bookmarks *bookmarks) {
    std::lock_guard<std::mutex> guard(bookmarksLock);
    handles.insert(bookmarks);
    return bookmarks;
}

bool Valid(const Bookmarks *bookmarks, int32_t num) {
    return num >= 0 && num < (int32_t)bookmarks->items.size() && !bookmarks->items[num].deleted;
}

/* The first live item after a position with the given parent, or End. */
int32_t NextWithParent(const Bookmarks *bookmarks, int32_t after, int32_t parent) {
    for (int32_t i = after + 1; i < (int32_t)bookmarks->items.size(); i++)
        if (!bookmarks->items[i].deleted && bookmarks->items[i].parent == parent) return i;
    return End;
}

int32_t Depth(const Bookmarks *bookmarks, int32_t num) {
    int32_t depth = 0;
    for (int32_t parent = bookmarks->items[num].parent; parent != Root; parent = bookmarks->items[parent].parent) depth++;
    return depth;
}

void Write(const Bookmarks *bookmarks, int32_t parent, std::ostream &file) {
    for (int32_t i = NextWithParent(bookmarks, -1, parent); i != End; i = NextWithParent(bookmarks, i, parent)) {
        const Item &item = bookmarks->items[i];
        file << Depth(bookmarks, i) << '\t' << (item.folder ? 'F' : 'B') << '\t' << item.page << '\t' << item.name << '\t'
             << item.description << '\n';
        Write(bookmarks, i, file);
    }
}

bool ReadText(std::istream &file, Bookmarks &bookmarks) {
    std::vector<int32_t> parents;      /* the last item at each depth */
    std::string line;
    while (std::getline(file, line)) {
        if (line.empty()) continue;
        std::vector<std::string> fields;
        std::stringstream parts(line);
        std::string field;
        while (std::getline(parts, field, '\t')) fields.push_back(field);
        if (fields.size() < 4) return false;
        size_t depth = (size_t)atoi(fields[0].c_str());
        if (depth > parents.size()) return false;
        parents.resize(depth);
        bookmarks.items.push_back({depth ? parents[depth - 1] : Root, atoi(fields[2].c_str()), fields[1] == "F", fields[3],
                                   fields.size() > 4 ? fields[4] : "", false});
        parents.push_back((int32_t)bookmarks.items.size() - 1);
    }
    return true;
}

void ReadOutline(fz_context *context, fz_document *document, fz_outline *outline, int32_t parent, Bookmarks &bookmarks) {
    for (; outline; outline = outline->next) {
        int page = outline->uri ? fz_page_number_from_location(context, document, outline->page) : -1;
        bookmarks.items.push_back({parent, page + 1, outline->down != nullptr, outline->title ? outline->title : "", "", false});
        ReadOutline(context, document, outline->down, (int32_t)bookmarks.items.size() - 1, bookmarks);
    }
}

bool ReadPdf(const std::string &path, Bookmarks &bookmarks) {
    fz_context *context = fz_new_context(nullptr, nullptr, FZ_STORE_DEFAULT);
    if (!context) return false;
    bool ok = true;
    fz_document *document = nullptr;
    fz_outline *outline = nullptr;
    fz_try(context) {
        fz_register_document_handlers(context);
        document = fz_open_document(context, path.c_str());
        outline = fz_load_outline(context, document);
        ReadOutline(context, document, outline, Root, bookmarks);
    }
    fz_always(context) {
        fz_drop_outline(context, outline);
        fz_drop_document(context, document);
    }
    fz_catch(context) { ok = false; }
    fz_drop_context(context);
    return ok;
}

} // namespace

TPZ_EXPORT void *CreateTrapezeBookmarks() { return Succeed(Register(new Bookmarks())); }

TPZ_EXPORT void *LoadTrapezeBookmarks(const char *path) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, (void *)nullptr);
    std::ifstream file(path, std::ios::binary);
    if (!file) return Fail(TPZ_ERROR_FILE_NOT_FOUND, (void *)nullptr);
    std::unique_ptr<Bookmarks> bookmarks(new Bookmarks());
    char head[5] = {0};
    file.read(head, 4);
    file.seekg(0);
    bool ok = !strcmp(head, "%PDF") ? ReadPdf(path, *bookmarks) : ReadText(file, *bookmarks);
    if (!ok) return Fail(TPZ_ERROR_UNRECOGNISED_FILE_FORMAT, (void *)nullptr);
    return Succeed(Register(bookmarks.release()));
}

TPZ_EXPORT BOOL32 SaveTrapezeBookmarksFile(void *handle, const char *path) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks || !path) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    std::ofstream file(path, std::ios::binary);
    Write(bookmarks, Root, file);
    return file ? Succeed(1) : Fail(5, 0); /* ERROR_ACCESS_DENIED */
}

TPZ_EXPORT BOOL32 DestroyTrapezeBookmarks(void *handle) {
    std::lock_guard<std::mutex> guard(bookmarksLock);
    if (!handles.erase((Bookmarks *)handle)) return Fail(TPZ_ERROR_INVALID_HANDLE, 0);
    delete (Bookmarks *)handle;
    return Succeed(1);
}

TPZ_EXPORT int32_t GetTrapezeBookmarkCount(void *handle) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks) return Fail(TPZ_ERROR_INVALID_HANDLE, -1);
    int32_t count = 0;
    for (const Item &item : bookmarks->items) count += !item.deleted;
    return Succeed(count);
}

TPZ_EXPORT int32_t GetTrapezeBookmarkPageNoEx(void *handle, int32_t num, BOOL32 *isFolder) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks || !Valid(bookmarks, num)) return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    if (isFolder) *isFolder = bookmarks->items[num].folder;
    return Succeed(bookmarks->items[num].page);
}

/* The name or description of an item; with no buffer, its length. */
TPZ_EXPORT int32_t GetTrapezeBookmarkText(void *handle, int32_t num, BOOL32 description, char *buffer, int32_t size) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks || !Valid(bookmarks, num)) return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    const std::string &text = description ? bookmarks->items[num].description : bookmarks->items[num].name;
    if (buffer && size > 0) {
        size_t count = text.size() < (size_t)size - 1 ? text.size() : (size_t)size - 1;
        memcpy(buffer, text.data(), count);
        buffer[count] = 0;
    }
    return Succeed((int32_t)text.size());
}

TPZ_EXPORT int32_t GetTrapezeBookmarkChild(void *handle, int32_t parent) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks || (parent != Root && !Valid(bookmarks, parent))) return Fail(TPZ_ERROR_INVALID_PARAMETER, Error);
    return Succeed(NextWithParent(bookmarks, -1, parent));
}

TPZ_EXPORT int32_t GetNextTrapezeBookmark(void *handle, int32_t num) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks || !Valid(bookmarks, num)) return Fail(TPZ_ERROR_INVALID_PARAMETER, Error);
    return Succeed(NextWithParent(bookmarks, num, bookmarks->items[num].parent));
}

/* Inserts a bookmark, or a folder (page 0), at the end of a parent's items (-1, the top level). */
TPZ_EXPORT int32_t InsertTrapezeBookmark(void *handle, int32_t parent, int32_t page, const char *name, const char *description) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks || !name || !*name || page < 0 || (parent != Root && !Valid(bookmarks, parent)))
        return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    bookmarks->items.push_back({parent, page, page == 0, name, description ? description : "", false});
    return Succeed((int32_t)bookmarks->items.size() - 1);
}

TPZ_EXPORT BOOL32 DeleteTrapezeBookmark(void *handle, int32_t num) {
    Bookmarks *bookmarks = Find(handle);
    if (!bookmarks || !Valid(bookmarks, num)) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    bookmarks->items[num].deleted = true;
    for (size_t i = num + 1; i < bookmarks->items.size(); i++)
        if (bookmarks->items[i].parent != Root && bookmarks->items[bookmarks->items[i].parent].deleted) bookmarks->items[i].deleted = true;
    return Succeed(1);
}
