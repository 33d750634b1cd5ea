/* Stand-in for Windows' user32.dll, for the tests on Linux; not Windows' code.
 * SendInput types nothing: it records what the focused app would receive. Each key press (not
 * release) is appended as one UTF-16LE code unit to the file named by USER32_STUB_LOG.
 * Built by tests/WifiScannerReceiver.Tests.csproj as user32.dll.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_UNICODE 0x0004

typedef struct {
    uint16_t wVk;
    uint16_t wScan;
    uint32_t dwFlags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} KEYBDINPUT;

typedef struct {
    int32_t dx;
    int32_t dy;
    uint32_t mouseData;
    uint32_t dwFlags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} MOUSEINPUT;

typedef struct {
    uint32_t type;
    union {
        KEYBDINPUT ki;
        MOUSEINPUT mi; /* the largest member: it sets INPUT's size */
    } u;
} INPUT;

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT))
        return 0; /* as Windows does when the caller's INPUT has the wrong size */

    const char *path = getenv("USER32_STUB_LOG");
    FILE *log = path ? fopen(path, "ab") : NULL;
    for (uint32_t i = 0; i < count; i++) {
        const KEYBDINPUT *key = &inputs[i].u.ki;
        if (inputs[i].type != INPUT_KEYBOARD || (key->dwFlags & KEYEVENTF_KEYUP))
            continue;
        /* A Unicode press gives its character; for Enter and Tab the virtual-key code is the
         * character that the app receives. */
        uint16_t unit = (key->dwFlags & KEYEVENTF_UNICODE) ? key->wScan : key->wVk;
        if (log)
            fwrite(&unit, sizeof unit, 1, log);
    }
    if (log)
        fclose(log);
    return count;
}
