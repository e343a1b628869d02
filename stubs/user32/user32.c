/* 替身（stand-in）：Windows 的 user32.dll，只含拓屏调用的函数，在 X11 服务器上做真实的事。
 * 构建为 libuser32.so；它所在的目录在 LD_LIBRARY_PATH 上时，Mono 为 "user32.dll" 加载它。
 * 窗口句柄就是根窗口下的顶层 X 窗口号；坐标都是根窗口坐标。PrintWindow 不支持，返回 FALSE。 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef BOOL (*EnumWindowsProc)(void *hwnd, void *lparam);

#define WIN(h) ((Window)(uintptr_t)(h))

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* 每次调用独占连接；X 错误（如窗口已关闭）被忽略，不让进程退出 */
static Display *begin(void) {
  pthread_mutex_lock(&lock);
  if (!dpy) dpy = XOpenDisplay(NULL);
  if (!dpy) { pthread_mutex_unlock(&lock); return NULL; }
  previous = XSetErrorHandler(ignore_error);
  return dpy;
}

static void end(void) {
  XSync(dpy, False);
  XSetErrorHandler(previous);
  pthread_mutex_unlock(&lock);
}

static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

BOOL EnumWindows(EnumWindowsProc proc, void *lparam) {
  Window root, parent, *kids = NULL, *copy;
  unsigned int n = 0;
  if (!begin()) return 0;
  XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
  copy = malloc((n ? n : 1) * sizeof(Window));
  if (kids) { memcpy(copy, kids, n * sizeof(Window)); XFree(kids); }
  end();
  /* XQueryTree 自下而上排列，EnumWindows 自上而下 */
  while (n-- > 0)
    if (!proc((void *)(uintptr_t)copy[n], lparam)) break;
  free(copy);
  return 1;
}

BOOL IsWindowVisible(void *hwnd) {
  XWindowAttributes a;
  BOOL ok;
  if (!begin()) return 0;
  ok = XGetWindowAttributes(dpy, WIN(hwnd), &a) && a.map_state == IsViewable;
  end();
  return ok;
}

/* 标题：_NET_WM_NAME（UTF-8），否则 WM_NAME；转成 UTF-16，返回长度（out 为 NULL 时只计数） */
static int title(Window w, uint16_t *out, int max) {
  Atom type;
  int fmt, n = 0;
  unsigned long count, after;
  unsigned char *data = NULL, *s;
  char *name = NULL;
  if (!begin()) return 0;
  if (XGetWindowProperty(dpy, w, atom("_NET_WM_NAME"), 0, 4096, False, atom("UTF8_STRING"), &type, &fmt, &count, &after, &data) != Success || !data || !count) {
    if (data) XFree(data);
    data = NULL;
    if (XFetchName(dpy, w, &name)) data = (unsigned char *)name;
  }
  for (s = data; s && *s;) {
    uint32_t c = *s++;
    int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (extra) c &= 0x3F >> extra;
    while (extra-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
    if (c >= 0x10000) {
      if (out && n + 1 < max) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
      n += 2;
    } else {
      if (out && n < max) out[n] = (uint16_t)c;
      n++;
    }
  }
  if (data) XFree(data);
  end();
  return n;
}

int GetWindowTextLength(void *hwnd) { return title(WIN(hwnd), NULL, 0); }

int GetWindowText(void *hwnd, uint16_t *buf, int max) {
  int n;
  if (max <= 0) return 0;
  n = title(WIN(hwnd), buf, max - 1);
  if (n > max - 1) n = max - 1;
  buf[n] = 0;
  return n;
}

/* 进程号经 X-Resource 扩展查询（Mono 的窗口没有 _NET_WM_PID）；线程号为 0 */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) {
  XResClientIdSpec spec;
  XResClientIdValue *ids = NULL;
  long count = 0, i;
  uint32_t found = 0;
  if (begin()) {
    spec.client = WIN(hwnd);
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
      for (i = 0; i < count; i++)
        if (ids[i].spec.mask & XRES_CLIENT_ID_PID_MASK) found = (uint32_t)XResGetClientPid(&ids[i]);
      XResClientIdsDestroy(count, ids);
    }
    end();
  }
  if (pid) *pid = found;
  return 0;
}

/* 窗口在根窗口坐标中的位置与大小；失败返回 0 */
static BOOL geometry(Window w, int *x, int *y, int *width, int *height) {
  XWindowAttributes a;
  Window child;
  BOOL ok;
  if (!begin()) return 0;
  ok = XGetWindowAttributes(dpy, w, &a) && XTranslateCoordinates(dpy, w, DefaultRootWindow(dpy), 0, 0, x, y, &child);
  *width = a.width;
  *height = a.height;
  end();
  return ok;
}

BOOL GetWindowRect(void *hwnd, RECT *r) {
  int x, y, w, h;
  if (!geometry(WIN(hwnd), &x, &y, &w, &h)) return 0;
  r->left = x; r->top = y; r->right = x + w; r->bottom = y + h;
  return 1;
}

BOOL GetClientRect(void *hwnd, RECT *r) {
  int x, y, w, h;
  if (!geometry(WIN(hwnd), &x, &y, &w, &h)) return 0;
  r->left = 0; r->top = 0; r->right = w; r->bottom = h;
  return 1;
}

BOOL ClientToScreen(void *hwnd, POINT *p) {
  int x, y, w, h;
  if (!geometry(WIN(hwnd), &x, &y, &w, &h)) return 0;
  p->x += x; p->y += y;
  return 1;
}

BOOL PrintWindow(void *hwnd, void *hdc, unsigned int flags) {
  (void)hwnd; (void)hdc; (void)flags;
  return 0;
}

BOOL GetCursorPos(POINT *p) {
  Window root, child;
  int rx, ry, wx, wy;
  unsigned int mask;
  BOOL ok;
  if (!begin()) return 0;
  ok = XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask);
  end();
  if (ok) { p->x = rx; p->y = ry; }
  return ok;
}

/* _NET_WM_STATE 里的最大化标记；remove 非 0 时把它们去掉 */
static BOOL maximized(Window w, int remove) {
  Atom type, *states, vert, horz;
  int fmt;
  unsigned long count = 0, after, i, kept = 0;
  unsigned char *data = NULL;
  BOOL found = 0;
  if (!begin()) return 0;
  vert = atom("_NET_WM_STATE_MAXIMIZED_VERT");
  horz = atom("_NET_WM_STATE_MAXIMIZED_HORZ");
  if (XGetWindowProperty(dpy, w, atom("_NET_WM_STATE"), 0, 64, False, XA_ATOM, &type, &fmt, &count, &after, &data) == Success && data) {
    states = (Atom *)data;
    for (i = 0; i < count; i++) {
      if (states[i] == vert || states[i] == horz) found = 1;
      else states[kept++] = states[i];
    }
    if (remove && found)
      XChangeProperty(dpy, w, atom("_NET_WM_STATE"), XA_ATOM, 32, PropModeReplace, data, (int)kept);
    XFree(data);
  }
  end();
  return found;
}

BOOL IsZoomed(void *hwnd) { return maximized(WIN(hwnd), 0); }

BOOL ShowWindow(void *hwnd, int cmd) {
  BOOL was = IsWindowVisible(hwnd);
  if (cmd == 9) maximized(WIN(hwnd), 1); /* SW_RESTORE */
  if (!begin()) return was;
  if (cmd == 0) XUnmapWindow(dpy, WIN(hwnd)); /* SW_HIDE */
  else XMapWindow(dpy, WIN(hwnd));
  end();
  return was;
}

BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags) {
  (void)after;
  if (!begin()) return 0;
  if (!(flags & 0x0001) && !(flags & 0x0002)) XMoveResizeWindow(dpy, WIN(hwnd), x, y, cx, cy);
  else if (!(flags & 0x0002)) XMoveWindow(dpy, WIN(hwnd), x, y); /* SWP_NOSIZE */
  else if (!(flags & 0x0001)) XResizeWindow(dpy, WIN(hwnd), cx, cy); /* SWP_NOMOVE */
  end();
  return 1;
}
