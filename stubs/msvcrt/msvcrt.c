/* Stand-in for msvcrt.dll, Microsoft's C runtime, which Linux does not have. It holds only the
 * two functions NativeMethods imports from it, on top of the C library's posix_memalign and free.
 * src/Security.csproj compiles it into libmsvcrt.dll.so, a name .NET tries for "msvcrt.dll". */
#include <stdlib.h>

/* Size first, alignment (a power of two) second; null on failure. */
void *_aligned_malloc(size_t size, size_t alignment)
{
    void *p;

    if (alignment < sizeof(void *))
        alignment = sizeof(void *);
    if (posix_memalign(&p, alignment, size) != 0)
        return NULL;
    return p;
}

void _aligned_free(void *p)
{
    free(p);
}
