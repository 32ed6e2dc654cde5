/*
 * Stand-in for the two functions of Windows' user32.dll that ProjectDocumentReportForm calls.
 * Mono loads it as libuser32.so. It answers as a multiline edit control scrolled to its top:
 * the first visible line and the scroll position are 0, and a line scroll succeeds.
 */
#include <stdint.h>

#define EM_LINESCROLL 0x00B6

intptr_t SendMessage(intptr_t window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    (void)window; (void)wParam; (void)lParam;
    return message == EM_LINESCROLL ? 1 : 0;
}

int GetScrollPos(intptr_t window, int bar)
{
    (void)window; (void)bar;
    return 0;
}
