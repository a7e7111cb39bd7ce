/* Stand-in for GStreamer's d3d11 plugin and gstd3d11-1.0-0.dll, which only Windows has:
 * d3d11screencapturesrc grabs an X window, d3d11convert scales with GstVideoConverter and
 * d3d11download passes frames on. "D3D11 memory" is system memory, textures come from windows.c. */
#include <gst/gst.h>
#include <gst/app/gstappsink.h>
#include <gst/base/gstpushsrc.h>
#include <gst/video/video.h>
#include <gst/video/gstvideofilter.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define PACKAGE "d3d11"
#define D3D11_CAPS(formats) GST_VIDEO_CAPS_MAKE_WITH_FEATURES("memory:D3D11Memory", formats)
#define TEXTURE_QUARK g_quark_from_static_string("d3d11-texture")

extern int IsWindow(unsigned long window);
extern XImage *window_image(unsigned long window, int x, int width);
extern void copy_image(XImage *image, unsigned char *out, int stride);
extern void *texture_new(int width, int height);
extern unsigned char *texture_pixels(void *texture, size_t *size);
extern void com_addref(void *object);
extern void com_release(void *object);

/* The library part: a device object, its context and textures wrapped as memory. */
typedef struct {
    GstObject parent;
    void *device;
    GRecMutex lock;
} GstD3D11Device;
typedef GstObjectClass GstD3D11DeviceClass;
G_DEFINE_TYPE(GstD3D11Device, gst_d3d11_device, GST_TYPE_OBJECT)

static void gst_d3d11_device_init(GstD3D11Device *self) { g_rec_mutex_init(&self->lock); }

static void device_finalize(GObject *object) {
    GstD3D11Device *self = (GstD3D11Device *) object;
    com_release(self->device);
    g_rec_mutex_clear(&self->lock);
    G_OBJECT_CLASS(gst_d3d11_device_parent_class)->finalize(object);
}

static void gst_d3d11_device_class_init(GstD3D11DeviceClass *klass) {
    G_OBJECT_CLASS(klass)->finalize = device_finalize;
}

GstObject *gst_d3d11_device_new_wrapped(void *device) {
    GstD3D11Device *self = g_object_new(gst_d3d11_device_get_type(), NULL);
    com_addref(device);
    self->device = device;
    return gst_object_ref_sink(self);
}

GstContext *gst_d3d11_context_new(GstObject *device) {
    GstContext *context = gst_context_new("gst.d3d11.device.handle", TRUE);
    gst_structure_set(gst_context_writable_structure(context), "device", GST_TYPE_OBJECT, device, NULL);
    return context;
}

void gst_d3d11_device_lock(GstObject *device) { g_rec_mutex_lock(&((GstD3D11Device *) device)->lock); }
void gst_d3d11_device_unlock(GstObject *device) { g_rec_mutex_unlock(&((GstD3D11Device *) device)->lock); }

GstMemory *gst_d3d11_allocator_alloc_wrapped(
    GstAllocator *allocator, GstObject *device, void *texture, gsize size, gpointer data, GDestroyNotify notify) {
    size_t bytes;
    unsigned char *pixels = texture_pixels(texture, &bytes);
    GstMemory *mem;
    com_addref(texture);
    mem = gst_memory_new_wrapped(0, pixels, bytes, 0, bytes, texture, com_release);
    gst_mini_object_set_qdata(GST_MINI_OBJECT(mem), TEXTURE_QUARK, texture, NULL);
    return mem;
}

void *gst_d3d11_memory_get_resource_handle(GstMemory *mem) {
    return gst_mini_object_get_qdata(GST_MINI_OBJECT(mem), TEXTURE_QUARK);
}

gboolean gst_is_d3d11_memory(GstMemory *mem) { return gst_d3d11_memory_get_resource_handle(mem) != NULL; }

/* Adds the metadata and the pad templates, a NULL caps string meaning no such pad. */
static void setup(GstElementClass *klass, const gchar *name, const gchar *kind, const gchar *sink, const gchar *src) {
    const gchar *caps[] = {sink, src};
    for (int i = 0; i < 2; i++) {
        if (caps[i]) {
            GstCaps *c = gst_caps_from_string(caps[i]);
            gst_element_class_add_pad_template(
                klass, gst_pad_template_new(i ? "src" : "sink", i ? GST_PAD_SRC : GST_PAD_SINK, GST_PAD_ALWAYS, c));
            gst_caps_unref(c);
        }
    }
    gst_element_class_set_static_metadata(klass, name, kind, name, "stand-in");
}

/* Takes caps and returns them intersected with the filter, if any. */
static GstCaps *filtered(GstCaps *caps, GstCaps *filter) {
    GstCaps *result = filter ? gst_caps_intersect_full(filter, caps, GST_CAPS_INTERSECT_FIRST) : caps;
    if (filter) gst_caps_unref(caps);
    return result;
}

/* d3d11screencapturesrc: BGRA frames of an X window, cropped to columns crop-x + crop-width. */
typedef struct {
    GstPushSrc parent;
    guint64 window;
    guint crop_x, crop_width;
    gint width, height, flushing; /* size in the sent caps; flushing is set by unlock */
    gint64 next;                  /* when to capture next */
} D3D11Src;
typedef GstPushSrcClass D3D11SrcClass;
G_DEFINE_TYPE(D3D11Src, d3d11_src, GST_TYPE_PUSH_SRC)

enum { PROP_0, PROP_CAPTURE_API, PROP_WINDOW, PROP_CURSOR, PROP_BORDER, PROP_CROP_X, PROP_CROP_WIDTH };

static void src_set_property(GObject *object, guint id, const GValue *value, GParamSpec *pspec) {
    D3D11Src *self = (D3D11Src *) object;
    GST_OBJECT_LOCK(self);
    if (id == PROP_WINDOW)
        self->window = g_value_get_uint64(value);
    else if (id == PROP_CROP_X)
        self->crop_x = g_value_get_uint(value);
    else if (id == PROP_CROP_WIDTH)
        self->crop_width = g_value_get_uint(value);
    GST_OBJECT_UNLOCK(self);
}

/* Not negotiating here keeps basesrc from fixating the template; create sets the caps, and a
 * reconfigure makes it send them again. */
static gboolean src_negotiate(GstBaseSrc *base) {
    ((D3D11Src *) base)->width = 0;
    return TRUE;
}

static gboolean src_unlock(GstBaseSrc *base) {
    g_atomic_int_set(&((D3D11Src *) base)->flushing, TRUE);
    return TRUE;
}

static gboolean src_unlock_stop(GstBaseSrc *base) {
    g_atomic_int_set(&((D3D11Src *) base)->flushing, FALSE);
    return TRUE;
}

static GstFlowReturn src_create(GstPushSrc *push, GstBuffer **buffer) {
    D3D11Src *self = (D3D11Src *) push;
    XImage *image;
    GstMapInfo map;
    guint x, width;
    /* Paced to 60 fps. An unmapped (for example minimized) window is retried, a gone one ends. */
    for (;;) {
        gint64 now = g_get_monotonic_time();
        if (self->next > now) g_usleep(self->next - now);
        self->next = MAX(self->next, now) + G_USEC_PER_SEC / 60;
        if (g_atomic_int_get(&self->flushing)) return GST_FLOW_FLUSHING;
        GST_OBJECT_LOCK(self);
        x = self->crop_x;
        width = self->crop_width;
        GST_OBJECT_UNLOCK(self);
        if ((image = window_image(self->window, x, width))) break;
        if (!IsWindow(self->window)) return GST_FLOW_EOS;
    }
    if (image->width != self->width || image->height != self->height) {
        gchar *s = g_strdup_printf("video/x-raw(memory:D3D11Memory),format=BGRA,width=%d,height=%d,"
                                   "framerate=60/1,pixel-aspect-ratio=1/1",
            image->width, image->height);
        GstCaps *caps = gst_caps_from_string(s);
        gboolean ok = gst_base_src_set_caps(GST_BASE_SRC(self), caps);
        gst_caps_unref(caps);
        g_free(s);
        if (!ok) {
            XDestroyImage(image);
            return GST_FLOW_NOT_NEGOTIATED;
        }
        self->width = image->width;
        self->height = image->height;
    }
    *buffer = gst_buffer_new_allocate(NULL, (gsize) self->width * self->height * 4, NULL);
    gst_buffer_map(*buffer, &map, GST_MAP_WRITE);
    copy_image(image, map.data, self->width * 4);
    gst_buffer_unmap(*buffer, &map);
    return GST_FLOW_OK;
}

static void d3d11_src_init(D3D11Src *self) {
    gst_base_src_set_live(GST_BASE_SRC(self), TRUE);
    gst_base_src_set_format(GST_BASE_SRC(self), GST_FORMAT_TIME);
    gst_base_src_set_do_timestamp(GST_BASE_SRC(self), TRUE);
}

static void d3d11_src_class_init(D3D11SrcClass *klass) {
    GObjectClass *object_class = G_OBJECT_CLASS(klass);
    GstBaseSrcClass *base_class = GST_BASE_SRC_CLASS(klass);
    GParamFlags flags = G_PARAM_WRITABLE | G_PARAM_STATIC_STRINGS;
    object_class->set_property = src_set_property;
    GParamSpec *specs[] = {NULL, g_param_spec_string("capture-api", "Capture API", "Ignored", NULL, flags),
        g_param_spec_uint64("window-handle", "Window", "X window id", 0, G_MAXUINT64, 0, flags),
        g_param_spec_boolean("show-cursor", "Show cursor", "Ignored", FALSE, flags),
        g_param_spec_boolean("show-border", "Show border", "Ignored", FALSE, flags),
        g_param_spec_uint("crop-x", "Crop x", "First column", 0, G_MAXUINT, 0, flags),
        g_param_spec_uint("crop-width", "Crop width", "Columns, 0 for all", 0, G_MAXUINT, 0, flags)};
    g_object_class_install_properties(object_class, G_N_ELEMENTS(specs), specs);
    base_class->negotiate = src_negotiate;
    base_class->unlock = src_unlock;
    base_class->unlock_stop = src_unlock_stop;
    GST_PUSH_SRC_CLASS(klass)->create = src_create;
    setup(GST_ELEMENT_CLASS(klass), "d3d11screencapturesrc", "Source/Video", NULL, D3D11_CAPS("BGRA"));
}

/* d3d11convert: scales and converts; with a device from a context it outputs new textures. */
typedef struct {
    GstVideoFilter parent;
    GstVideoConverter *converter;
    GstObject *device;
} D3D11Convert;
typedef GstVideoFilterClass D3D11ConvertClass;
G_DEFINE_TYPE(D3D11Convert, d3d11_convert, GST_TYPE_VIDEO_FILTER)

static void d3d11_convert_init(D3D11Convert *self) {}

static void convert_finalize(GObject *object) {
    D3D11Convert *self = (D3D11Convert *) object;
    g_clear_pointer(&self->converter, gst_video_converter_free);
    gst_clear_object(&self->device);
    G_OBJECT_CLASS(d3d11_convert_parent_class)->finalize(object);
}

static void convert_set_context(GstElement *element, GstContext *context) {
    D3D11Convert *self = (D3D11Convert *) element;
    GstObject *device = NULL;
    if (gst_context_has_context_type(context, "gst.d3d11.device.handle") &&
        gst_structure_get(gst_context_get_structure(context), "device", GST_TYPE_OBJECT, &device, NULL)) {
        gst_clear_object(&self->device);
        self->device = device;
    }
    GST_ELEMENT_CLASS(d3d11_convert_parent_class)->set_context(element, context);
}

static GstCaps *convert_transform_caps(
    GstBaseTransform *trans, GstPadDirection direction, GstCaps *caps, GstCaps *filter) {
    GstCaps *result = gst_caps_copy(caps);
    for (guint i = 0; i < gst_caps_get_size(result); i++)
        gst_structure_remove_fields(gst_caps_get_structure(result, i), "width", "height", "format", "colorimetry",
            "chroma-site", "pixel-aspect-ratio", NULL);
    return filtered(result, filter);
}

static gboolean convert_set_info(
    GstVideoFilter *filter, GstCaps *incaps, GstVideoInfo *in_info, GstCaps *outcaps, GstVideoInfo *out_info) {
    D3D11Convert *self = (D3D11Convert *) filter;
    g_clear_pointer(&self->converter, gst_video_converter_free);
    self->converter = gst_video_converter_new(in_info, out_info, NULL);
    return self->converter != NULL;
}

static GstFlowReturn convert_prepare_output_buffer(GstBaseTransform *trans, GstBuffer *input, GstBuffer **output) {
    D3D11Convert *self = (D3D11Convert *) trans;
    GstVideoInfo *info = &GST_VIDEO_FILTER(trans)->out_info;
    void *texture;
    if (!self->device)
        return GST_BASE_TRANSFORM_CLASS(d3d11_convert_parent_class)->prepare_output_buffer(trans, input, output);
    texture = texture_new(GST_VIDEO_INFO_WIDTH(info), GST_VIDEO_INFO_HEIGHT(info));
    *output = gst_buffer_new();
    gst_buffer_append_memory(*output, gst_d3d11_allocator_alloc_wrapped(NULL, self->device, texture, 0, NULL, NULL));
    com_release(texture);
    gst_buffer_copy_into(*output, input, GST_BUFFER_COPY_TIMESTAMPS, 0, -1);
    return GST_FLOW_OK;
}

static GstFlowReturn convert_transform_frame(GstVideoFilter *filter, GstVideoFrame *in, GstVideoFrame *out) {
    gst_video_converter_frame(((D3D11Convert *) filter)->converter, in, out);
    return GST_FLOW_OK;
}

static void d3d11_convert_class_init(D3D11ConvertClass *klass) {
    GstBaseTransformClass *trans_class = GST_BASE_TRANSFORM_CLASS(klass);
    G_OBJECT_CLASS(klass)->finalize = convert_finalize;
    GST_ELEMENT_CLASS(klass)->set_context = convert_set_context;
    trans_class->transform_caps = convert_transform_caps;
    trans_class->prepare_output_buffer = convert_prepare_output_buffer;
    klass->set_info = convert_set_info;
    klass->transform_frame = convert_transform_frame;
    setup(GST_ELEMENT_CLASS(klass), "d3d11convert", "Filter/Converter/Video/Scaler", D3D11_CAPS("{ BGRA, NV12 }"),
        D3D11_CAPS("{ BGRA, NV12 }"));
}

/* d3d11download: frames already are system memory, so only the caps features change. */
typedef GstBaseTransform D3D11Download;
typedef GstBaseTransformClass D3D11DownloadClass;
G_DEFINE_TYPE(D3D11Download, d3d11_download, GST_TYPE_BASE_TRANSFORM)

static void d3d11_download_init(D3D11Download *self) { gst_base_transform_set_passthrough(self, TRUE); }

static GstCaps *download_transform_caps(
    GstBaseTransform *trans, GstPadDirection direction, GstCaps *caps, GstCaps *filter) {
    GstCaps *result = gst_caps_copy(caps);
    gst_caps_set_features_simple(
        result, direction == GST_PAD_SINK ? NULL : gst_caps_features_new("memory:D3D11Memory", NULL));
    return filtered(result, filter);
}

static void d3d11_download_class_init(D3D11DownloadClass *klass) {
    klass->transform_caps = download_transform_caps;
    setup(GST_ELEMENT_CLASS(klass), "d3d11download", "Filter/Video", "video/x-raw(memory:D3D11Memory)", "video/x-raw");
}

/* The GStreamer runtime that ships beside the exe has appsink's leaky-type, Debian's 1.22 does not:
 * it is added here, "downstream" dropping the oldest buffer as appsink's drop does. */
static GObjectSetPropertyFunc appsink_set_property;

static void leaky_set_property(GObject *object, guint id, const GValue *value, GParamSpec *pspec) {
    if (id == 1000)
        g_object_set(object, "drop", !g_strcmp0(g_value_get_string(value), "downstream"), NULL);
    else
        appsink_set_property(object, id, value, pspec);
}

static gboolean plugin_init(GstPlugin *plugin) {
    GObjectClass *appsink = g_type_class_ref(GST_TYPE_APP_SINK);
    if (!g_object_class_find_property(appsink, "leaky-type")) {
        appsink_set_property = appsink->set_property;
        appsink->set_property = leaky_set_property;
        g_object_class_install_property(appsink, 1000,
            g_param_spec_string("leaky-type", "Leaky type", "downstream: drop old buffers", NULL,
                G_PARAM_WRITABLE | G_PARAM_STATIC_STRINGS));
    }
    return gst_element_register(plugin, "d3d11screencapturesrc", GST_RANK_NONE, d3d11_src_get_type()) &&
           gst_element_register(plugin, "d3d11convert", GST_RANK_NONE, d3d11_convert_get_type()) &&
           gst_element_register(plugin, "d3d11download", GST_RANK_NONE, d3d11_download_get_type());
}

GST_PLUGIN_DEFINE(GST_VERSION_MAJOR, GST_VERSION_MINOR, d3d11, "Direct3D11 stand-in", plugin_init, "1.22.0", "LGPL",
    PACKAGE, "https://gstreamer.freedesktop.org")
