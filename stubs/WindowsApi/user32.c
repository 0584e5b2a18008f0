/* Stand-in for the Windows user32.dll calls the plug-in makes (built as libuser32.so, which Mono
   finds for DllImport("user32.dll")). This machine has no Windows desktop: there is no foreground
   window, no window under any point, and no cursor image to destroy. */
#include <stdint.h>
#include <stddef.h>

typedef struct { int32_t x, y; } POINT;

static void *current_cursor;

void *GetForegroundWindow(void) { return NULL; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    (void)window;
    if (process_id) *process_id = 0;
    return 0;
}

int32_t GetCursorPos(POINT *point)
{
    if (point) point->x = point->y = 0;
    return 0;
}

void *WindowFromPoint(POINT point) { (void)point; return NULL; }

int32_t IsChild(void *parent, void *window) { (void)parent; (void)window; return 0; }

void *SetCursor(void *cursor)
{
    void *previous = current_cursor;
    current_cursor = cursor;
    return previous;
}

int32_t DestroyCursor(void *cursor) { (void)cursor; return 0; }
