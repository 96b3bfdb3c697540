/* Stand-in for Windows' ole32.dll: CoTaskMemFree frees the buffers that the
 * credential prompt stand-in (credui.c) hands out. */
#include <stdlib.h>

void CoTaskMemFree(void *p) { free(p); }
