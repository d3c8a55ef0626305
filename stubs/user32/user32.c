/* Stand-in for Windows' user32.dll under Mono: libuser32.so with the one call the POS makes,
   SendMessageW (CueBanner's placeholder text). There is no window manager to message, so it does
   nothing and answers 0. */
#include <stdint.h>

intptr_t SendMessageW(void *window, int message, intptr_t wParam, const void *lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 0;
}
