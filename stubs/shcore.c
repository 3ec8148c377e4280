/* Stands in for Windows' shcore.dll (built as libshcore.so, which Mono loads for "shcore.dll"):
 * GetDpiForMonitor answers with the dpi column of the monitor's line in the file that
 * libuser32.so (stubs/user32.c) reads. */
#include <stdint.h>

unsigned StubMonitorDpi(void *h);

int GetDpiForMonitor(void *h, int type, uint32_t *dpiX, uint32_t *dpiY) {
    unsigned dpi = StubMonitorDpi(h);
    if (!dpi) return (int)0x80070057;   /* E_INVALIDARG */
    *dpiX = *dpiY = dpi;
    return 0;
}
