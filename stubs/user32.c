/* Stand-in for the two calls Program.cs makes into Windows' user32.dll.
   It moves and sizes nothing: each SendMessage writes its message number and
   wParam to standard error. Mono finds it as libuser32.dll.so beside the exe. */
#include <stdio.h>
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t h, int msg, intptr_t w, intptr_t l) {
    fprintf(stderr, "SendMessage %d %ld\n", msg, (long)w);
    return 0;
}
