/*
 * Stand-in for advapi32.dll under Mono (built as libadvapi32.so, found on LD_LIBRARY_PATH).
 * Only FreeSid, which AppContainerRunner calls for the SIDs that the userenv stand-in allocates
 * with malloc.
 */
#include <stdlib.h>

void *FreeSid(void *sid)
{
    free(sid);
    return NULL;
}
