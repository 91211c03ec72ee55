/* Stand-in for the Windows API DLLs (kernel32, advapi32, crypt32) that SigUtil calls; loaded
   through the dllmap in SigUtil.dll.config. */
#include <stdio.h>

void OutputDebugString(const char *message)
{
    fprintf(stderr, "%s\n", message ? message : "");
    fflush(stderr);
}
