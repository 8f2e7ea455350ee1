/*
 * Stand-in for user32.dll under Mono (built as libuser32.so, found on LD_LIBRARY_PATH).
 * Only what LocalOCR reaches: AuthorCredit asks SystemParametersInfo for the client-area
 * animation setting. There is no such setting here, so the call reports that it cannot be
 * read (returns 0) and AuthorCredit keeps its own fallback (animation on).
 */
int SystemParametersInfo(unsigned int action, unsigned int parameter, int *value, unsigned int flags)
{
    (void)action; (void)parameter; (void)value; (void)flags;
    return 0;
}
