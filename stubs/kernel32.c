/* Stand-in for kernel32's GetCurrentPackageFullName, which tells a Windows process its package
 * identity. The Store helper's build makes it into libkernel32.so, and its config maps kernel32.dll to
 * that library under Mono. The package full name comes from STORE_STUB_PACKAGE; unset or empty means
 * the process has no package identity. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define APPMODEL_ERROR_NO_PACKAGE 15700

int32_t GetCurrentPackageFullName(uint32_t *packageFullNameLength, uint16_t *packageFullName)
{
    const char *name = getenv("STORE_STUB_PACKAGE");
    if (name == NULL || name[0] == '\0') return APPMODEL_ERROR_NO_PACKAGE;

    /* The name is converted to UTF-16, which never needs more units than the UTF-8 has bytes. */
    size_t inLeft = strlen(name), outLeft = (inLeft + 1) * sizeof(uint16_t);
    uint16_t *wide = malloc(outLeft);
    char *in = (char *)name, *out = (char *)wide;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    uint32_t needed = (uint32_t)((out - (char *)wide) / sizeof(uint16_t)) + 1;
    wide[needed - 1] = 0;

    int32_t rc = ERROR_SUCCESS;
    /* A null or too small buffer gets the length needed, terminator included. */
    if (packageFullName == NULL || *packageFullNameLength < needed)
        rc = ERROR_INSUFFICIENT_BUFFER;
    else
        memcpy(packageFullName, wide, needed * sizeof(uint16_t));
    *packageFullNameLength = needed;
    free(wide);
    return rc;
}
