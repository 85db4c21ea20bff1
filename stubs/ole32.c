/* Stand-in for ole32.dll (the call of BrowseForFolderDialog): CoTaskMemFree frees the PIDLs of
 * shell32.c, which are memory from malloc. */
#include <stdlib.h>

void CoTaskMemFree(void *p)
{
    free(p);
}
