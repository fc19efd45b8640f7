/*
 * Stand-in for the native spectrometer SDK (aris.dll) together with the spectrometers behind it,
 * which can't be had here. Written from the C API that src/ArisNative.cs declares and
 * src/Aris.cs calls, and nothing else. It simulates ARIS_STUB_DEVICES spectrometers (two by
 * default, read at connect). stubs/aris.targets builds it as libaris.dll.so, the name under
 * which .NET on Linux finds DllImport("aris.dll").
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* aris_status, as ArisStatus in src/Aris.cs lists it */
enum { OK = 0, INVALID_ARGUMENT = -1, NO_DEVICE = -2, NOT_CONNECTED = -3, INVALID_STATE = -4,
       TIMEOUT = -5, DEVICE_ERROR = -6, COMMUNICATION = -7, BUFFER_TOO_SMALL = -8,
       NOT_SUPPORTED = -9, INTERNAL = -100 };
enum { IDLE = 0, WAITING_FOR_TRIGGER = 1, TAKING_SPECTRUM = 2 };  /* DeviceState */
enum { SOFTWARE = 0, EXTERNAL = 1, FREE_RUN_EDGE = 2 };           /* TriggerMode */

/* Laid out as NativeDeviceInfo and NativeStatusInfo in src/ArisNative.cs. */
typedef struct {
    char serial[64];
    int pixel_count, start_pixel, end_pixel, fw_major, fw_minor, fw_build, fw_revision;
} device_info;
typedef struct { int status, available_spectra; } status_info;

typedef struct {
    device_info info;
    float *wl;  /* calibration, nm per pixel */
    int exposure_us, averaging, delay_us, gain, state, available;
} device;

typedef struct aris_context {
    pthread_mutex_t lock;
    char error[256];
    int connected, count, trigger_mode;
    device *dev;
} ctx;

static int log_enabled;

EXPORT const char *aris_status_text(int status)
{
    switch (status) {
    case OK: return "Ok";
    case INVALID_ARGUMENT: return "Invalid argument";
    case NO_DEVICE: return "No device";
    case NOT_CONNECTED: return "Not connected";
    case INVALID_STATE: return "Invalid state";
    case TIMEOUT: return "Timeout";
    case DEVICE_ERROR: return "Device error";
    case COMMUNICATION: return "Communication error";
    case BUFFER_TOO_SMALL: return "Buffer too small";
    case NOT_SUPPORTED: return "Not supported";
    case INTERNAL: return "Internal error";
    default: return "Unknown status";
    }
}

/* Writes the call's line to stderr while logging is on, and hands its status on. */
static int report(const char *call, int status)
{
    if (log_enabled) fprintf(stderr, "aris: %s -> %d %s\n", call, status, aris_status_text(status));
    return status;
}

/* Keeps the message that aris_context_last_error returns; called with the lock held. */
static int fail(ctx *c, int status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(c->error, sizeof c->error, format, args);
    va_end(args);
    return status;
}

/* The device at index, once connected; called with the lock held. */
static int find(ctx *c, int index, device **d)
{
    if (!c->connected) return fail(c, NOT_CONNECTED, "not connected: call aris_connect first");
    if (index < 0 || index >= c->count)
        return fail(c, INVALID_ARGUMENT, "device index %d out of range (%d devices)", index, c->count);
    *d = &c->dev[index];
    return OK;
}

EXPORT const char *aris_sdk_version(void)
{
    report("aris_sdk_version", OK);
    return "1.0.0-stub";
}

EXPORT int aris_c_api_version(void) { return report("aris_c_api_version", 1); }

EXPORT void aris_set_log_enabled(int enabled)
{
    log_enabled = enabled != 0;
    report("aris_set_log_enabled", OK);
}

EXPORT ctx *aris_context_create(void)
{
    ctx *c = calloc(1, sizeof *c);
    if (c) pthread_mutex_init(&c->lock, NULL);
    report("aris_context_create", c ? OK : INTERNAL);
    return c;
}

EXPORT const char *aris_context_last_error(ctx *c) { return c->error; }

/* Simulated spectrometer i: odd ones have 1024 pixels, even ones 2048, and each its own
   calibration polynomial within 200 to 1100 nm. */
static void setup(device *d, int i)
{
    int n = i % 2 ? 1024 : 2048;
    double start = (i % 2 ? 350 : 200) + 4 * (i / 2 % 5), span = i % 2 ? 650 : 880;
    double bend = 0.04 * (1 + i % 3);
    snprintf(d->info.serial, sizeof d->info.serial, "SIM%02d%04d", i, 1207 + 389 * i);
    d->info.pixel_count = n;
    d->info.end_pixel = n - 1;
    d->info.fw_major = 2 + i % 2;
    d->info.fw_minor = 1 + i;
    d->info.fw_build = 40 + 7 * i;
    d->info.fw_revision = 3 * i;
    d->wl = malloc(n * sizeof *d->wl);
    for (int p = 0; p < n; p++) {
        double x = p / (n - 1.0);
        d->wl[p] = (float)(start + span * (x + bend * x * x) / (1 + bend));
    }
    d->exposure_us = 1000;
    d->averaging = d->gain = 1;
}

EXPORT int aris_connect(ctx *c)
{
    const char *env = getenv("ARIS_STUB_DEVICES");
    int n = env ? atoi(env) : 2, status = OK;
    pthread_mutex_lock(&c->lock);
    if (!c->connected && n <= 0)
        status = fail(c, NO_DEVICE, "no spectrometer found (ARIS_STUB_DEVICES=%s)", env);
    else if (!c->connected) {
        c->dev = calloc(n, sizeof *c->dev);
        for (int i = 0; i < n; i++) setup(&c->dev[i], i);
        c->count = n;
        c->connected = 1;
    }
    pthread_mutex_unlock(&c->lock);
    return report("aris_connect", status);
}

EXPORT int aris_disconnect(ctx *c)
{
    pthread_mutex_lock(&c->lock);
    for (int i = 0; i < c->count; i++) free(c->dev[i].wl);
    free(c->dev);
    c->dev = NULL;
    c->count = c->connected = 0;
    pthread_mutex_unlock(&c->lock);
    return report("aris_disconnect", OK);
}

EXPORT void aris_context_destroy(ctx *c)
{
    aris_disconnect(c);
    pthread_mutex_destroy(&c->lock);
    free(c);
    report("aris_context_destroy", OK);
}

EXPORT int aris_get_device_count(ctx *c, int *count)
{
    pthread_mutex_lock(&c->lock);
    int status = c->connected ? OK : fail(c, NOT_CONNECTED, "not connected: call aris_connect first");
    *count = c->count;
    pthread_mutex_unlock(&c->lock);
    return report("aris_get_device_count", status);
}

EXPORT int aris_get_device_info(ctx *c, int index, device_info *info)
{
    device *d;
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    if (status == OK) *info = d->info;
    pthread_mutex_unlock(&c->lock);
    return report("aris_get_device_info", status);
}

EXPORT int aris_get_device_status(ctx *c, int index, status_info *info)
{
    device *d;
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    if (status == OK) {
        info->status = d->state;
        info->available_spectra = d->available;
    }
    pthread_mutex_unlock(&c->lock);
    return report("aris_get_device_status", status);
}

/* A NULL buffer or capacity 0 only reports the count. */
EXPORT int aris_get_wavelengths(ctx *c, int index, float *buffer, int capacity, int *count)
{
    device *d;
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    *count = status == OK ? d->info.pixel_count : 0;
    if (status == OK && buffer && capacity > 0) {
        if (capacity < *count)
            status = fail(c, BUFFER_TOO_SMALL, "wavelength buffer holds %d, device %d has %d pixels",
                          capacity, index, *count);
        else
            memcpy(buffer, d->wl, *count * sizeof *buffer);
    }
    pthread_mutex_unlock(&c->lock);
    return report("aris_get_wavelengths", status);
}

/* The mode applies to every device. */
EXPORT int aris_set_trigger_mode(ctx *c, int mode)
{
    pthread_mutex_lock(&c->lock);
    int status = c->connected ? OK : fail(c, NOT_CONNECTED, "not connected: call aris_connect first");
    if (status == OK && (mode < SOFTWARE || mode > FREE_RUN_EDGE))
        status = fail(c, INVALID_ARGUMENT, "trigger mode %d is not 0..2", mode);
    if (status == OK) c->trigger_mode = mode;
    pthread_mutex_unlock(&c->lock);
    return report("aris_set_trigger_mode", status);
}

EXPORT int aris_get_trigger_mode(ctx *c, int index, int *mode, int *edge)
{
    device *d;
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    *mode = c->trigger_mode;
    *edge = c->trigger_mode == FREE_RUN_EDGE;
    pthread_mutex_unlock(&c->lock);
    return report("aris_get_trigger_mode", status);
}

EXPORT int aris_set_exposure_params(ctx *c, int index, int exposure_us, int averaging)
{
    device *d;
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    if (status == OK && (exposure_us <= 0 || averaging < 1))
        status = fail(c, INVALID_ARGUMENT, "exposure %d us and averaging %d: need exposure > 0, averaging >= 1",
                      exposure_us, averaging);
    if (status == OK) {
        d->exposure_us = exposure_us;
        d->averaging = averaging;
    }
    pthread_mutex_unlock(&c->lock);
    return report("aris_set_exposure_params", status);
}

EXPORT int aris_set_delay_params(ctx *c, int index, int delay_us)
{
    device *d;
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    if (status == OK && delay_us < 0) status = fail(c, INVALID_ARGUMENT, "delay %d us is below 0", delay_us);
    if (status == OK) d->delay_us = delay_us;
    pthread_mutex_unlock(&c->lock);
    return report("aris_set_delay_params", status);
}

EXPORT int aris_set_gain(ctx *c, int index, int gain)
{
    device *d;
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    if (status == OK && (gain < 1 || gain > 8)) status = fail(c, INVALID_ARGUMENT, "gain %d is not 1..8", gain);
    if (status == OK) d->gain = gain;
    pthread_mutex_unlock(&c->lock);
    return report("aris_set_gain", status);
}
