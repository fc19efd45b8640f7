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
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

/* aris_status, as ArisStatus in src/Aris.cs lists it */
enum { OK = 0, INVALID_ARGUMENT = -1, NO_DEVICE = -2, NOT_CONNECTED = -3, INVALID_STATE = -4,
       TIMEOUT = -5, DEVICE_ERROR = -6, COMMUNICATION = -7, BUFFER_TOO_SMALL = -8,
       NOT_SUPPORTED = -9, INTERNAL = -100 };
enum { IDLE = 0, WAITING_FOR_TRIGGER = 1, TAKING_SPECTRUM = 2 };  /* DeviceState */
enum { SOFTWARE = 0, EXTERNAL = 1, FREE_RUN_EDGE = 2 };           /* TriggerMode */

/* The simulated sensor */
#define FULL_SCALE 65535.0
#define DARK_OFFSET 1000.0   /* counts */
#define DARK_CURRENT 0.002   /* counts per us of exposure */
#define READ_NOISE 8.0       /* counts rms per readout */
#define SATURATED 0x1        /* ErrorFlags bit */
#define DARK_APPLIED 0x1     /* AppliedProcessing bit */

/* Laid out as NativeDeviceInfo and NativeStatusInfo in src/ArisNative.cs. */
typedef struct {
    char serial[64];
    int pixel_count, start_pixel, end_pixel, fw_major, fw_minor, fw_build, fw_revision;
} device_info;
typedef struct { int status, available_spectra; } status_info;
/* Laid out as NativeFrameInfo. */
typedef struct {
    int exposure_us, averaging;
    uint32_t time_10us, date_days;
    int pixel_count, data_format;
    float load_level, sensor_temperature, dark_avg, readout_noise;
    uint16_t applied_processing, error_flags, intensity_unit, dark_subtracted;
} frame_info;

typedef void (*spectrum_cb)(void *user, const char *serial, const float *wavelengths, int wavelength_count,
                            const float *spectrum, int spectrum_count);
typedef void (*batch_cb)(void *user, const char *serial, const float *wavelengths, int wavelength_count,
                         const float *spectra, int frame_count, int spectrum_count);
typedef void (*error_cb)(void *user, const char *serial, const char *message);

typedef struct {
    device_info info;
    float *wl;     /* calibration, nm per pixel */
    float *light;  /* the light source seen at each pixel, counts per us at gain 1 */
    float *dark;   /* the dark spectrum kept, or NULL */
    int exposure_us, averaging, delay_us, gain, state, available, subtract;
    double temperature;
    uint32_t noise;  /* xorshift state */
} device;

typedef struct aris_context {
    pthread_mutex_t lock;
    char error[256];
    int connected, count, trigger_mode;
    unsigned session;  /* counts connects, so that a blocking call sees a disconnect */
    device *dev;
    /* the measurement and its worker thread */
    pthread_t worker;
    int has_worker, measuring, cut;
    _Atomic int stop;  /* read by the worker without the lock */
    spectrum_cb on_spectrum;
    batch_cb on_batch;
    error_cb on_error;
    void *user;
    int exposure_us, averaging, delay_us, rounds;  /* rounds: measureCount, or a batch's collections */
} ctx;

static int log_enabled;

static const char *status_text(int status)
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

/* Writes the call's line to stderr while logging is on, and hands its result on. */
static const char *trace(const char *call, const char *result)
{
    if (log_enabled) fprintf(stderr, "aris: %s -> %s\n", call, result);
    return result;
}

static int report(const char *call, int status)
{
    char line[64];
    snprintf(line, sizeof line, "%d %s", status, status_text(status));
    trace(call, line);
    return status;
}

EXPORT const char *aris_status_text(int status) { return trace("aris_status_text", status_text(status)); }

/* Keeps the message that aris_context_last_error returns; called with the lock held. */
static int fail(ctx *c, int status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(c->error, sizeof c->error, format, args);
    va_end(args);
    return status;
}

/* OK once connected, else NotConnected; called with the lock held. */
static int connection(ctx *c)
{
    return c->connected ? OK : fail(c, NOT_CONNECTED, "not connected: call aris_connect first");
}

/* The device at index, once connected; called with the lock held. */
static int find(ctx *c, int index, device **d)
{
    if (!c->connected) return connection(c);
    if (index < 0 || index >= c->count)
        return fail(c, INVALID_ARGUMENT, "device index %d out of range (%d devices)", index, c->count);
    *d = &c->dev[index];
    return OK;
}

/* Sleeps for us microseconds in slices of at most 1 ms; returns 1 as soon as a stop is asked for. */
static int nap(ctx *c, long long us)
{
    for (;;) {
        if (c->stop) return 1;
        if (us <= 0) return 0;
        long long slice = us < 1000 ? us : 1000;
        struct timespec t = { 0, slice * 1000 };
        nanosleep(&t, NULL);
        us -= slice;
    }
}

/* Stops the measurement's worker, if any, and waits for it to end: no callback comes after.
   With cut, a running measurement is cut off, and the worker reports it through on_error. */
static void halt(ctx *c, int cut)
{
    pthread_mutex_lock(&c->lock);
    int joinable = c->has_worker;
    pthread_t worker = c->worker;
    c->has_worker = 0;
    c->cut = cut && c->measuring;
    c->stop = joinable;
    pthread_mutex_unlock(&c->lock);
    if (!joinable) return;
    if (pthread_equal(worker, pthread_self()))
        pthread_detach(worker);  /* called from a callback: the worker ends once it returns */
    else
        pthread_join(worker, NULL);
}

EXPORT const char *aris_sdk_version(void) { return trace("aris_sdk_version", "1.0.0-stub"); }

EXPORT int aris_c_api_version(void)
{
    trace("aris_c_api_version", "1");
    return 1;
}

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

EXPORT const char *aris_context_last_error(ctx *c) { return trace("aris_context_last_error", c->error); }

/* The light source's narrow emission lines: nm, and counts per us at gain 1. */
static const double lines[][2] = { { 435.8, 6 }, { 546.1, 9 }, { 656.3, 5 }, { 763.5, 7 }, { 912.3, 4 } };

/* Simulated spectrometer i: odd ones have 1024 pixels, even ones 2048, and each its own
   calibration polynomial within 200 to 1100 nm, through which it sees the light source. */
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
    d->light = malloc(n * sizeof *d->light);
    for (int p = 0; p < n; p++) {
        double x = p / (n - 1.0), wl = start + span * (x + bend * x * x) / (1 + bend);
        double light = exp(-pow((wl - 650) / 300, 2));  /* the continuum */
        for (size_t k = 0; k < sizeof lines / sizeof lines[0]; k++)
            light += lines[k][1] * exp(-0.5 * pow((wl - lines[k][0]) / 1.2, 2));
        d->wl[p] = (float)wl;
        d->light[p] = (float)light;
    }
    d->exposure_us = 1000;
    d->averaging = d->gain = 1;
    d->temperature = 24.5 + 0.7 * i;
    d->noise = 2463534242u + 7919u * i;
}

/* Uniform in (0, 1], from the device's xorshift state. */
static double uniform(device *d)
{
    d->noise ^= d->noise << 13;
    d->noise ^= d->noise >> 17;
    d->noise ^= d->noise << 5;
    return (d->noise + 1.0) / 4294967296.0;
}

static double gauss(device *d) { return sqrt(-2 * log(uniform(d))) * cos(2 * M_PI * uniform(d)); }

/* One spectrum of d into out: the dark level, plus gain x exposure x the light source when lit,
   with readout and shot noise, each readout clipped at full scale and `averaging` of them
   averaged. Returns 1 when a readout saturated. Called with the lock held. */
static int readout(device *d, int exposure_us, int averaging, int lit, float *out)
{
    int saturated = 0;
    for (int p = 0; p < d->info.pixel_count; p++) {
        double signal = lit ? (double)d->gain * exposure_us * d->light[p] : 0, sum = 0;
        double level = DARK_OFFSET + DARK_CURRENT * exposure_us + signal;
        double sigma = sqrt(READ_NOISE * READ_NOISE + DARK_CURRENT * exposure_us + signal);
        for (int a = 0; a < averaging; a++) {
            double v = level + sigma * gauss(d);
            if (v >= FULL_SCALE) saturated = 1;
            sum += v < 0 ? 0 : v > FULL_SCALE ? FULL_SCALE : v;
        }
        out[p] = (float)(sum / averaging);
    }
    return saturated;
}

/* A lit spectrum of d into out, less the kept dark while subtraction is on; fills info when
   given. Called with the lock held. */
static void spectrum(device *d, int exposure_us, int averaging, float *out, frame_info *info)
{
    int n = d->info.pixel_count, saturated = readout(d, exposure_us, averaging, 1, out);
    double peak = 0, dark = 0;
    for (int p = 0; p < n; p++) {
        peak = out[p] > peak ? out[p] : peak;
        if (d->subtract) {
            dark += d->dark[p];
            out[p] -= d->dark[p];
        }
    }
    if (!info) return;
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    memset(info, 0, sizeof *info);
    info->exposure_us = exposure_us;
    info->averaging = averaging;
    info->date_days = (uint32_t)(now.tv_sec / 86400);
    /* the time of day in 10 us units; the uint32 field wraps */
    info->time_10us = (uint32_t)(now.tv_sec % 86400 * 100000LL + now.tv_nsec / 10000);
    info->pixel_count = n;
    info->load_level = (float)(peak / FULL_SCALE);
    info->sensor_temperature = (float)(d->temperature + 0.05 * gauss(d));
    info->dark_avg = d->subtract ? (float)(dark / n) : 0;
    info->readout_noise = (float)(READ_NOISE / sqrt(averaging));
    info->applied_processing = info->dark_subtracted = d->subtract ? DARK_APPLIED : 0;
    info->error_flags = saturated ? SATURATED : 0;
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
        c->session++;
    }
    pthread_mutex_unlock(&c->lock);
    return report("aris_connect", status);
}

EXPORT int aris_disconnect(ctx *c)
{
    halt(c, 1);
    pthread_mutex_lock(&c->lock);
    for (int i = 0; i < c->count; i++) {
        free(c->dev[i].wl);
        free(c->dev[i].light);
        free(c->dev[i].dark);
    }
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
    int status = connection(c);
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
    int status = connection(c);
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

/* The measurement's worker: `rounds` rounds, each one spectrum of every device, handed on one by
   one, or for a batch all of a device's spectra at the end. */
static void *work(void *arg)
{
    ctx *c = arg;
    pthread_mutex_lock(&c->lock);
    int n = c->count, batch = c->on_batch != NULL, external = c->trigger_mode == EXTERNAL;
    long long spectrum_us = c->delay_us + (long long)c->exposure_us * c->averaging;
    float **spectra = calloc(n, sizeof *spectra);
    for (int i = 0; i < n; i++)
        spectra[i] = malloc((size_t)c->dev[i].info.pixel_count * (batch ? c->rounds : 1) * sizeof **spectra);
    pthread_mutex_unlock(&c->lock);

    /* No trigger ever comes in External mode: the devices wait until the stop. */
    while (external && !nap(c, 1000000)) {}
    for (int r = 0; r < c->rounds && !nap(c, spectrum_us); r++)
        for (int i = 0; i < n && !c->stop; i++) {
            device *d = &c->dev[i];
            int px = d->info.pixel_count;
            float *out = spectra[i] + (batch ? (size_t)r * px : 0);
            pthread_mutex_lock(&c->lock);
            spectrum(d, c->exposure_us, c->averaging, out, NULL);
            d->available += batch;
            pthread_mutex_unlock(&c->lock);
            if (!batch) c->on_spectrum(c->user, d->info.serial, d->wl, px, out, px);
        }
    for (int i = 0; i < n && batch && !c->stop; i++) {
        device *d = &c->dev[i];
        c->on_batch(c->user, d->info.serial, d->wl, d->info.pixel_count, spectra[i], c->rounds,
                    d->info.pixel_count);
        pthread_mutex_lock(&c->lock);
        d->available = 0;
        pthread_mutex_unlock(&c->lock);
    }
    pthread_mutex_lock(&c->lock);
    int cut = c->cut;
    pthread_mutex_unlock(&c->lock);
    for (int i = 0; i < n && cut && c->on_error; i++)
        c->on_error(c->user, c->dev[i].info.serial, "measurement cut off: the device was disconnected");

    pthread_mutex_lock(&c->lock);
    c->measuring = c->stop = 0;
    for (int i = 0; i < n; i++) {
        c->dev[i].state = IDLE;
        c->dev[i].available = 0;
        free(spectra[i]);
    }
    pthread_mutex_unlock(&c->lock);
    free(spectra);
    return NULL;
}

/* Checks a measurement's arguments and starts its worker; the call returns at once. */
static int start(ctx *c, const char *call, spectrum_cb on_spectrum, batch_cb on_batch, error_cb on_error,
                 void *user, int exposure_us, int averaging, int delay_us, int rounds)
{
    int status = OK;
    pthread_mutex_lock(&c->lock);
    if (!c->connected)
        status = connection(c);
    else if ((!on_spectrum && !on_batch) || exposure_us <= 0 || averaging < 1 || delay_us < 0 || rounds < 1)
        status = fail(c, INVALID_ARGUMENT,
                      "callback %s, exposure %d us, averaging %d, delay %d us, count %d: need a callback, "
                      "exposure > 0, averaging >= 1, delay >= 0, count >= 1",
                      on_spectrum || on_batch ? "set" : "NULL", exposure_us, averaging, delay_us, rounds);
    else if (c->measuring)
        status = fail(c, INVALID_STATE, "a measurement is running: stop it first");
    else {
        if (c->has_worker) pthread_join(c->worker, NULL);  /* the last measurement has ended */
        c->on_spectrum = on_spectrum;
        c->on_batch = on_batch;
        c->on_error = on_error;
        c->user = user;
        c->exposure_us = exposure_us;
        c->averaging = averaging;
        c->delay_us = delay_us;
        c->rounds = rounds;
        c->measuring = c->has_worker = 1;
        for (int i = 0; i < c->count; i++)
            c->dev[i].state = c->trigger_mode == EXTERNAL ? WAITING_FOR_TRIGGER : TAKING_SPECTRUM;
        if (pthread_create(&c->worker, NULL, work, c) != 0) {
            c->measuring = c->has_worker = 0;
            for (int i = 0; i < c->count; i++) c->dev[i].state = IDLE;
            status = fail(c, INTERNAL, "could not start the measurement thread");
        }
    }
    pthread_mutex_unlock(&c->lock);
    return report(call, status);
}

EXPORT int aris_start_measurement(ctx *c, spectrum_cb on_spectrum, error_cb on_error, void *user,
                                  int exposure_us, int averaging, int delay_us, int measure_count)
{
    return start(c, "aris_start_measurement", on_spectrum, NULL, on_error, user,
                 exposure_us, averaging, delay_us, measure_count);
}

EXPORT int aris_start_batch_measurement(ctx *c, batch_cb on_batch, error_cb on_error, void *user,
                                        int exposure_us, int collections, int averaging, int delay_us)
{
    return start(c, "aris_start_batch_measurement", NULL, on_batch, on_error, user,
                 exposure_us, averaging, delay_us, collections);
}

EXPORT int aris_stop_measurement(ctx *c)
{
    halt(c, 0);
    return report("aris_stop_measurement", OK);
}

EXPORT int aris_is_measuring(ctx *c, int *measuring)
{
    pthread_mutex_lock(&c->lock);
    *measuring = c->measuring;
    pthread_mutex_unlock(&c->lock);
    return report("aris_is_measuring", OK);
}

/* Blocking: one frame of one device. timeout_ms above 0 bounds the wait; 0 bounds it at the
   frame's own time plus one second. */
EXPORT int aris_acquire_frame(ctx *c, int index, int exposure_us, int averaging, int delay_us, int timeout_ms,
                              float *wavelengths, int wavelength_capacity, int *wavelength_count,
                              float *spectrum_buffer, int spectrum_capacity, int *spectrum_count,
                              frame_info *info)
{
    device *d;
    unsigned session = 0;
    int external = 0, n = 0;
    long long frame_us = delay_us + (long long)exposure_us * averaging;
    long long bound_us = timeout_ms > 0 ? timeout_ms * 1000LL : frame_us + 1000000;
    *wavelength_count = *spectrum_count = 0;
    memset(info, 0, sizeof *info);
    pthread_mutex_lock(&c->lock);
    int status = find(c, index, &d);
    if (status == OK && c->measuring)
        status = fail(c, INVALID_STATE, "a measurement is running: stop it first");
    if (status == OK && (exposure_us <= 0 || averaging < 1 || delay_us < 0))
        status = fail(c, INVALID_ARGUMENT, "exposure %d us, averaging %d, delay %d us: need exposure > 0, "
                      "averaging >= 1, delay >= 0", exposure_us, averaging, delay_us);
    n = status == OK ? d->info.pixel_count : 0;
    if (status == OK && (!wavelengths || wavelength_capacity < n || !spectrum_buffer || spectrum_capacity < n))
        status = fail(c, BUFFER_TOO_SMALL, "buffers hold %d wavelengths and %d values, device %d has %d pixels",
                      wavelengths ? wavelength_capacity : 0, spectrum_buffer ? spectrum_capacity : 0, index, n);
    if (status == OK) {
        /* exposure and averaging are written to the device only when they change */
        if (d->exposure_us != exposure_us || d->averaging != averaging) {
            d->exposure_us = exposure_us;
            d->averaging = averaging;
            if (log_enabled) fprintf(stderr, "aris: device %d: exposure %d us, averaging %d written\n",
                                     index, exposure_us, averaging);
        }
        d->delay_us = delay_us;
        external = c->trigger_mode == EXTERNAL;
        d->state = external ? WAITING_FOR_TRIGGER : TAKING_SPECTRUM;
        session = c->session;
    }
    pthread_mutex_unlock(&c->lock);
    if (status != OK) return report("aris_acquire_frame", status);

    nap(c, external || frame_us > bound_us ? bound_us : frame_us);
    pthread_mutex_lock(&c->lock);
    if (!c->connected || c->session != session)
        status = fail(c, NOT_CONNECTED, "disconnected during the frame");
    else {
        d = &c->dev[index];
        d->state = IDLE;
        if (external)
            status = fail(c, TIMEOUT, "no trigger came within %lld ms (External trigger mode)", bound_us / 1000);
        else if (frame_us > bound_us)
            status = fail(c, TIMEOUT, "the frame takes %lld us, beyond its bound of %lld us", frame_us, bound_us);
        else {
            spectrum(d, exposure_us, averaging, spectrum_buffer, info);
            memcpy(wavelengths, d->wl, n * sizeof *wavelengths);
            *wavelength_count = *spectrum_count = n;
        }
    }
    pthread_mutex_unlock(&c->lock);
    return report("aris_acquire_frame", status);
}

/* The devices that index names, -1 for all: [*first, *end). Called with the lock held. */
static int pick(ctx *c, int index, int *first, int *end)
{
    device *d;
    *first = index == -1 ? 0 : index;
    *end = index == -1 ? c->count : index + 1;
    return index == -1 && c->connected ? OK : find(c, index, &d);
}

EXPORT int aris_take_dark_spectrum(ctx *c, int exposure_us, int averaging, int index)
{
    int first, end;
    pthread_mutex_lock(&c->lock);
    int status = pick(c, index, &first, &end);
    if (status == OK && c->measuring)
        status = fail(c, INVALID_STATE, "a measurement is running: stop it first");
    if (status == OK && (exposure_us <= 0 || averaging < 1))
        status = fail(c, INVALID_ARGUMENT, "exposure %d us and averaging %d: need exposure > 0, averaging >= 1",
                      exposure_us, averaging);
    for (int i = first; status == OK && i < end; i++) {
        device *d = &c->dev[i];
        if (!d->dark) d->dark = malloc(d->info.pixel_count * sizeof *d->dark);
        readout(d, exposure_us, averaging, 0, d->dark);  /* the light shut off */
    }
    pthread_mutex_unlock(&c->lock);
    if (status == OK) nap(c, (long long)exposure_us * averaging);
    return report("aris_take_dark_spectrum", status);
}

EXPORT int aris_set_subtract_dark(ctx *c, int enable, int index)
{
    int first, end;
    pthread_mutex_lock(&c->lock);
    int status = pick(c, index, &first, &end);
    for (int i = first; status == OK && enable && i < end; i++)
        if (!c->dev[i].dark)
            status = fail(c, INVALID_STATE, "device %d has no dark spectrum: take one first", i);
    for (int i = first; status == OK && i < end; i++) c->dev[i].subtract = enable != 0;
    pthread_mutex_unlock(&c->lock);
    return report("aris_set_subtract_dark", status);
}
