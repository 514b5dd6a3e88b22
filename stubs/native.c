/* Zastępnik wywołań Windows (user32.dll, dwmapi.dll) poza Windows: każde wywołanie
   zwraca to, co Windows przy powodzeniu, i wypisuje jedną linię na standardowe wyjście błędów. */
#include <stdio.h>

typedef struct
{
    unsigned int cbSize;
    void *hwnd;
    unsigned int dwFlags, uCount, dwTimeout;
} FLASHWINFO;

int FlashWindowEx(FLASHWINFO *f)
{
    fprintf(stderr, "FlashWindowEx %p\n", f->hwnd);
    return 1;
}

void *GetForegroundWindow(void)
{
    fprintf(stderr, "GetForegroundWindow\n");
    return 0;
}

int SetForegroundWindow(void *hwnd)
{
    fprintf(stderr, "SetForegroundWindow %p\n", hwnd);
    return 1;
}

int DwmSetWindowAttribute(void *hwnd, int attr, const int *value, int size)
{
    fprintf(stderr, "DwmSetWindowAttribute %d %d\n", attr, *value);
    return 0;
}
