/*
 * Stand-in for TestStand's native framework DLL (TEFwk.dll): the folder functions that MigrationTool
 * calls through DllImport. Each hands back a BSTR as Mono reads and frees one on Linux (a malloc'd
 * block: 4-byte byte length, UTF-16 text, 2-byte terminator; the pointer given is just past the
 * length) naming a folder under TESTSTAND_ROOT (default: the home folder).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t OLECHAR;

/* Makes a BSTR of a UTF-8 path (ASCII and two-byte sequences; enough for folder names). */
static OLECHAR *MakeBstr(const char *text)
{
    size_t length = strlen(text);
    uint32_t *block = malloc(sizeof(uint32_t) + (length + 1) * sizeof(OLECHAR));
    OLECHAR *chars = (OLECHAR *)(block + 1);
    size_t count = 0;
    for (size_t i = 0; i < length; ++i)
    {
        unsigned char c = (unsigned char)text[i];
        if (c >= 0xC0 && i + 1 < length)
        {
            chars[count++] = (OLECHAR)(((c & 0x1F) << 6) | ((unsigned char)text[++i] & 0x3F));
        }
        else
        {
            chars[count++] = c;
        }
    }
    chars[count] = 0;
    *block = (uint32_t)(count * sizeof(OLECHAR));
    return chars;
}

/* Names root/folder/National Instruments/TestStand <suffix><subFolder>. */
static void MakeFolder(const char *folder, const char *directorySuffix, const char *subFolder, OLECHAR **result)
{
    const char *root = getenv("TESTSTAND_ROOT");
    char path[4096];
    if (root == NULL || *root == '\0')
    {
        root = getenv("HOME");
    }
    snprintf(path, sizeof(path), "%s/%s/National Instruments/TestStand %s%s", root ? root : "", folder, directorySuffix, subFolder);
    *result = MakeBstr(path);
}

void GetTestStandPublicDirectory(const char *directorySuffix, const char *installationVersion, int is64Bit, OLECHAR **folder)
{
    MakeFolder("Users/Public/Documents", directorySuffix, "", folder);
}

void GetTestStandCommonAppDataDirectory(const char *directorySuffix, OLECHAR **folder)
{
    MakeFolder("ProgramData", directorySuffix, "", folder);
}

void GetTestStandLocalAppDataDirectory(const char *directorySuffix, OLECHAR **folder)
{
    MakeFolder("AppData/Local", directorySuffix, "", folder);
}

void GetDefaultConfigDirectory(const char *directorySuffix, OLECHAR **folder)
{
    MakeFolder("ProgramData", directorySuffix, "/Cfg", folder);
}

void GetConfigDirectory(const char *directorySuffix, const char *installationVersion, int is64Bit, OLECHAR **folder)
{
    const char *cfgDir = getenv("TESTSTAND_CFG_DIR");
    if (cfgDir != NULL && *cfgDir != '\0')
    {
        *folder = MakeBstr(cfgDir);
    }
    else
    {
        GetDefaultConfigDirectory(directorySuffix, folder);
    }
}
