/*
 * Stand-in for Windows Installer (msi.dll): the three calls that 002_Setup makes, for running Setup.exe under Mono.
 * State lives in plain files under the folder named by MSI_STUB_DIR (default ~/.msi-stub):
 *   products/<ProductCode>  first line: the product's VersionString
 *   patches/<PatchCode>     first line: the product code the patch was applied to
 * A patch package is a text file of KEY=VALUE lines naming PatchCode and TargetProductCode; a line
 * ScheduleReboot=1 makes the applied patch ask for a reboot (files in use), as the installer's code 3010.
 * Strings are UTF-8, as Mono marshals them.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_MORE_DATA 234u
#define ERROR_UNKNOWN_PRODUCT 1605u
#define ERROR_UNKNOWN_PROPERTY 1608u
#define ERROR_PATCH_PACKAGE_OPEN_FAILED 1635u
#define ERROR_PATCH_PACKAGE_INVALID 1636u
#define ERROR_PATCH_TARGET_NOT_FOUND 1642u
#define ERROR_SUCCESS_REBOOT_REQUIRED 3010u

static void state_path(char *out, size_t size, const char *kind, const char *code)
{
    const char *dir = getenv("MSI_STUB_DIR");
    if (dir && *dir)
        snprintf(out, size, "%s/%s/%s", dir, kind, code ? code : "");
    else
        snprintf(out, size, "%s/.msi-stub/%s/%s", getenv("HOME") ? getenv("HOME") : ".", kind, code ? code : "");
}

/* Reads the first line of a file into line; returns 0 when the file can't be opened. */
static int read_first_line(const char *path, char *line, size_t size)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    if (!fgets(line, (int)size, f))
        line[0] = '\0';
    fclose(f);
    line[strcspn(line, "\r\n")] = '\0';
    return 1;
}

unsigned int MsiGetProductInfo(const char *product, const char *property, char *value, unsigned int *len)
{
    char path[4096], version[256];
    size_t need;
    if (!product || !property)
        return ERROR_INVALID_PARAMETER;
    state_path(path, sizeof path, "products", product);
    if (!read_first_line(path, version, sizeof version))
        return ERROR_UNKNOWN_PRODUCT;
    if (strcmp(property, "VersionString") != 0)
        return ERROR_UNKNOWN_PROPERTY;
    need = strlen(version);
    if (!len)
        return value ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    if (!value) {
        *len = (unsigned int)need;
        return ERROR_SUCCESS;
    }
    if (*len <= need) {
        /* the installer's rule: the buffer must hold the terminator too; report the length needed */
        *len = (unsigned int)need;
        return ERROR_MORE_DATA;
    }
    memcpy(value, version, need + 1);
    *len = (unsigned int)need;
    return ERROR_SUCCESS;
}

unsigned int MsiGetPatchInfo(const char *patch, const char *attribute, char *value, unsigned int *len)
{
    char path[4096], target[256];
    (void)attribute;
    (void)value;
    (void)len;
    if (!patch)
        return ERROR_INVALID_PARAMETER;
    state_path(path, sizeof path, "patches", patch);
    return read_first_line(path, target, sizeof target) ? ERROR_SUCCESS : ERROR_UNKNOWN_PRODUCT;
}

unsigned int MsiApplyPatch(const char *patchPackage, const char *installPackage, int installType, const char *commandLine)
{
    char line[1024], patchCode[256] = "", targetCode[256] = "", path[4096], version[256];
    int reboot = 0;
    FILE *f;
    (void)installPackage;
    (void)installType;
    (void)commandLine;
    if (!patchPackage || !(f = fopen(patchPackage, "r")))
        return ERROR_PATCH_PACKAGE_OPEN_FAILED;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (strncmp(line, "PatchCode=", 10) == 0)
            snprintf(patchCode, sizeof patchCode, "%.255s", line + 10);
        else if (strncmp(line, "TargetProductCode=", 18) == 0)
            snprintf(targetCode, sizeof targetCode, "%.255s", line + 18);
        else if (strcmp(line, "ScheduleReboot=1") == 0)
            reboot = 1;
    }
    fclose(f);
    if (!patchCode[0] || !targetCode[0])
        return ERROR_PATCH_PACKAGE_INVALID;
    state_path(path, sizeof path, "products", targetCode);
    if (!read_first_line(path, version, sizeof version))
        return ERROR_PATCH_TARGET_NOT_FOUND;
    state_path(path, sizeof path, "patches", "");
    if (mkdir(path, 0755) != 0 && errno != EEXIST)
        return ERROR_PATCH_PACKAGE_OPEN_FAILED;
    state_path(path, sizeof path, "patches", patchCode);
    if (!(f = fopen(path, "w")))
        return ERROR_PATCH_PACKAGE_OPEN_FAILED;
    fprintf(f, "%s\n", targetCode);
    fclose(f);
    return reboot ? ERROR_SUCCESS_REBOOT_REQUIRED : ERROR_SUCCESS;
}
