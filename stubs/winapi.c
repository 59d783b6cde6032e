/*
 * Stand-in for the parts of kernel32.dll and advapi32.dll that FactoryTalk2Nimbus calls, for
 * running it under Mono on Linux (App.config maps the DLL names to this library).
 *
 * kernel32: GetPrivateProfileStringW and GetPrivateProfileIntW read a real INI file;
 * GetModuleFileName gives the path of the running program.
 * advapi32: a plain stand-in for the Service Control Manager. It keeps the installed services
 * as lines "name<TAB>display name<TAB>path<TAB>description" in the file that the environment
 * variable SCM_STUB_FILE names (default /tmp/scm-stub-services.txt). Handles are small numbers:
 * 1 is the manager, 2 and up are open services.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

/* ---- kernel32 ---- */

static size_t convert(const char *to, const char *from, const void *in, size_t inlen, void *out, size_t outlen)
{
    iconv_t cd = iconv_open(to, from);
    char *ip = (char *)in, *op = out;
    size_t left = outlen;
    iconv(cd, &ip, &inlen, &op, &left);
    iconv_close(cd);
    return outlen - left;
}

static void to_utf8(const uint16_t *s, char *out, size_t outlen)
{
    size_t n = 0;
    while (s[n]) n++;
    out[convert("UTF-8", "UTF-16LE", s, n * 2, out, outlen - 1)] = 0;
}

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t') s++;
    end = s + strlen(s);
    while (end > s && strchr(" \t\r\n", end[-1])) end--;
    *end = 0;
    return s;
}

/* Finds key in [section] of file; copies its value to value and returns 1, or returns 0. */
static int read_ini(const uint16_t *section, const uint16_t *key, const uint16_t *file, char *value, size_t size)
{
    char sect[256], k[256], path[4096], line[4096], *p, *eq;
    int in_section = 0, found = 0;
    FILE *f;
    to_utf8(section, sect, sizeof sect);
    to_utf8(key, k, sizeof k);
    to_utf8(file, path, sizeof path);
    if (!(f = fopen(path, "r"))) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        p = trim(line);
        if (*p == '[') {
            if ((eq = strchr(p, ']'))) *eq = 0;
            in_section = strcasecmp(trim(p + 1), sect) == 0;
        } else if (in_section && (eq = strchr(p, '='))) {
            *eq = 0;
            if (strcasecmp(trim(p), k) == 0) {
                snprintf(value, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

int GetPrivateProfileStringW(const uint16_t *lpAppName, const uint16_t *lpKeyName, const uint16_t *lpDefault,
                             uint16_t *lpReturnedString, int nSize, const uint16_t *lpFileName)
{
    static const uint16_t empty[1] = {0};
    char value[4096];
    size_t n;
    if (nSize <= 0) return 0;
    if (!read_ini(lpAppName, lpKeyName, lpFileName, value, sizeof value))
        to_utf8(lpDefault ? lpDefault : empty, value, sizeof value);
    n = convert("UTF-16LE", "UTF-8", value, strlen(value), lpReturnedString, (size_t)(nSize - 1) * 2) / 2;
    lpReturnedString[n] = 0;
    return (int)n;
}

int GetPrivateProfileIntW(const uint16_t *lpAppName, const uint16_t *lpKeyName, int nDefault, const uint16_t *lpFileName)
{
    char value[4096];
    if (!read_ini(lpAppName, lpKeyName, lpFileName, value, sizeof value)) return nDefault;
    return (int)strtol(value, NULL, 10);
}

/* Under Mono the running program is the .exe that mono was given, else the process itself. */
int GetModuleFileName(int hModule, char *lpFilename, int nSize)
{
    char cmdline[8192], path[4096] = "", *arg;
    size_t len = 0;
    FILE *f = fopen("/proc/self/cmdline", "r");
    ssize_t n;
    if (f) {
        len = fread(cmdline, 1, sizeof cmdline - 1, f);
        fclose(f);
    }
    cmdline[len] = 0;
    for (arg = cmdline; arg < cmdline + len; arg += strlen(arg) + 1) {
        size_t l = strlen(arg);
        if (l > 4 && strcasecmp(arg + l - 4, ".exe") == 0 && realpath(arg, path)) break;
        path[0] = 0;
    }
    if (!path[0] && (n = readlink("/proc/self/exe", path, sizeof path - 1)) > 0) path[n] = 0;
    if (nSize <= 0) return 0;
    snprintf(lpFilename, (size_t)nSize, "%s", path);
    return (int)strlen(lpFilename);
}

/* ---- advapi32 ---- */

#define SCM_HANDLE ((void *)1)
#define MAX_OPEN 32

static char open_services[MAX_OPEN][256];

static const char *services_file(void)
{
    const char *file = getenv("SCM_STUB_FILE");
    return file && *file ? file : "/tmp/scm-stub-services.txt";
}

/* Is the line's first field (up to a tab) the service name? */
static int is_service(const char *line, const char *name)
{
    size_t l = strlen(name);
    return strncasecmp(line, name, l) == 0 && line[l] == '\t';
}

static int is_installed(const char *name)
{
    char line[8192];
    int found = 0;
    FILE *f = fopen(services_file(), "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) found = is_service(line, name);
    fclose(f);
    return found;
}

/* Rewrites the file: the service's line is dropped, or its description is replaced. */
static int rewrite(const char *name, const char *description, int drop)
{
    char line[8192], *text = NULL, *field;
    size_t size = 0;
    int found = 0, i;
    FILE *out, *f = fopen(services_file(), "r");
    if (!f) return 0;
    out = open_memstream(&text, &size);
    while (fgets(line, sizeof line, f)) {
        if (!is_service(line, name)) {
            fputs(line, out);
            continue;
        }
        found = 1;
        if (drop) continue;
        for (field = line, i = 0; i < 3 && (field = strchr(field, '\t')); i++) field++;
        if (field) fprintf(out, "%.*s%s\n", (int)(field - line), line, description);
    }
    fclose(f);
    fclose(out);
    if (found && (f = fopen(services_file(), "w"))) {
        fwrite(text, 1, size, f);
        fclose(f);
    }
    free(text);
    return found;
}

static void *open_handle(const char *name)
{
    int i;
    for (i = 0; i < MAX_OPEN; i++)
        if (!open_services[i][0]) {
            snprintf(open_services[i], sizeof open_services[i], "%s", name);
            return (void *)(intptr_t)(i + 2);
        }
    return NULL;
}

static const char *handle_name(void *handle)
{
    intptr_t i = (intptr_t)handle - 2;
    return i >= 0 && i < MAX_OPEN && open_services[i][0] ? open_services[i] : NULL;
}

void *OpenSCManager(const char *lpMachineName, const char *lpDatabaseName, int dwDesiredAccess)
{
    return SCM_HANDLE;
}

void *CreateService(void *hSCManager, const char *lpServiceName, const char *lpDisplayName, int dwDesiredAccess,
                    int dwServiceType, int dwStartType, int dwErrorControl, const char *lpBinaryPathName,
                    const char *lpLoadOrderGroup, int lpdwTagId, const char *lpDependencies,
                    const char *lpServiceStartName, const char *lpPassword)
{
    FILE *f;
    if (hSCManager != SCM_HANDLE || !lpServiceName || is_installed(lpServiceName)) return NULL;
    if (!(f = fopen(services_file(), "a"))) return NULL;
    fprintf(f, "%s\t%s\t%s\t\n", lpServiceName, lpDisplayName ? lpDisplayName : "", lpBinaryPathName ? lpBinaryPathName : "");
    fclose(f);
    return open_handle(lpServiceName);
}

typedef struct { const char *lpDescription; } SERVICE_DESCRIPTION;

int ChangeServiceConfig2(void *hService, int dwInfoLevel, SERVICE_DESCRIPTION *lpInfo)
{
    const char *name = handle_name(hService);
    if (!name || dwInfoLevel != 1 || !lpInfo) return 0;
    return rewrite(name, lpInfo->lpDescription ? lpInfo->lpDescription : "", 0);
}

void *OpenService(void *hSCManager, const char *lpServiceName, int dwDesiredAccess)
{
    if (hSCManager != SCM_HANDLE || !lpServiceName || !is_installed(lpServiceName)) return NULL;
    return open_handle(lpServiceName);
}

int DeleteService(void *hService)
{
    const char *name = handle_name(hService);
    return name ? rewrite(name, NULL, 1) : 0;
}

void CloseServiceHandle(void *hSCObject)
{
    const char *name = handle_name(hSCObject);
    if (name) open_services[(intptr_t)hSCObject - 2][0] = 0;
}
