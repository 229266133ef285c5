/*
 * Stand-in for Windows' user32.dll and gdi32.dll under Mono, which has neither: the functions that
 * MiniLaunch's Win32 class declares, reached through MiniLaunch.dll.config's dllmap.
 * A device context keeps the object selected into it. Bitmap.GetHbitmap gives a GDI+ image under
 * Mono, so DeleteObject frees it with libgdiplus. UpdateLayeredWindow stands for the screen's
 * compositor: it succeeds and draws nothing. No other program's windows exist here: messages are
 * answered with 0, and the window queries find no window, no parent, no process and no title.
 */
#include <stdint.h>
#include <stdlib.h>

extern int GdipDisposeImage(void *image);

typedef struct { void *selected; } DC;
typedef int (*WindowEnumProc)(void *hwnd, void *lparam);

static DC screen_dc;
static int desktop_window;

void *GetDC(void *hwnd) { return &screen_dc; }
int ReleaseDC(void *hwnd, void *hdc) { return 1; }
void *CreateCompatibleDC(void *hdc) { return calloc(1, sizeof(DC)); }
int DeleteDC(void *hdc) { free(hdc); return 1; }

void *SelectObject(void *hdc, void *object)
{
    DC *dc = hdc;
    void *old = dc->selected;
    dc->selected = object;
    return old;
}

int DeleteObject(void *object) { return GdipDisposeImage(object) == 0; }

int UpdateLayeredWindow(void *hwnd, void *hdc_dst, void *ppt_dst, void *psize, void *hdc_src,
                        void *ppt_src, int cr_key, void *pblend, int flags)
{
    return 1;
}

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, void *lparam) { return 0; }
int EnumWindows(WindowEnumProc proc, void *lparam) { return 1; }
void *GetParent(void *hwnd) { return NULL; }

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *process_id)
{
    *process_id = 0;
    return 0;
}

int GetWindowText(void *hwnd, char *text, int max_count)
{
    if (max_count > 0)
        text[0] = 0;
    return 0;
}

/* The previous parent of a top-level window is the desktop. */
void *SetParent(void *child, void *new_parent) { return &desktop_window; }
int MoveWindow(void *hwnd, int x, int y, int width, int height, int repaint) { return 1; }
