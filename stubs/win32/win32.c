/*
 * Stand-in for the Windows DLL exports that ClearRemote P/Invokes (user32, gdi32, kernel32,
 * advapi32, wtsapi32, userenv), for running under Mono on Linux with an X display (Xvfb).
 * ClearRemote.exe.config maps those DLL names here (dllmap, os="!windows").
 * Real work over X: screen capture (GetDC/CreateDIBSection/BitBlt copy the root window into the
 * DIB's BGRA buffer), the pointer (GetCursorPos/GetCursorInfo), input (SendInput through XTest),
 * the clipboard sequence number (XFixes selection changes on CLIPBOARD), the foreground window.
 * Files: free space (statvfs), FindFirstFileW (lstat), the volume path (mount point).
 * What has no X counterpart (low-level hooks, delayed clipboard rendering, window messages
 * between processes, sessions, tokens) answers plainly: a failure the code already handles, or
 * a fixed session id / token handle.
 * Errors for SetLastError are left in errno (Mono reads errno there), as Win32 error codes.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xlibint.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef int WINBOOL;
typedef uint16_t WCHAR;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_INSUFFICIENT_BUFFER 122

/* ---------------------------------------------------------------- X connection */

static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int fixes_event = -1;      /* XFixes event base, -1 while not watching the clipboard */
static unsigned int clip_seq = 1;

static XErrorHandler next_handler;

/* An X error on this library's connection (say, a window that went away meanwhile) fails only
 * that call; errors on other connections go on to the handler that was there before. */
static int on_x_error(Display *d, XErrorEvent *e)
{
	if (d == dpy) return 0;
	return next_handler ? next_handler(d, e) : 0;
}

/* Called with xlock held. */
static Display *x(void)
{
	if (!dpy) {
		dpy = XOpenDisplay(NULL);
		if (dpy) next_handler = XSetErrorHandler(on_x_error);
	}
	return dpy;
}

/* ---------------------------------------------------------------- UTF-16 <-> UTF-8 */

static char *utf8_of(const WCHAR *s)
{
	size_t n = 0;
	while (s[n]) n++;
	char *out = malloc(n * 3 + 1), *o = out;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *o++ = c;
		else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
		else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
		else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
	}
	*o = 0;
	return out;
}

/* Writes s into out (room for size units, NUL included); returns the units written or -1. */
static int utf16_into(const char *s, WCHAR *out, int size)
{
	int n = 0;
	const unsigned char *p = (const unsigned char *)s;
	while (*p) {
		uint32_t c = *p++;
		if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 63) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
		else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
		else if (c >= 0xC0) { c = (c & 31) << 6; c |= *p++ & 63; }
		if (n + (c >= 0x10000 ? 2 : 1) >= size) return -1;
		if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
		else out[n++] = c;
	}
	out[n] = 0;
	return n;
}

/* ---------------------------------------------------------------- gdi32: DCs, DIB, BitBlt */

typedef struct {
	int biSize, biWidth, biHeight;
	short biPlanes, biBitCount;
	int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

typedef struct { int magic; int width, height, topdown; uint8_t *bits; } Bitmap;
typedef struct { int magic; int screen; Bitmap *selected; } DC;
#define BMP_MAGIC 0x424D5031
#define DC_MAGIC 0x44433031

static Bitmap stock_bitmap = { BMP_MAGIC, 1, 1, 1, NULL };   /* what a new memory DC holds */

static DC *new_dc(int screen)
{
	DC *dc = calloc(1, sizeof(DC));
	dc->magic = DC_MAGIC;
	dc->screen = screen;
	dc->selected = screen ? NULL : &stock_bitmap;
	return dc;
}

EXPORT void *GetDC(void *hwnd) { (void)hwnd; return new_dc(1); }

EXPORT int ReleaseDC(void *hwnd, void *hdc)
{
	(void)hwnd;
	DC *dc = hdc;
	if (!dc || dc->magic != DC_MAGIC) return 0;
	dc->magic = 0;
	free(dc);
	return 1;
}

EXPORT void *CreateCompatibleDC(void *hdc) { (void)hdc; return new_dc(0); }

EXPORT WINBOOL DeleteDC(void *hdc) { return ReleaseDC(NULL, hdc); }

EXPORT void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bmi, unsigned usage, void **bits,
	void *section, unsigned offset)
{
	(void)hdc; (void)usage; (void)section; (void)offset;
	if (bits) *bits = NULL;
	if (!bmi || bmi->biBitCount != 32 || bmi->biCompression != 0 || bmi->biWidth <= 0 || bmi->biHeight == 0)
		return NULL;
	Bitmap *b = calloc(1, sizeof(Bitmap));
	b->magic = BMP_MAGIC;
	b->width = bmi->biWidth;
	b->height = abs(bmi->biHeight);
	b->topdown = bmi->biHeight < 0;
	b->bits = calloc((size_t)b->width * b->height, 4);
	if (!b->bits) { free(b); return NULL; }
	if (bits) *bits = b->bits;
	return b;
}

EXPORT void *SelectObject(void *hdc, void *obj)
{
	DC *dc = hdc;
	Bitmap *b = obj;
	if (!dc || dc->magic != DC_MAGIC || !b || b->magic != BMP_MAGIC) return NULL;
	Bitmap *old = dc->selected;
	dc->selected = b;
	return old;
}

EXPORT WINBOOL DeleteObject(void *obj)
{
	Bitmap *b = obj;
	if (!b || b->magic != BMP_MAGIC) return 0;
	if (b == &stock_bitmap) return 1;
	b->magic = 0;
	free(b->bits);
	free(b);
	return 1;
}

/* Copies the root window's pixels (virtual-screen coordinates) into the memory DC's DIB. Parts
 * outside the X screen come out black. Only SRCCOPY from the screen DC is done. */
EXPORT WINBOOL BitBlt(void *hdcDest, int x0, int y0, int cx, int cy, void *hdcSrc, int sx, int sy, int rop)
{
	DC *d = hdcDest, *s = hdcSrc;
	(void)rop;
	if (!d || d->magic != DC_MAGIC || !s || s->magic != DC_MAGIC || !s->screen) return 0;
	Bitmap *b = d->selected;
	if (!b || !b->bits || cx <= 0 || cy <= 0) return 0;
	if (x0 < 0 || y0 < 0 || x0 + cx > b->width || y0 + cy > b->height) return 0;

	WINBOOL ok = 0;
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp) {
		int sw = DisplayWidth(dp, DefaultScreen(dp)), sh = DisplayHeight(dp, DefaultScreen(dp));
		/* the part of the asked rectangle that lies on the X screen */
		int ax = sx < 0 ? 0 : sx, ay = sy < 0 ? 0 : sy;
		int bx = sx + cx > sw ? sw : sx + cx, by = sy + cy > sh ? sh : sy + cy;
		for (int row = 0; row < cy; row++) {
			int r = b->topdown ? y0 + row : b->height - 1 - (y0 + row);
			uint32_t *dst = (uint32_t *)(b->bits + ((size_t)r * b->width + x0) * 4);
			for (int i = 0; i < cx; i++) dst[i] = 0xFF000000;
		}
		ok = 1;
		if (bx > ax && by > ay) {
			XImage *img = XGetImage(dp, DefaultRootWindow(dp), ax, ay, bx - ax, by - ay, AllPlanes, ZPixmap);
			if (!img) ok = 0;
			else {
				for (int iy = 0; iy < img->height; iy++) {
					int row = ay - sy + iy;
					int r = b->topdown ? y0 + row : b->height - 1 - (y0 + row);
					uint32_t *dst = (uint32_t *)(b->bits + ((size_t)r * b->width + x0 + (ax - sx)) * 4);
					/* opaque: libgdiplus reads the fourth byte as alpha even in 32bppRgb */
					if (img->bits_per_pixel == 32 && img->byte_order == LSBFirst) {
						const uint32_t *src = (const uint32_t *)(img->data + (size_t)iy * img->bytes_per_line);
						for (int ix = 0; ix < img->width; ix++) dst[ix] = src[ix] | 0xFF000000;
					} else
						for (int ix = 0; ix < img->width; ix++) dst[ix] = (uint32_t)XGetPixel(img, ix, iy) | 0xFF000000;
				}
				XDestroyImage(img);
			}
		}
	}
	pthread_mutex_unlock(&xlock);
	return ok;
}

/* ---------------------------------------------------------------- user32: pointer and cursor */

typedef struct { int x, y; } POINT;
typedef struct { int cbSize; int flags; void *hCursor; POINT pt; } CURSORINFO;
#define IDC_ARROW 32512

static WINBOOL pointer(int *px, int *py)
{
	WINBOOL ok = 0;
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp) {
		Window root, child;
		int wx, wy;
		unsigned mask;
		ok = XQueryPointer(dp, DefaultRootWindow(dp), &root, &child, px, py, &wx, &wy, &mask) ? 1 : 0;
	}
	pthread_mutex_unlock(&xlock);
	return ok;
}

EXPORT WINBOOL GetCursorPos(POINT *p) { return pointer(&p->x, &p->y); }

/* The stock cursors have fixed handles; X does not tell which one is shown, so it is the arrow. */
EXPORT void *LoadCursor(void *hinst, intptr_t id) { (void)hinst; return (void *)(0x10000 + id); }

EXPORT void *GetCursor(void) { return LoadCursor(NULL, IDC_ARROW); }

EXPORT WINBOOL GetCursorInfo(CURSORINFO *ci)
{
	if (!ci || !pointer(&ci->pt.x, &ci->pt.y)) return 0;
	ci->flags = 1;   /* CURSOR_SHOWING */
	ci->hCursor = GetCursor();
	return 1;
}

/* ---------------------------------------------------------------- user32: windows */

/* The top-level window holding the X focus; when the focus follows the pointer (no window
 * manager), the top-level window under the pointer. Mono's WinForms gives a Form the handle of
 * that top-level window's inner (client) window, so that one is returned. */
EXPORT void *GetForegroundWindow(void)
{
	Window result = 0;
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp) {
		Window root = DefaultRootWindow(dp), w, r, parent, child, *kids;
		int rev, a, b, c, d;
		unsigned n, mask;
		XGetInputFocus(dp, &w, &rev);
		if (w == None || w == PointerRoot)
			w = XQueryPointer(dp, root, &r, &child, &a, &b, &c, &d, &mask) ? child : None;
		/* climb to the child of the root */
		while (w && w != root && XQueryTree(dp, w, &r, &parent, &kids, &n)) {
			if (kids) XFree(kids);
			if (parent == root) break;
			w = parent;
		}
		if (w && w != root && XQueryTree(dp, w, &r, &parent, &kids, &n)) {
			result = n > 0 ? kids[0] : w;
			if (kids) XFree(kids);
		}
	}
	pthread_mutex_unlock(&xlock);
	return (void *)result;
}

/* Raises the top-level window that holds hwnd. */
EXPORT WINBOOL SetForegroundWindow(void *hwnd)
{
	WINBOOL ok = 0;
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp && hwnd) {
		Window root = DefaultRootWindow(dp), w = (Window)hwnd, r, parent, *kids;
		unsigned n;
		while (XQueryTree(dp, w, &r, &parent, &kids, &n)) {
			if (kids) XFree(kids);
			if (parent == root || parent == 0) break;
			w = parent;
		}
		XRaiseWindow(dp, w);
		XFlush(dp);
		ok = 1;
	}
	pthread_mutex_unlock(&xlock);
	return ok;
}

/* The process of the X client that made the window, from the server (X-Resource extension,
 * XResQueryClientIds with the PID mask; Xlib has no wrapper without libXRes). 0 when unknown. */
static unsigned client_pid(Display *dp, Window w)
{
	int major, ev, err;
	unsigned pid = 0;
	if (!XQueryExtension(dp, "X-Resource", &major, &ev, &err)) return 0;
	LockDisplay(dp);
	CARD32 *req = _XGetRequest(dp, major, 16);
	((CARD8 *)req)[1] = 4;          /* X_XResQueryClientIds */
	req[1] = 1;                     /* one spec: */
	req[2] = w;                     /*   the client owning this resource */
	req[3] = 2;                     /*   XRES_CLIENT_ID_PID_MASK */
	xGenericReply rep;
	if (_XReply(dp, (xReply *)&rep, 0, xFalse) && rep.length > 0) {
		CARD32 *ids = rep.length < 1024 ? malloc(rep.length * 4) : NULL;
		if (!ids) _XEatDataWords(dp, rep.length);
		else {
			_XRead(dp, (char *)ids, rep.length * 4);
			/* each id: client, mask, value length in bytes, value */
			for (unsigned i = 0, n = 0; n < rep.data00 && i + 3 <= rep.length; n++) {
				if (ids[i + 1] == 2 && ids[i + 2] == 4 && i + 4 <= rep.length) pid = ids[i + 3];
				i += 3 + ids[i + 2] / 4;
			}
			free(ids);
		}
	}
	UnlockDisplay(dp);
	SyncHandle();
	return pid;
}

EXPORT unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
	unsigned found = 0;
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp && hwnd) found = client_pid(dp, (Window)hwnd);
	pthread_mutex_unlock(&xlock);
	if (pid) *pid = found;
	return found;   /* the process stands for its thread */
}

EXPORT WINBOOL AttachThreadInput(unsigned a, unsigned b, WINBOOL attach) { (void)a; (void)b; (void)attach; return 0; }

/* ---------------------------------------------------------------- user32: input (XTest) */

typedef struct { int dx, dy; unsigned mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; unsigned dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { unsigned type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define MOUSEEVENTF_MOVE 0x1
#define MOUSEEVENTF_LEFTDOWN 0x2
#define MOUSEEVENTF_LEFTUP 0x4
#define MOUSEEVENTF_RIGHTDOWN 0x8
#define MOUSEEVENTF_RIGHTUP 0x10
#define MOUSEEVENTF_MIDDLEDOWN 0x20
#define MOUSEEVENTF_MIDDLEUP 0x40
#define MOUSEEVENTF_XDOWN 0x80
#define MOUSEEVENTF_XUP 0x100
#define MOUSEEVENTF_WHEEL 0x800
#define MOUSEEVENTF_HWHEEL 0x1000
#define MOUSEEVENTF_ABSOLUTE 0x8000
#define KEYEVENTF_EXTENDEDKEY 0x1
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_SCANCODE 0x8

/* Virtual-key code, set-1 scan code (0xE0xx = extended) and X keysym. */
static const struct { uint16_t vk, scan; KeySym sym; } keys[] = {
	{0x08,0x0E,XK_BackSpace},{0x09,0x0F,XK_Tab},{0x0D,0xE01C,XK_KP_Enter},{0x0D,0x1C,XK_Return},
	{0x10,0x2A,XK_Shift_L},{0x11,0xE01D,XK_Control_R},{0x11,0x1D,XK_Control_L},{0x12,0xE038,XK_Alt_R},
	{0x12,0x38,XK_Alt_L},{0x13,0x45,XK_Pause},{0x14,0x3A,XK_Caps_Lock},{0x15,0x70,XK_Hiragana_Katakana},
	{0x19,0x29,XK_Zenkaku_Hankaku},{0x1B,0x01,XK_Escape},{0x1C,0x79,XK_Henkan},{0x1D,0x7B,XK_Muhenkan},
	{0x20,0x39,XK_space},{0x21,0xE049,XK_Prior},{0x22,0xE051,XK_Next},{0x23,0xE04F,XK_End},
	{0x24,0xE047,XK_Home},{0x25,0xE04B,XK_Left},{0x26,0xE048,XK_Up},{0x27,0xE04D,XK_Right},
	{0x28,0xE050,XK_Down},{0x2C,0xE037,XK_Print},{0x2D,0xE052,XK_Insert},{0x2E,0xE053,XK_Delete},
	{0x30,0x0B,XK_0},{0x31,0x02,XK_1},{0x32,0x03,XK_2},{0x33,0x04,XK_3},{0x34,0x05,XK_4},
	{0x35,0x06,XK_5},{0x36,0x07,XK_6},{0x37,0x08,XK_7},{0x38,0x09,XK_8},{0x39,0x0A,XK_9},
	{0x41,0x1E,XK_a},{0x42,0x30,XK_b},{0x43,0x2E,XK_c},{0x44,0x20,XK_d},{0x45,0x12,XK_e},
	{0x46,0x21,XK_f},{0x47,0x22,XK_g},{0x48,0x23,XK_h},{0x49,0x17,XK_i},{0x4A,0x24,XK_j},
	{0x4B,0x25,XK_k},{0x4C,0x26,XK_l},{0x4D,0x32,XK_m},{0x4E,0x31,XK_n},{0x4F,0x18,XK_o},
	{0x50,0x19,XK_p},{0x51,0x10,XK_q},{0x52,0x13,XK_r},{0x53,0x1F,XK_s},{0x54,0x14,XK_t},
	{0x55,0x16,XK_u},{0x56,0x2F,XK_v},{0x57,0x11,XK_w},{0x58,0x2D,XK_x},{0x59,0x15,XK_y},
	{0x5A,0x2C,XK_z},{0x5B,0xE05B,XK_Super_L},{0x5C,0xE05C,XK_Super_R},{0x5D,0xE05D,XK_Menu},
	{0x60,0x52,XK_KP_0},{0x61,0x4F,XK_KP_1},{0x62,0x50,XK_KP_2},{0x63,0x51,XK_KP_3},{0x64,0x4B,XK_KP_4},
	{0x65,0x4C,XK_KP_5},{0x66,0x4D,XK_KP_6},{0x67,0x47,XK_KP_7},{0x68,0x48,XK_KP_8},{0x69,0x49,XK_KP_9},
	{0x6A,0x37,XK_KP_Multiply},{0x6B,0x4E,XK_KP_Add},{0x6D,0x4A,XK_KP_Subtract},{0x6E,0x53,XK_KP_Decimal},
	{0x6F,0xE035,XK_KP_Divide},{0x70,0x3B,XK_F1},{0x71,0x3C,XK_F2},{0x72,0x3D,XK_F3},{0x73,0x3E,XK_F4},
	{0x74,0x3F,XK_F5},{0x75,0x40,XK_F6},{0x76,0x41,XK_F7},{0x77,0x42,XK_F8},{0x78,0x43,XK_F9},
	{0x79,0x44,XK_F10},{0x7A,0x57,XK_F11},{0x7B,0x58,XK_F12},{0x90,0xE045,XK_Num_Lock},{0x91,0x46,XK_Scroll_Lock},
	{0xA0,0x2A,XK_Shift_L},{0xA1,0x36,XK_Shift_R},{0xA2,0x1D,XK_Control_L},{0xA3,0xE01D,XK_Control_R},
	{0xA4,0x38,XK_Alt_L},{0xA5,0xE038,XK_Alt_R},{0xBA,0x27,XK_semicolon},{0xBB,0x0D,XK_equal},
	{0xBC,0x33,XK_comma},{0xBD,0x0C,XK_minus},{0xBE,0x34,XK_period},{0xBF,0x35,XK_slash},
	{0xC0,0x29,XK_grave},{0xDB,0x1A,XK_bracketleft},{0xDC,0x2B,XK_backslash},{0xDD,0x1B,XK_bracketright},
	{0xDE,0x28,XK_apostrophe},{0xE2,0x56,XK_less},{0xE2,0x73,XK_backslash},
	{0xF0,0x3A,XK_Eisu_toggle},{0xF2,0x70,XK_Hiragana_Katakana},{0xF3,0x29,XK_Zenkaku_Hankaku},
	{0xF4,0x29,XK_Zenkaku_Hankaku},
};
#define NKEYS (int)(sizeof keys / sizeof keys[0])

static KeySym keysym_of_vk(unsigned vk, int extended)
{
	KeySym any = NoSymbol;
	for (int i = 0; i < NKEYS; i++) {
		if (keys[i].vk != vk) continue;
		if (((keys[i].scan & 0xE000) != 0) == (extended != 0)) return keys[i].sym;
		if (any == NoSymbol) any = keys[i].sym;
	}
	return any;
}

static unsigned vk_of_scan(unsigned scan, int extended)
{
	unsigned full = extended ? (0xE000 | scan) : scan;
	for (int i = 0; i < NKEYS; i++) if (keys[i].scan == full) return keys[i].vk;
	for (int i = 0; i < NKEYS; i++) if ((keys[i].scan & 0xFF) == (scan & 0xFF)) return keys[i].vk;
	return 0;
}

/* A keycode for sym; a keysym the keyboard map lacks is bound to a spare keycode. xlock held. */
static KeyCode keycode_of(Display *dp, KeySym sym)
{
	static KeyCode spare;
	KeyCode kc = sym == NoSymbol ? 0 : XKeysymToKeycode(dp, sym);
	if (kc || sym == NoSymbol) return kc;
	if (!spare) {
		int lo, hi, per;
		XDisplayKeycodes(dp, &lo, &hi);
		KeySym *map = XGetKeyboardMapping(dp, lo, hi - lo + 1, &per);
		for (int k = hi; k >= lo && !spare; k--) {
			int empty = 1;
			for (int j = 0; j < per; j++) if (map[(k - lo) * per + j] != NoSymbol) empty = 0;
			if (empty) spare = k;
		}
		XFree(map);
		if (!spare) return 0;
	}
	KeySym both[2] = { sym, sym };
	XChangeKeyboardMapping(dp, spare, 2, both, 1);
	XSync(dp, False);
	return spare;
}

static unsigned now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (unsigned)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static void press_button(Display *dp, unsigned button, int down)
{
	XTestFakeButtonEvent(dp, button, down, CurrentTime);
}

static int wheel_rest, hwheel_rest;   /* parts of a notch (120) left from smooth wheels */

static void wheel(Display *dp, int delta, int *rest, unsigned plus, unsigned minus)
{
	*rest += delta;
	while (*rest >= 120) { press_button(dp, plus, 1); press_button(dp, plus, 0); *rest -= 120; }
	while (*rest <= -120) { press_button(dp, minus, 1); press_button(dp, minus, 0); *rest += 120; }
}

static void mouse(Display *dp, const MOUSEINPUT *mi)
{
	unsigned f = mi->dwFlags;
	if (f & MOUSEEVENTF_MOVE) {
		if (f & MOUSEEVENTF_ABSOLUTE) {
			/* 0..65535 spans the whole X screen (the primary and the virtual desktop alike) */
			int w = DisplayWidth(dp, DefaultScreen(dp)), h = DisplayHeight(dp, DefaultScreen(dp));
			int px = (int)((int64_t)mi->dx * w / 65536), py = (int)((int64_t)mi->dy * h / 65536);
			XTestFakeMotionEvent(dp, -1, px, py, CurrentTime);
		} else XTestFakeRelativeMotionEvent(dp, mi->dx, mi->dy, CurrentTime);
	}
	if (f & MOUSEEVENTF_LEFTDOWN) press_button(dp, 1, 1);
	if (f & MOUSEEVENTF_LEFTUP) press_button(dp, 1, 0);
	if (f & MOUSEEVENTF_RIGHTDOWN) press_button(dp, 3, 1);
	if (f & MOUSEEVENTF_RIGHTUP) press_button(dp, 3, 0);
	if (f & MOUSEEVENTF_MIDDLEDOWN) press_button(dp, 2, 1);
	if (f & MOUSEEVENTF_MIDDLEUP) press_button(dp, 2, 0);
	/* XBUTTON1 (1) is back, X button 8; XBUTTON2 (2) is forward, 9 */
	if (f & MOUSEEVENTF_XDOWN) press_button(dp, mi->mouseData == 2 ? 9 : 8, 1);
	if (f & MOUSEEVENTF_XUP) press_button(dp, mi->mouseData == 2 ? 9 : 8, 0);
	if (f & MOUSEEVENTF_WHEEL) wheel(dp, (int)mi->mouseData, &wheel_rest, 4, 5);
	if (f & MOUSEEVENTF_HWHEEL) wheel(dp, (int)mi->mouseData, &hwheel_rest, 7, 6);
}

static void key(Display *dp, const KEYBDINPUT *ki)
{
	unsigned f = ki->dwFlags;
	int down = !(f & KEYEVENTF_KEYUP);
	unsigned vk = ki->wVk;
	if (f & KEYEVENTF_SCANCODE) vk = vk_of_scan(ki->wScan, f & KEYEVENTF_EXTENDEDKEY);
	KeyCode kc = keycode_of(dp, keysym_of_vk(vk, f & KEYEVENTF_EXTENDEDKEY));
	if (kc) XTestFakeKeyEvent(dp, kc, down, CurrentTime);
}

EXPORT unsigned SendInput(unsigned n, const uint8_t *inputs, int size)
{
	unsigned done = 0;
	uintptr_t extra = 0;
	if (size != (int)sizeof(INPUT)) { errno = ERROR_INVALID_PARAMETER; return 0; }
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp) {
		for (; done < n; done++) {
			const INPUT *in = (const INPUT *)(inputs + (size_t)done * size);
			if (in->type == 0) { mouse(dp, &in->u.mi); extra = in->u.mi.dwExtraInfo; }
			else if (in->type == 1) { key(dp, &in->u.ki); extra = in->u.ki.dwExtraInfo; }
		}
		/* the extra info and the time go on the root window, where every process reads them */
		long v[3] = { (long)(extra & 0xFFFFFFFF), (long)((uint64_t)extra >> 32), (long)now_ms() };
		XChangeProperty(dp, DefaultRootWindow(dp), XInternAtom(dp, "_CLEARREMOTE_INJECTED", False),
			XA_CARDINAL, 32, PropModeReplace, (unsigned char *)v, 3);
		XFlush(dp);
	} else errno = ERROR_ACCESS_DENIED;
	pthread_mutex_unlock(&xlock);
	return done;
}

/* X events carry no extra info. Input injected (by any process) in the last 100 ms stands for
 * the message being handled, so an echo of injected input is recognised. */
EXPORT void *GetMessageExtraInfo(void)
{
	uintptr_t extra = 0;
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp) {
		Atom type;
		int format;
		unsigned long count, after;
		unsigned char *data = NULL;
		if (XGetWindowProperty(dp, DefaultRootWindow(dp), XInternAtom(dp, "_CLEARREMOTE_INJECTED", False), 0, 3,
				False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data && count == 3) {
			long *v = (long *)data;
			if (now_ms() - (unsigned)v[2] < 100)
				extra = (uintptr_t)(uint32_t)v[0] | (uintptr_t)(uint64_t)(uint32_t)v[1] << 32;
		}
		if (data) XFree(data);
	}
	pthread_mutex_unlock(&xlock);
	return (void *)extra;
}

/* ---------------------------------------------------------------- user32: settings, hooks */

static int mouse_vanish = 1;   /* Windows' default: on */

EXPORT WINBOOL SystemParametersInfoW(unsigned action, unsigned param, void *pv, unsigned winini)
{
	(void)param; (void)winini;
	if (action == 0x1020 && pv) { *(int *)pv = mouse_vanish; return 1; }   /* SPI_GETMOUSEVANISH */
	if (action == 0x1021) { mouse_vanish = pv != NULL; return 1; }         /* SPI_SETMOUSEVANISH */
	errno = ERROR_INVALID_PARAMETER;
	return 0;
}

/* Low-level hooks do not exist on X: not installed. */
EXPORT void *SetWindowsHookExW(int id, void *proc, void *mod, unsigned thread)
{
	(void)id; (void)proc; (void)mod; (void)thread;
	errno = ERROR_CALL_NOT_IMPLEMENTED;
	return NULL;
}
EXPORT WINBOOL UnhookWindowsHookEx(void *hook) { (void)hook; return 0; }
EXPORT intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { (void)hook; (void)code; (void)w; (void)l; return 0; }

/* Window messages between processes have no X counterpart: a registered message gets a number
 * of its own (0xC000-0xFFFF, the same for the same name), a broadcast reaches nobody. */
EXPORT unsigned RegisterWindowMessageW(const WCHAR *name)
{
	unsigned h = 5381;
	for (; name && *name; name++) h = h * 33 + *name;
	return 0xC000 + h % 0x4000;
}
EXPORT WINBOOL PostMessage(void *hwnd, unsigned msg, intptr_t w, intptr_t l) { (void)hwnd; (void)msg; (void)w; (void)l; return 0; }
EXPORT WINBOOL ChangeWindowMessageFilter(unsigned msg, unsigned flag) { (void)msg; (void)flag; return 1; }

/* ---------------------------------------------------------------- user32: clipboard */

/* Counts owner changes of the X CLIPBOARD selection (XFixes), read when asked. */
EXPORT unsigned GetClipboardSequenceNumber(void)
{
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	if (dp) {
		if (fixes_event < 0) {
			int err;
			if (XFixesQueryExtension(dp, &fixes_event, &err))
				XFixesSelectSelectionInput(dp, DefaultRootWindow(dp), XInternAtom(dp, "CLIPBOARD", False),
					XFixesSetSelectionOwnerNotifyMask | XFixesSelectionWindowDestroyNotifyMask
					| XFixesSelectionClientCloseNotifyMask);
			else fixes_event = 0;
		}
		XSync(dp, False);
		while (XPending(dp)) {
			XEvent e;
			XNextEvent(dp, &e);
			if (fixes_event > 0 && e.type == fixes_event + XFixesSelectionNotify) clip_seq++;
		}
	}
	unsigned seq = clip_seq;
	pthread_mutex_unlock(&xlock);
	return seq;
}

EXPORT void *GetClipboardOwner(void)
{
	pthread_mutex_lock(&xlock);
	Display *dp = x();
	Window w = dp ? XGetSelectionOwner(dp, XInternAtom(dp, "CLIPBOARD", False)) : None;
	pthread_mutex_unlock(&xlock);
	return (void *)w;
}

/* WinForms under Mono keeps the X clipboard itself; delayed rendering through these has no X
 * counterpart, so the clipboard cannot be opened here. */
EXPORT WINBOOL OpenClipboard(void *hwnd) { (void)hwnd; errno = ERROR_ACCESS_DENIED; return 0; }
EXPORT WINBOOL CloseClipboard(void) { return 0; }
EXPORT WINBOOL EmptyClipboard(void) { return 0; }
EXPORT void *SetClipboardData(unsigned fmt, void *data) { (void)fmt; (void)data; return NULL; }

/* ---------------------------------------------------------------- kernel32: memory, process */

EXPORT void *GlobalAlloc(unsigned flags, size_t bytes) { (void)flags; return calloc(1, bytes ? bytes : 1); }
EXPORT void *GlobalLock(void *h) { return h; }
EXPORT WINBOOL GlobalUnlock(void *h) { (void)h; errno = 0; return 0; }
EXPORT void *GlobalFree(void *h) { free(h); return NULL; }

EXPORT unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }

EXPORT void *GetModuleHandleW(const WCHAR *name) { return name ? NULL : (void *)0x400000; }

/* A process handle is the pid with a tag bit. */
#define PROCESS_TAG ((intptr_t)1 << 40)

EXPORT void *OpenProcess(unsigned rights, WINBOOL inherit, int pid)
{
	(void)rights; (void)inherit;
	char path[64];
	snprintf(path, sizeof path, "/proc/%d", pid);
	if (pid <= 0 || access(path, F_OK) != 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
	return (void *)(PROCESS_TAG | pid);
}

EXPORT WINBOOL QueryFullProcessImageNameW(void *process, int flags, WCHAR *name, int *size)
{
	(void)flags;
	intptr_t h = (intptr_t)process;
	char link[64], target[PATH_MAX];
	if (!(h & PROCESS_TAG)) { errno = ERROR_INVALID_PARAMETER; return 0; }
	int pid = (int)(h & 0x7FFFFFFF);
	snprintf(link, sizeof link, "/proc/%d/exe", pid);
	ssize_t n = readlink(link, target, sizeof target - 1);
	if (n < 0) { errno = ERROR_ACCESS_DENIED; return 0; }
	target[n] = 0;
	/* a program run by mono is named by its assembly, the first argument ending in .exe */
	const char *base = strrchr(target, '/');
	if (base && strncmp(base + 1, "mono", 4) == 0) {
		char args[4096], cwd[64];
		snprintf(link, sizeof link, "/proc/%d/cmdline", pid);
		FILE *f = fopen(link, "rb");
		size_t len = f ? fread(args, 1, sizeof args - 1, f) : 0;
		if (f) fclose(f);
		args[len] = 0;
		for (size_t i = strlen(args) + 1; i < len; i += strlen(args + i) + 1) {
			size_t l = strlen(args + i);
			if (l < 4 || strcmp(args + i + l - 4, ".exe") != 0) continue;
			snprintf(cwd, sizeof cwd, "/proc/%d/cwd", pid);
			char *full = malloc(strlen(args + i) + sizeof cwd + 2);
			if (args[i] == '/') strcpy(full, args + i); else sprintf(full, "%s/%s", cwd, args + i);
			if (!realpath(full, target)) strcpy(target, args + i);
			free(full);
			break;
		}
	}
	int w = utf16_into(target, name, *size);
	if (w < 0) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	*size = w;
	return 1;
}

EXPORT WINBOOL CloseHandle(void *h) { (void)h; return 1; }

/* ---------------------------------------------------------------- kernel32: files and volumes */

/* Cuts the last name off a path ("/a/b" -> "/a", "/a" -> "/"). */
static void cut_last(char *p)
{
	char *slash = strrchr(p, '/');
	if (!slash) return;
	if (slash == p) p[1] = 0; else *slash = 0;
}

/* The mount point that holds path: the highest folder on the same device. */
EXPORT WINBOOL GetVolumePathName(const WCHAR *path, WCHAR *out, int size)
{
	char *p = utf8_of(path), *q = malloc(strlen(p) + 2);
	struct stat st, up;
	WINBOOL ok = 0;
	while (stat(p, &st) != 0 && strcmp(p, "/") != 0 && strchr(p, '/')) cut_last(p);   /* nearest existing */
	if (p[0] == '/' && stat(p, &st) == 0) {
		while (strcmp(p, "/") != 0) {
			strcpy(q, p);
			cut_last(q);
			if (stat(q, &up) != 0 || up.st_dev != st.st_dev) break;
			strcpy(p, q);
		}
		ok = utf16_into(p, out, size) >= 0;
		if (!ok) errno = ERROR_INSUFFICIENT_BUFFER;
	} else errno = ERROR_PATH_NOT_FOUND;
	free(q);
	free(p);
	return ok;
}

/* Linux has no volume GUID names: the caller then keys on the mount point. */
EXPORT WINBOOL GetVolumeNameForVolumeMountPoint(const WCHAR *path, WCHAR *out, int size)
{
	(void)path; (void)out; (void)size;
	errno = ERROR_CALL_NOT_IMPLEMENTED;
	return 0;
}

EXPORT WINBOOL GetDiskFreeSpaceExW(const WCHAR *dir, uint64_t *avail, uint64_t *total, uint64_t *free_total)
{
	char *p = utf8_of(dir);
	struct statvfs s;
	int r = statvfs(p, &s);
	free(p);
	if (r != 0) { errno = errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_PATH_NOT_FOUND; return 0; }
	if (avail) *avail = (uint64_t)s.f_bavail * s.f_frsize;
	if (total) *total = (uint64_t)s.f_blocks * s.f_frsize;
	if (free_total) *free_total = (uint64_t)s.f_bfree * s.f_frsize;
	return 1;
}

typedef struct { unsigned lo, hi; } FILETIME;
typedef struct {
	unsigned attributes;
	FILETIME created, accessed, written;
	unsigned sizeHigh, sizeLow, reparseTag, reserved1;
	WCHAR name[260], alternate[14];
} WIN32_FIND_DATAW;

static FILETIME filetime(struct timespec t)
{
	uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
	FILETIME f = { (unsigned)v, (unsigned)(v >> 32) };
	return f;
}

/* One entry for the exact path (no wildcards): a symbolic link shows as a reparse point. */
EXPORT void *FindFirstFileW(const WCHAR *path, WIN32_FIND_DATAW *d)
{
	char *p = utf8_of(path);
	struct stat st, target;
	memset(d, 0, sizeof *d);
	if (lstat(p, &st) != 0) {
		errno = errno == EACCES ? ERROR_ACCESS_DENIED : errno == ENOTDIR ? ERROR_PATH_NOT_FOUND : ERROR_FILE_NOT_FOUND;
		free(p);
		return (void *)-1;
	}
	int isdir = S_ISDIR(st.st_mode);
	if (S_ISLNK(st.st_mode)) {
		isdir = stat(p, &target) == 0 && S_ISDIR(target.st_mode);
		d->attributes |= 0x400;        /* FILE_ATTRIBUTE_REPARSE_POINT */
		d->reparseTag = 0xA000000C;    /* IO_REPARSE_TAG_SYMLINK */
	}
	d->attributes |= isdir ? 0x10 : 0x20;   /* DIRECTORY : ARCHIVE */
	d->created = filetime(st.st_ctim);
	d->accessed = filetime(st.st_atim);
	d->written = filetime(st.st_mtim);
	if (!isdir) { d->sizeHigh = (unsigned)((uint64_t)st.st_size >> 32); d->sizeLow = (unsigned)st.st_size; }
	char *base = strrchr(p, '/');
	utf16_into(base && base[1] ? base + 1 : p, d->name, 260);
	free(p);
	return (void *)1;
}

EXPORT WINBOOL FindClose(void *h) { return h != (void *)-1; }

/* ---------------------------------------------------------------- wtsapi32, advapi32: sessions */

/* One console session with one signed-in user: a fixed session id and token; impersonation changes
 * nothing. Starting a process in another logon has no counterpart: it fails, as without a user. */
EXPORT unsigned WTSGetActiveConsoleSessionId(void) { return 1; }
EXPORT WINBOOL WTSQueryUserToken(unsigned session, void **token) { (void)session; *token = (void *)0x7E7E; return 1; }
EXPORT WINBOOL ImpersonateLoggedOnUser(void *token) { return token != NULL; }
EXPORT WINBOOL RevertToSelf(void) { return 1; }
EXPORT WINBOOL CreateProcessAsUser(void *token, const WCHAR *app, const WCHAR *cmd, void *pa, void *ta, WINBOOL inherit,
	unsigned flags, void *env, const WCHAR *dir, void *si, void *pi)
{
	(void)token; (void)app; (void)cmd; (void)pa; (void)ta; (void)inherit; (void)flags; (void)env; (void)dir; (void)si; (void)pi;
	errno = ERROR_CALL_NOT_IMPLEMENTED;
	return 0;
}

/* userenv: no separate environment for the user; the caller then passes none. */
EXPORT WINBOOL CreateEnvironmentBlock(void **env, void *token, WINBOOL inherit) { (void)token; (void)inherit; *env = NULL; errno = ERROR_CALL_NOT_IMPLEMENTED; return 0; }
EXPORT WINBOOL DestroyEnvironmentBlock(void *env) { (void)env; return 1; }
