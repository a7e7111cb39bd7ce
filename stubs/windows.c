/* Stand-in for what only Windows has: kernel32, user32 and combase, Direct3D 11, DXGI,
 * d3dcompiler_47 and Windows.Graphics.Capture's frames, for Replayer under Mono on Linux.
 * A handle is a file descriptor (a process is a pidfd, the waitable timer a timerfd), a window is
 * an X11 window and its handle the X window id. COM objects carry only the vtable slots that
 * Replayer calls: textures hold their pixels in memory, CopyResource copies, Draw renders nothing
 * (a renderer is not rebuilt), and a frame is the X window's pixels read into a new texture. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/syscall.h>
#include <sys/timerfd.h>
#include <unistd.h>

#define CURRENT_PROCESS ((intptr_t) -1)

typedef struct obj obj;
struct obj { void **vt; long refs; obj *owner; unsigned desc[11]; unsigned char *data; size_t size; unsigned long window; };

static long ok(void) { return 0; }

void com_addref(void *o) { __atomic_add_fetch(&((obj *) o)->refs, 1, __ATOMIC_SEQ_CST); }

void com_release(void *o) {
    obj *self = o;
    if (__atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST)) return;
    if (self->owner) com_release(self->owner);
    free(self->data);
    free(self);
}

static long add_ref(obj *self) { com_addref(self); return self->refs; }
static long release(obj *self) { long left = self->refs - 1; com_release(self); return left; }

static obj *create(void **vt, obj *owner) {
    obj *o = calloc(1, sizeof(obj));
    o->vt = vt;
    o->refs = 1;
    if ((o->owner = owner)) com_addref(owner);
    return o;
}

static int query(obj *self, const uint32_t *iid, obj **out);
#define UNKNOWN query, add_ref, release
static void *plain_vt[] = { UNKNOWN, ok };

static void get_desc(obj *self, unsigned *desc) { memcpy(desc, self->desc, sizeof self->desc); }

static int share(obj *self, void *security, unsigned access, void *name, intptr_t *handle) {
    *handle = memfd_create("shared texture", 0);
    return *handle < 0 ? (int) 0x80004005 : 0;
}

static void *texture_vt[] = { UNKNOWN, [10] = get_desc };
static void *dxgi_vt[] = { UNKNOWN, [8] = ok, ok, [13] = share };

/* A texture answers the keyed mutex (9D8E1289) and IDXGIResource1 (30961379) with a DXGI view of
 * itself; every object answers anything else with itself. */
static int query(obj *self, const uint32_t *iid, obj **out) {
    if (self->vt == texture_vt && (*iid == 0x9D8E1289 || *iid == 0x30961379)) *out = create(dxgi_vt, self);
    else add_ref(*out = self);
    return 0;
}

void *texture_new(int width, int height) {
    obj *t = create(texture_vt, NULL);
    unsigned desc[11] = { width, height, 1, 1, 87, 1, 0, 0, 40 };
    memcpy(t->desc, desc, sizeof desc);
    t->data = calloc(t->size = (size_t) width * height * 4, 1);
    return t;
}

unsigned char *texture_pixels(void *texture, size_t *size) { *size = ((obj *) texture)->size; return ((obj *) texture)->data; }

/* ID3D11Device */
static int create_texture(obj *self, const unsigned *desc, void *data, obj **out) {
    *out = texture_new(desc[0], desc[1]);
    memcpy((*out)->desc, desc, sizeof (*out)->desc);
    return 0;
}

static int create_view(obj *self, obj *resource, void *desc, obj **out) { *out = create(plain_vt, resource); return 0; }
static int create_shader(obj *self, void *code, size_t length, void *linkage, obj **out) { *out = create(plain_vt, NULL); return 0; }
static int create_state(obj *self, void *desc, obj **out) { *out = create(plain_vt, NULL); return 0; }

static void *device_vt[] = { UNKNOWN, [5] = create_texture, [7] = create_view, [9] = create_view,
    [12] = create_shader, [15] = create_shader, [23] = create_state, [24] = create_state };

/* ID3D11DeviceContext: a query answers 1 (not ready) on the first poll after End, then 0. */
static void end(obj *self, obj *query) { query->size = 1; }

static int get_data(obj *self, obj *query, int *data, unsigned size, unsigned flags) {
    int pending = query->size;
    query->size = 0;
    *data = 1;
    return pending;
}

static void copy_resource(obj *self, obj *destination, obj *source) {
    memcpy(destination->data, source->data, destination->size < source->size ? destination->size : source->size);
}

static void *context_vt[112] = { UNKNOWN, [8] = ok, ok, ok, ok, [13] = ok, [24] = ok, [28] = end, get_data,
    [33] = ok, [44] = ok, [47] = copy_resource, [111] = ok };

int D3D11CreateDevice(void *adapter, int type, void *software, unsigned flags, void *levels, unsigned count,
    unsigned version, obj **device, int *level, obj **context) {
    *device = create(device_vt, NULL);
    *context = create(context_vt, NULL);
    *level = 0xb000;
    return 0;
}

/* The IDirect3DDevice: its slot 3 is the Dispose that the Windows stand-in declares. */
int CreateDirect3D11DeviceFromDXGIDevice(obj *device, obj **out) { *out = create(plain_vt, device); return 0; }

/* ID3DBlob: the compiled code is the source text itself. */
static void *blob_data(obj *self) { return self->data; }
static size_t blob_size(obj *self) { return self->size; }
static void *blob_vt[] = { UNKNOWN, blob_data, blob_size };

int D3DCompile(const void *source, size_t length, const char *name, void *defines, void *include,
    const char *entry, const char *target, unsigned flags, unsigned flags2, obj **code, obj **errors) {
    *code = create(blob_vt, NULL);
    (*code)->data = memcpy(malloc(length), source, (*code)->size = length);
    *errors = NULL;
    return 0;
}

/* kernel32 */
intptr_t OpenProcess(unsigned access, int inherit, unsigned pid) {
    long fd = syscall(SYS_pidfd_open, pid, 0);
    return fd < 0 ? 0 : fd;
}

intptr_t GetCurrentProcess(void) { return CURRENT_PROCESS; }

/* Into another process the handle is passed on as a plain value; into this one it is duplicated. */
int DuplicateHandle(intptr_t source_process, intptr_t source, intptr_t target_process, intptr_t *target,
    unsigned access, int inherit, unsigned options) {
    *target = target_process == CURRENT_PROCESS ? dup(source) : source;
    return *target != -1;
}

int CloseHandle(intptr_t handle) { return close(handle) == 0; }

intptr_t CreateWaitableTimerEx(void *attributes, void *name, unsigned flags, unsigned access) {
    int fd = timerfd_create(CLOCK_MONOTONIC, 0);
    return fd < 0 ? 0 : fd;
}

/* A negative due time is relative, in 100 ns units. */
int SetWaitableTimer(intptr_t timer, const int64_t *due, int period, void *callback, void *context, int resume) {
    int64_t ns = (*due < 0 ? -*due : *due) * 100;
    struct itimerspec when = { { 0, 0 }, { ns / 1000000000, ns % 1000000000 } };
    return timerfd_settime(timer, 0, &when, NULL) == 0;
}

unsigned WaitForSingleObject(intptr_t handle, unsigned milliseconds) {
    struct pollfd wait = { handle, POLLIN, 0 };
    return poll(&wait, 1, milliseconds) > 0 ? 0 : 0x102;
}

int QueryFullProcessImageName(intptr_t process, unsigned flags, uint16_t *path, int *length) {
    char name[64], line[256], image[4096];
    int pid = 0;
    snprintf(name, sizeof name, "/proc/self/fdinfo/%d", (int) process);
    FILE *info = fopen(name, "r");
    while (info && fgets(line, sizeof line, info) && sscanf(line, "Pid: %d", &pid) != 1) { }
    if (info) fclose(info);
    snprintf(name, sizeof name, "/proc/%d/exe", pid);
    ssize_t size = pid > 0 ? readlink(name, image, sizeof image) : -1;
    if (size < 0 || size >= *length) return 0;
    for (int i = 0; i < size; i++) path[i] = (unsigned char) image[i];
    path[*length = size] = 0;
    return 1;
}

int SetDefaultDllDirectories(unsigned flags) { return 1; }
intptr_t AddDllDirectory(const uint16_t *folder) { return 1; }
intptr_t LoadLibraryEx(const uint16_t *file, void *reserved, unsigned flags) { return 1; }

/* user32, on the X display */
static int ignore(Display *display, XErrorEvent *error) { return 0; }

Display *display(void) {
    static Display *shared;
    if (!shared) {
        XInitThreads();
        XSetErrorHandler(ignore);
        shared = XOpenDisplay(NULL);
    }
    return shared;
}

static int attributes(unsigned long window, XWindowAttributes *value) {
    return display() && XGetWindowAttributes(display(), window, value);
}

int IsWindow(unsigned long window) { XWindowAttributes value; return attributes(window, &value); }

int IsIconic(unsigned long window) { XWindowAttributes value; return attributes(window, &value) && value.map_state != IsViewable; }

unsigned GetWindowThreadProcessId(unsigned long window, unsigned *pid) {
    Atom type;
    int format;
    unsigned long count, left;
    unsigned char *value = NULL;
    *pid = 0;
    if (display() && XGetWindowProperty(display(), window, XInternAtom(display(), "_NET_WM_PID", False), 0, 1, False,
            XA_CARDINAL, &type, &format, &count, &left, &value) == Success && value) {
        if (count) *pid = *(unsigned long *) value;
        XFree(value);
    }
    return *pid;
}

/* The window's pixels from column x, width columns (0: to the right edge); NULL when not shown. */
XImage *window_image(unsigned long window, int x, int width) {
    XWindowAttributes value;
    if (!attributes(window, &value) || value.map_state != IsViewable) return NULL;
    return XGetImage(display(), window, x, 0, width ? width : value.width - x, value.height, AllPlanes, ZPixmap);
}

void copy_image(XImage *image, unsigned char *out, int stride) {
    int row = image->width * 4 < stride ? image->width * 4 : stride;
    for (int y = 0; y < image->height; y++) memcpy(out + (size_t) y * stride, image->data + (size_t) y * image->bytes_per_line, row);
    XDestroyImage(image);
}

/* combase: an HSTRING is a copy of the text; the activation factory answers CaptureInterop. */
int WindowsCreateString(const uint16_t *text, unsigned length, uint16_t **out) {
    *out = memcpy(calloc(length + 1, 2), text, length * 2);
    return 0;
}

int WindowsDeleteString(uint16_t *text) { free(text); return 0; }

typedef struct { int width, height; } size32;

static int item_size(obj *self, size32 *size) {
    XWindowAttributes value;
    size->width = size->height = 0;
    if (attributes(self->window, &value)) { size->width = value.width; size->height = value.height; }
    return 0;
}

static void *item_vt[] = { UNKNOWN, item_size };

static int create_for_window(obj *self, unsigned long window, const void *iid, obj **out) {
    *out = create(item_vt, NULL);
    (*out)->window = window;
    return 0;
}

static void *factory_vt[] = { UNKNOWN, create_for_window };

int RoGetActivationFactory(const uint16_t *name, const void *iid, obj **factory) {
    const char *expected = "Windows.Graphics.Capture.GraphicsCaptureItem";
    for (int i = 0; expected[i] || name[i]; i++) {
        if (name[i] != (unsigned char) expected[i]) return (int) 0x80040154;
    }
    *factory = create(factory_vt, NULL);
    return 0;
}

/* Windows.Graphics.Capture: a frame is a surface whose DxgiAccess gives a texture of the pool's
 * size, holding the window's pixels at the top left. */
static int get_interface(obj *self, const void *iid, obj **out) { add_ref(*out = self->owner); return 0; }
static void *surface_vt[] = { UNKNOWN, get_interface };

obj *CaptureFrame(obj *item, size32 size, size32 *content) {
    XImage *image = window_image(item->window, 0, 0);
    if (!image) return NULL;
    content->width = image->width;
    content->height = image->height;
    obj *texture = texture_new(size.width, size.height);
    if (image->height > size.height) image->height = size.height;
    copy_image(image, texture->data, size.width * 4);
    obj *surface = create(surface_vt, texture);
    com_release(texture);
    return surface;
}
