/* Stand-in for kernel32.dll's LoadLibrary, which Mono's own kernel32.dll lacks, written from its
 * one caller, AllaNex.StyxCngBootstrap (CharSet.Unicode): the path arrives as zero-terminated
 * UTF-16; the file is loaded with dlopen and its handle handed back, NULL when it cannot be.
 * Syrerel.dll.config maps this one entry of kernel32.dll here.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibrary(const uint16_t *fileName)
{
    size_t n = 0;
    while (fileName[n])
        n++;
    unsigned char *path = malloc(3 * n + 1), *p = path;
    if (!path)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = fileName[i];
        if (c >= 0xD800 && c < 0xDC00 && fileName[i + 1] >= 0xDC00 && fileName[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (fileName[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    void *module = dlopen((char *)path, RTLD_NOW);
    free(path);
    return module;
}
