/*
 * Stand-in for the native Trapeze engine: the scanner and its profiles' settings (ScannerProfile, Scanning). The
 * scanner is a device, so this is a plain stand-in: it "scans" the image files of the folder that
 * TRAPEZE_STUB_SCANNER names, in name order, one page each. Part of the plain stand-in in stubs/, not the real
 * engine.
 */
#include "viewer.h"
#include "trapeze_codes.h"
#include <algorithm>
#include <cstdlib>
#include <dirent.h>
#include <fstream>
#include <iterator>
#include <unistd.h>

namespace {

typedef int32_t (*PageScannedCallback)(const char *filePath, int32_t pageFlags, void *callbackValue);

struct ScannerConfig {
    int16_t size;
    void *scannerSettings, *scannerName;
    char *jobFolderName, *jobBookmarkName;
    int16_t selectedCompression, jobSeparationMode, scanAheadMode, scannerType, sideMode, scanSource, functionSheetMode,
        orientationMode;
    BOOL32 checkTwainBitOrder, ignoreTwainBitOrder;
    PageScannedCallback pageScanned;
    void *callbackValue;
    BOOL32 blackZeroToWhiteZero, closeTwain, ignoreBackOfDuplexFunctionSheets, twainLoggingEnabled, multiLevelBookmarks,
        showDialog, showTwainUI;
    char *twainLogFilePath;
};

/* The settings a profile keeps, under these names in the section of the INI file. */
struct Setting { const char *name; int16_t ScannerConfig::*field; };
const Setting Settings[] = {
    {"SelectedCompression", &ScannerConfig::selectedCompression}, {"JobSeparationMode", &ScannerConfig::jobSeparationMode},
    {"ScanAheadMode", &ScannerConfig::scanAheadMode}, {"ScannerType", &ScannerConfig::scannerType},
    {"SideMode", &ScannerConfig::sideMode}, {"ScanSource", &ScannerConfig::scanSource},
    {"FunctionSheetMode", &ScannerConfig::functionSheetMode}, {"OrientationMode", &ScannerConfig::orientationMode},
};
const char16_t Section[] = u"Scanner settings";
const uint32_t UseIniFile = 0x80001000, CurrentUser = 0x80000001;
const int16_t Twain = 2;
enum { DoNotScan = 0x1, UseCallbackScanning = 0x200, NoBarcodes = 0x1000 };
enum { DelegateDetectsJobSeparators = 0x2, DelegateDetectsBarcodes = 0x4 };
const int ErrorNotReady = 21;

/* The image files of the scanner's folder, in name order. */
std::vector<std::string> Sheets(const std::string &folder) {
    std::vector<std::string> sheets;
    DIR *directory = opendir(folder.c_str());
    if (!directory) return sheets;
    for (dirent *entry = readdir(directory); entry; entry = readdir(directory)) {
        std::string path = folder + "/" + entry->d_name;
        if (entry->d_name[0] != '.' && DocumentTypeOfFile(path) >= 0) sheets.push_back(path);
    }
    closedir(directory);
    std::sort(sheets.begin(), sheets.end());
    return sheets;
}

/* Restores settings from a key of the current user, where Mono's registry keeps its values:
   ~/.mono/registry/CurrentUser/<key in lower case>/values.xml, each as <value name="..." type="int">n</value>. */
void RestoreFromRegistry(const std::string &key, ScannerConfig *config) {
    std::string folder = Lower(key);
    std::replace(folder.begin(), folder.end(), '\\', '/');
    const char *home = getenv("HOME");
    std::ifstream file(std::string(home ? home : "") + "/.mono/registry/CurrentUser/" + folder + "/values.xml");
    std::string values((std::istreambuf_iterator<char>(file)), std::istreambuf_iterator<char>());
    for (const Setting &setting : Settings) {
        size_t at = values.find("name=\"" + std::string(setting.name) + "\"");
        if (at != std::string::npos && (at = values.find('>', at)) != std::string::npos)
            config->*setting.field = (int16_t)atoi(values.c_str() + at + 1);
    }
}

void LogScan(const ScannerConfig &config, const std::string &line) {
    if (config.twainLoggingEnabled && config.twainLogFilePath)
        std::ofstream(config.twainLogFilePath, std::ios::app) << line << "\n";
}

} // namespace

/* Saves a profile's settings into an INI file, or restores them from it or from a key of the current user; with
   no key, the defaults. */
TPZ_EXPORT BOOL32 SaveRestoreTrapezeScan(BOOL32 save, uintptr_t root, const char *path, ScannerConfig *config) {
    if (!config) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    if (!path) {
        if (save) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
        for (const Setting &setting : Settings) config->*setting.field = 0;
        config->scannerType = Twain;
        if (!config->scannerName) config->scannerName = strdup("Folder scanner");
        return Succeed(1);
    }
    if ((uint32_t)root != UseIniFile) {
        if (save) return Fail(TPZ_ERROR_CALL_NOT_IMPLEMENTED, 0);
        if ((uint32_t)root == CurrentUser) RestoreFromRegistry(path, config);
        return Succeed(1);
    }
    std::u16string file = Widen(path);
    for (const Setting &setting : Settings) {
        std::u16string name = Widen(setting.name);
        if (save) {
            std::u16string value = Widen(std::to_string(config->*setting.field));
            if (!WritePrivateProfileString(Section, name.c_str(), value.c_str(), file.c_str())) return 0;
        } else {
            char16_t value[16];
            if (GetPrivateProfileString(Section, name.c_str(), u"", value, 16, file.c_str()) > 0)
                config->*setting.field = (int16_t)atoi(Narrow(value).c_str());
        }
    }
    return Succeed(1);
}

TPZ_EXPORT BOOL32 DestroyTrapezeScanInfo(ScannerConfig *config) {
    if (!config) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    free(config->scannerSettings);
    free(config->scannerName);
    config->scannerSettings = config->scannerName = nullptr;
    return Succeed(1);
}

/* The engine's profile dialog: accepted unchanged, or cancelled. */
TPZ_EXPORT BOOL32 EditTrapezeScanConfig(void *, ScannerConfig *config) {
    if (!config) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    return DialogCancelled() ? Fail(TPZ_ERROR_CANCELLED, 0) : Succeed(1);
}

TPZ_EXPORT BOOL32 ReleaseTrapezeScanConfig(ScannerConfig *config) {
    return config ? Succeed(1) : Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
}

/* Scans the sheets of the scanner's folder: each is written to a page file and handed to the page-scanned
   callback (which detects separator sheets itself, and may cancel with a non-zero reply), or all of them are
   written into the pages file. The termination code: 0, or 1223 when cancelled. */
TPZ_EXPORT int32_t ScanTrapezePages(void *, ScannerConfig *config, uint32_t flags, const char *pagesFilePath) {
    if (!config) return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    std::string folder = Folder("TRAPEZE_STUB_SCANNER");
    if (folder.empty()) return Fail(ErrorNotReady, -1); /* no scanner */
    if (flags & DoNotScan) return Succeed(0);
    bool callback = (flags & UseCallbackScanning) && config->pageScanned;
    if (!callback && !pagesFilePath) return Fail(TPZ_ERROR_INVALID_PARAMETER, -1);
    std::vector<Page> pages;
    for (const std::string &sheet : Sheets(folder)) {
        Document document;
        if (ReadDocument(sheet, document) != 0) continue;
        LogScan(*config, "Scanned " + sheet);
        if (!callback) { pages.push_back(document.pages[0]); continue; }
        char pageFile[] = "/tmp/trapeze-scan-XXXXXX.tif";
        int file = mkstemps(pageFile, 4);
        if (file < 0) return Fail(5, -1);
        close(file);
        int error = WriteDocument(pageFile, 6 /* TIFF */, {document.pages[0]});
        if (error) return Fail(error, -1);
        int32_t pageFlags = (flags & NoBarcodes) ? 0 : DelegateDetectsJobSeparators | DelegateDetectsBarcodes;
        if (config->pageScanned(pageFile, pageFlags, config->callbackValue) != 0) return Fail(TPZ_ERROR_CANCELLED, TPZ_ERROR_CANCELLED);
    }
    if (!callback) {
        int error = WriteDocument(pagesFilePath, 6 /* TIFF */, pages);
        if (error) return Fail(error, -1);
    }
    return Succeed(0);
}
