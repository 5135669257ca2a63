/* Stand-in for kernel32.dll's LoadLibrary, which Mono's own kernel32.dll lacks, written from its
 * one caller, AllaNex.StyxCngBootstrap (CharSet.Unicode): the path arrives as zero-terminated
 * UTF-16; the file is loaded with dlopen and its handle handed back, NULL when it cannot be.
 * Syrerel.dll.config maps this one entry of kernel32.dll here.
 */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibrary(const uint16_t *fileName)
{
    size_t n = 0;
    while (fileName[n])
        n++;
    /* A UTF-16 unit takes at most three bytes of UTF-8. */
    char *in = (char *)fileName, *path = malloc(3 * n + 1), *out = path;
    size_t inLeft = 2 * n, outLeft = 3 * n;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    void *module = NULL;

    if (path != NULL && cd != (iconv_t)-1 && iconv(cd, &in, &inLeft, &out, &outLeft) != (size_t)-1) {
        *out = '\0';
        module = dlopen(path, RTLD_NOW);
    }
    if (cd != (iconv_t)-1)
        iconv_close(cd);
    free(path);
    return module;
}
