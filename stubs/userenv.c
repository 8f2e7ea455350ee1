/*
 * Stand-in for userenv.dll's AppContainer profile functions under Mono (built as libuserenv.so,
 * found on LD_LIBRARY_PATH). A profile is a folder $HOME/.local/share/appcontainer-profiles/NAME
 * holding the container folder AC. The SID of a name is S-1-15-2- followed by seven numbers
 * computed from the name (case-insensitive), so one name always gives the same SID. SIDs are
 * allocated with malloc and released by the advapi32 stand-in's FreeSid. Results are HRESULTs.
 */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <stdio.h>
#include <sys/stat.h>
#include "utf16.h"

#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define E_OUTOFMEMORY ((int)0x8007000E)
#define HRESULT_ALREADY_EXISTS ((int)0x800700B7)
#define HRESULT_NOT_FOUND ((int)0x80070490)

#define PATH_SIZE 4096

/* base/name/rest, or -1 when that does not fit in PATH_SIZE. */
static int Path(char *path, const char *name, const char *rest)
{
    const char *home = getenv("HOME");
    int length = snprintf(path, PATH_SIZE, "%s/.local/share/appcontainer-profiles%s%s%s", home ? home : ".", name ? "/" : "", name ? name : "", rest);
    return length < 0 || length >= PATH_SIZE ? -1 : 0;
}

/* A name becomes one folder: it may not be empty, "." or "..", or hold a '/'. */
static char *Name(const uint16_t *text)
{
    char *name = text ? Utf8(text) : NULL;
    if (name && (!*name || strchr(name, '/') || !strcmp(name, ".") || !strcmp(name, ".."))) { free(name); name = NULL; }
    return name;
}

static void Hash(const char *name, uint32_t parts[7])
{
    for (uint32_t i = 0; i < 7; i++) {
        uint32_t h = 2166136261u;
        h = (h ^ i) * 16777619u;
        for (const char *c = name; *c; c++) h = (h ^ (uint32_t)(*c >= 'A' && *c <= 'Z' ? *c + 32 : *c)) * 16777619u;
        parts[i] = h;
    }
}

/* Binary SID: revision 1, 8 sub-authorities, authority 15 (app package), then 2 and the seven parts. */
static void *Sid(const char *name)
{
    uint32_t parts[7];
    unsigned char *sid = calloc(1, 8 + 8 * 4);
    if (!sid) return NULL;
    Hash(name, parts);
    sid[0] = 1; sid[1] = 8; sid[7] = 15;
    uint32_t authorities[8] = { 2, parts[0], parts[1], parts[2], parts[3], parts[4], parts[5], parts[6] };
    for (int i = 0; i < 8; i++)
        for (int b = 0; b < 4; b++) sid[8 + i * 4 + b] = (unsigned char)(authorities[i] >> (8 * b));
    return sid;
}

static void SidText(const char *name, char *text, size_t size)
{
    uint32_t p[7];
    Hash(name, p);
    snprintf(text, size, "S-1-15-2-%u-%u-%u-%u-%u-%u-%u", p[0], p[1], p[2], p[3], p[4], p[5], p[6]);
}

static int MakeFolders(const char *path)
{
    char copy[PATH_SIZE];
    strcpy(copy, path);
    for (char *slash = strchr(copy + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        if (mkdir(copy, 0700) != 0 && errno != EEXIST) return -1;
        *slash = '/';
    }
    return mkdir(copy, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

int CreateAppContainerProfile(const uint16_t *nameText, const uint16_t *display, const uint16_t *description, void *capabilities, uint32_t count, void **sid)
{
    char base[PATH_SIZE], profile[PATH_SIZE], folder[PATH_SIZE];
    char *name = Name(nameText);
    (void)display; (void)description; (void)capabilities; (void)count;
    *sid = NULL;
    if (!name) return E_INVALIDARG;
    int result = S_OK;
    if (Path(base, NULL, "") != 0 || Path(profile, name, "") != 0 || Path(folder, name, "/AC") != 0) result = E_INVALIDARG;
    else if (MakeFolders(base) != 0) result = E_FAIL;
    else if (mkdir(profile, 0700) != 0) result = errno == EEXIST ? HRESULT_ALREADY_EXISTS : E_FAIL;
    else if (mkdir(folder, 0700) != 0) result = E_FAIL;
    else if (!(*sid = Sid(name))) result = E_OUTOFMEMORY;
    free(name);
    return result;
}

int DeriveAppContainerSidFromAppContainerName(const uint16_t *nameText, void **sid)
{
    char *name = Name(nameText);
    *sid = NULL;
    if (!name) return E_INVALIDARG;
    *sid = Sid(name);
    free(name);
    return *sid ? S_OK : E_OUTOFMEMORY;
}

static int RemoveEntry(const char *path, const struct stat *status, int kind, struct FTW *walk)
{
    (void)status; (void)kind; (void)walk;
    return remove(path);
}

/* Removes the profile folder with everything in it; a profile that does not exist is already gone. */
int DeleteAppContainerProfile(const uint16_t *nameText)
{
    char profile[PATH_SIZE];
    struct stat status;
    char *name = Name(nameText);
    if (!name) return E_INVALIDARG;
    int fits = Path(profile, name, "") == 0;
    free(name);
    if (!fits) return E_INVALIDARG;
    if (lstat(profile, &status) != 0) return errno == ENOENT ? S_OK : E_FAIL;
    return nftw(profile, RemoveEntry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? S_OK : E_FAIL;
}

/* The container folder of the profile whose name gives this SID. */
int GetAppContainerFolderPath(const uint16_t *sidText, uint16_t **folder)
{
    char base[PATH_SIZE], path[PATH_SIZE], text[128];
    char *wanted = sidText ? Utf8(sidText) : NULL;
    int result = HRESULT_NOT_FOUND;
    *folder = NULL;
    if (!wanted) return E_INVALIDARG;
    DIR *profiles = Path(base, NULL, "") == 0 ? opendir(base) : NULL;
    for (struct dirent *entry; profiles && (entry = readdir(profiles)); ) {
        if (entry->d_name[0] == '.') continue;
        SidText(entry->d_name, text, sizeof text);
        if (strcmp(text, wanted) != 0) continue;
        if (Path(path, entry->d_name, "/AC") != 0) break;
        *folder = Utf16(path);
        result = *folder ? S_OK : E_OUTOFMEMORY;
        break;
    }
    if (profiles) closedir(profiles);
    free(wanted);
    return result;
}
