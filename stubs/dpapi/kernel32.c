/* Stand-in for Windows Kernel32.dll LocalFree, built as libKernel32.so: frees what the DPAPI
 * stand-in (dpapi.c) allocated with malloc. */
#include <stdlib.h>

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
