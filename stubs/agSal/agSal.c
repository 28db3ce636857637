/*
 * Stand-in for agSal.dll, and for the sensor-management server and RF sensors behind it, which
 * can't be had here. gcc builds it as a shared library named agSal.dll (see agSal.targets), so that
 * src/AgSalLib.cs runs against it unchanged.
 *
 * The sensor-management server is played from a registry file, sensors.txt in the directory given
 * to salSetSMSAddress, one sensor a line:
 *   name hostname latitude longitude elevation toneHz timeSyncAlarms signalAnalyzerAlarms
 * Each sensor receives one carrier at toneHz; its IQ samples are that carrier mixed down by the
 * stream's center frequency. Numbers (errors, attributes, states, modes) are those of AgSalLib.cs.
 */
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

/* The simulated sensor model */
#define SENSOR_SAMPLE_RATE_MAX          28e6
#define SENSOR_MEASURABLE_FREQ_MIN      9e3
#define SENSOR_MEASURABLE_FREQ_MAX      6.2e9
#define SENSOR_CENTER_FREQ_MIN          20e6
#define SENSOR_CENTER_FREQ_MAX          6e9
#define SENSOR_CENTER_FREQ_RESOLUTION   1.0
#define SENSOR_BANDWIDTH_RATIO          0.8     /* usable bandwidth per unit of sample rate */
#define SENSOR_TEMPERATURE              40.0    /* degrees Celsius */
#define SENSOR_FULL_SCALE_VOLTS         1.0
#define DEFAULT_BUFFER_SECONDS          2.0     /* queue size when maxBufferSeconds is 0 */
#define STUB_VERSION                    100
#define HEADER_VERSION                  1

/* Event types of this stand-in */
#define EVENT_ACQUISITION_STARTED       1
#define EVENT_ACQUISITION_ENDED         2

#define MAX_SENSOR_NAME                 64
#define MAX_SENSOR_HOSTNAME             64
#define MAX_GEOGRAPHIC_DATUM            64
#define MAX_UNIT                        32
#define MAX_SAMPLES_PER_TRANSFER_TCP    32768
#define MAX_SAMPLES_PER_TRANSFER_UDP    4096

enum {
    SAL_ERR_NONE = 0, SAL_ERR_NOT_IMPLEMENTED = -1, SAL_ERR_BUSY = -3, SAL_ERR_PARAM = -8,
    SAL_ERR_MEAS_IN_PROGRESS = -9, SAL_ERR_NO_RESULT = -10, SAL_ERR_INVALID_SENSOR_NAME = -14,
    SAL_ERR_INVALID_REQUEST = -16, SAL_ERR_DATA_CHANNEL_OPEN = -24, SAL_ERR_DATA_CHANNEL_NOT_OPEN = -25,
    SAL_ERR_SENSOR_NOT_CONNECTED = -27, SAL_ERR_NO_DATA_AVAILABLE = -28, SAL_ERR_NO_SMS = -29,
    SAL_ERR_BUFFER_TOO_SMALL = -30
};

static const char *errorTexts[] = {
    "No error", "Not implemented", "Unknown error", "Sensor busy", "Result truncated", "Aborted",
    "No RPC result", "RPC failed", "Invalid parameter", "Measurement in progress", "No result",
    "Sensor name exists", "Invalid calibration file", "No such antenna path", "Invalid sensor name",
    "Invalid measurement ID", "Invalid request", "Missing map parameters", "Too late",
    "HTTP transport error", "No sensors", "Not enough time series", "Native error",
    "Bad sensor location", "Data channel already open", "Data channel not open", "Socket error",
    "Sensor not connected", "No data available", "No sensor-management server", "Buffer too small",
    "Diagnostic error", "Queue empty"
};

enum { MODE_NONE = 0, MODE_WAVEFORM_MONITORING = 2 };
enum { SERVICE_NONE = 0, SERVICE_IQ = 1, SERVICE_DIAGNOSTICS = 2 };
enum { IQ_STATE_INIT = 1, IQ_STATE_STOPPED, IQ_STATE_STREAMING, IQ_STATE_WAITING_FOR_TRIGGER,
       IQ_STATE_BLOCK_ACQUISITION, IQ_STATE_BLOCK_TRANSFER };
enum { IQ_MODE_STREAM = 0, IQ_MODE_BLOCK, IQ_MODE_NUM };
enum { DATA_COMPLEX32 = 0, DATA_COMPLEX16, DATA_NUM };
enum { PROTOCOL_UDP = 0, PROTOCOL_TCP };
enum { IQ_COMMAND_FLUSH_BUFFER = 0 };
enum { SENSOR_ATTR_COMPLEX_SAMPLE_RATE_MAX = 0, SENSOR_ATTR_MEASURABLE_FREQ_MIN = 5,
       SENSOR_ATTR_MEASURABLE_FREQ_MAX, SENSOR_ATTR_CENTER_FREQ_MIN, SENSOR_ATTR_CENTER_FREQ_MAX,
       SENSOR_ATTR_CENTER_FREQ_RESOLUTION };
enum { IQ_ATTR_DELAY_MAX_SECONDS = 0, IQ_ATTR_DELAY_SECONDS, IQ_ATTR_LAST_SEQUENCE_NUMBER,
       IQ_ATTR_STATE, IQ_ATTR_USER_STREAM_ID, IQ_ATTR_XFER_SAMPLES_MAX, IQ_ATTR_XFER_BYTES_MAX,
       IQ_ATTR_NUM_SAMPLES, IQ_ATTR_SAMPLE_RATE, IQ_ATTR_CENTER_FREQUENCY, IQ_ATTR_ATTENUATION,
       IQ_ATTR_PREAMP, IQ_ATTR_ANTENNA, IQ_ATTR_IQ_MODE, IQ_ATTR_DATA_TYPE };

#define salSTATE_SAMPLE_LOSS        (1 << 0)
#define salSTATE_LAST_BLOCK         (1 << 4)
#define salCHANGE_RF_REF_FREQ       (1 << 1)
#define salCHANGE_ATTENUATION       (1 << 4)
#define salCHANGE_ANTENNA           (1 << 7)
#define salCHANGE_ALL               0xff

/* The structs that AgSalLib.cs marshals, in its field order */
typedef struct {
    double latitude, longitude, elevation;
    char geographicDatum[MAX_GEOGRAPHIC_DATUM];
    double x_offset, y_offset, z_offset;
    char xyz_unit[MAX_UNIT];
    uint32_t latitudeType, longitudeType;
    double rotation;
} salLocation;

typedef struct {
    char name[MAX_SENSOR_NAME];
    int32_t lastHeardFrom;
    salLocation location;
    int16_t currentMode, timeSyncAlarms, signalAnalyzerAlarms, systemAlarms;
    char hostname[MAX_SENSOR_HOSTNAME];
} salSensorStatus;

typedef struct {
    uint32_t type, time;
    char message[81], name[81];
} salEvent;

typedef struct {
    uint32_t version, timestampSeconds, timestampNSeconds, valid, changeIndicator;
    double latitude, longitude, altitude, speed, heading, trackAngle, magneticVariation;
} salGps;

typedef struct {
    uint32_t version, sequenceNumber, numSamples;
    int32_t dataType;
    uint32_t streamIdentifier, userStreamId, timestampSec, timestampNsec;
    uint32_t stateEventIndicator, rfStatus, changeIndicator, antenna;
    double bandwidth, centerFrequency, scaleToVolts, dataFullScale, attenuation, sampleRate,
        temperature;
    salGps gps;
    int32_t pSamples, reserved;
} salIqDataHeader;

typedef struct { int32_t reserved1, reserved2, reserved3, id; } salIqArg;

typedef struct {
    uint32_t numSamples;
    double sampleRate, centerFrequency, attenuation;
    uint32_t preamp, antenna;
    int32_t iqMode, dataType;
    double maxBufferSeconds;
} salIqParameters;

typedef void (*salEventCallback)(salEvent *event, int32_t workspace);
typedef int32_t (*salIqDataCallback)(salIqDataHeader *header);

/* A registry line */
typedef struct {
    salSensorStatus status;
    double toneHz;
} Sensor;

typedef struct Block {
    struct Block *next;
    salIqDataHeader header;
    size_t bytes;
    char data[];
} Block;

typedef struct {
    uint32_t handle;                /* 0 while no stream is open */
    uint32_t maxTransfer;           /* the protocol's largest transfer, in samples */
    salIqDataCallback callback;
    salIqParameters params;
    int32_t state;
    unsigned acquisition;           /* id of the running acquisition, 0 when none runs */
    uint32_t userStreamId;
    uint32_t sequence;              /* blocks made by the stream */
    uint32_t changes;               /* salCHANGE_ bits for the next block */
    uint32_t lossPending;           /* salSTATE_SAMPLE_LOSS for the next block read */
    uint64_t sampleIndex;           /* samples made since the acquisition started */
    struct timespec startTime;
    Block *head, *tail;
    uint64_t queuedSamples;
} Stream;

typedef struct Connection {
    struct Connection *next;
    uint32_t handle;
    char application[256];
    Sensor sensor;
    int32_t service;
    int32_t lastError;
    salEventCallback eventCallback;
    uint32_t eventWorkspace;
    Stream stream;
} Connection;

typedef struct SensorList {
    struct SensorList *next;
    int handle, count, position;
    Sensor *sensors;
} SensorList;

/* An event to deliver once the lock is released */
typedef struct {
    salEventCallback callback;
    uint32_t workspace;
    salEvent event;
} Notice;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static char smsHostname[256];
static short smsPort;
static char smsDirectory[4096] = ".";
static Connection *connections;
static SensorList *sensorLists;
static uint32_t lastHandle;
static unsigned lastAcquisition;

static Connection *connection(uint32_t handle)
{
    Connection *c = connections;
    while (c && c->handle != handle)
        c = c->next;
    return c;
}

static Connection *open_stream(uint32_t handle)
{
    Connection *c = connections;
    while (c && (handle == 0 || c->stream.handle != handle))
        c = c->next;
    return c;
}

static Connection *find_acquisition(unsigned id)
{
    Connection *c = connections;
    while (c && c->stream.acquisition != id)
        c = c->next;
    return c;
}

/* Records a failed call's error on its connection and releases the lock. */
static int32_t finish(Connection *c, int32_t err)
{
    if (c && err != SAL_ERR_NONE)
        c->lastError = err;
    pthread_mutex_unlock(&lock);
    return err;
}

static void make_notice(Connection *c, uint32_t type, const char *message, Notice *notice)
{
    memset(notice, 0, sizeof *notice);
    notice->callback = c->eventCallback;
    notice->workspace = c->eventWorkspace;
    notice->event.type = type;
    notice->event.time = (uint32_t)time(NULL);
    snprintf(notice->event.message, sizeof notice->event.message, "%s", message);
    snprintf(notice->event.name, sizeof notice->event.name, "%s", c->sensor.status.name);
}

static void deliver(const Notice *notice)
{
    salEvent event = notice->event;
    if (notice->callback)
        notice->callback(&event, (int32_t)notice->workspace);
}

/* Releases the lock after a call that succeeded, then delivers its event. */
static int32_t finish_and_deliver(const Notice *notice)
{
    pthread_mutex_unlock(&lock);
    deliver(notice);
    return SAL_ERR_NONE;
}

/* Reads the registry into *sensors; -1 when it can't be read. */
static int read_registry(Sensor **sensors)
{
    char path[sizeof smsDirectory + 16], line[512];
    struct stat info;
    int count = 0, timeSyncAlarms, signalAnalyzerAlarms;
    Sensor s;

    snprintf(path, sizeof path, "%s/sensors.txt", smsDirectory);
    FILE *file = fopen(path, "r");
    if (!file)
        return -1;
    fstat(fileno(file), &info);
    *sensors = NULL;
    while (fgets(line, sizeof line, file)) {
        memset(&s, 0, sizeof s);
        salLocation *l = &s.status.location;
        if (sscanf(line, "%63s %63s %lf %lf %lf %lf %d %d", s.status.name, s.status.hostname,
                   &l->latitude, &l->longitude, &l->elevation, &s.toneHz, &timeSyncAlarms,
                   &signalAnalyzerAlarms) != 8)
            continue;
        strcpy(l->geographicDatum, "WGS84");
        strcpy(l->xyz_unit, "m");
        s.status.timeSyncAlarms = (int16_t)timeSyncAlarms;
        s.status.signalAnalyzerAlarms = (int16_t)signalAnalyzerAlarms;
        s.status.lastHeardFrom = (int32_t)info.st_mtime;
        *sensors = realloc(*sensors, (count + 1) * sizeof s);
        (*sensors)[count++] = s;
    }
    fclose(file);
    return count;
}

static double buffer_seconds(const Stream *s)
{
    return s->params.maxBufferSeconds > 0 ? s->params.maxBufferSeconds : DEFAULT_BUFFER_SECONDS;
}

static uint32_t bytes_per_sample(int32_t dataType)
{
    return dataType == DATA_COMPLEX16 ? 2 * sizeof(int16_t) : 2 * sizeof(int32_t);
}

static int valid_parameters(const salIqParameters *p)
{
    return p->numSamples > 0 && p->sampleRate > 0 && p->sampleRate <= SENSOR_SAMPLE_RATE_MAX &&
        p->centerFrequency >= SENSOR_CENTER_FREQ_MIN && p->centerFrequency <= SENSOR_CENTER_FREQ_MAX &&
        p->iqMode >= 0 && p->iqMode < IQ_MODE_NUM && p->dataType >= 0 && p->dataType < DATA_NUM;
}

static void flush(Stream *s)
{
    while (s->head) {
        Block *b = s->head;
        s->head = b->next;
        free(b);
    }
    s->tail = NULL;
    s->queuedSamples = 0;
}

/* Ends a running acquisition: state Stopped and an event for the sensor's handler. */
static void end_acquisition(Connection *c, Notice *notice)
{
    if (!c->stream.acquisition)
        return;
    c->stream.acquisition = 0;
    c->stream.state = IQ_STATE_STOPPED;
    pthread_cond_broadcast(&wake);
    make_notice(c, EVENT_ACQUISITION_ENDED, "IQ acquisition ended", notice);
}

static void close_stream(Connection *c, Notice *notice)
{
    end_acquisition(c, notice);
    flush(&c->stream);
    memset(&c->stream, 0, sizeof c->stream);
}

/* Makes the stream's next block of n samples into *header and queues it; 0 when it is dropped. */
static int make_block(Connection *c, uint32_t n, uint32_t flags, salIqDataHeader *header)
{
    Stream *s = &c->stream;
    const salIqParameters *p = &s->params;
    double fullScale = p->dataType == DATA_COMPLEX16 ? 32767.0 : 2147483647.0;
    double offset = c->sensor.toneHz - p->centerFrequency;
    double amplitude = fabs(offset) > p->sampleRate / 2 ? 0 : fullScale * pow(10, -p->attenuation / 20);
    uint64_t first = s->sampleIndex;
    int64_t nsec = s->startTime.tv_nsec + llround(first * 1e9 / p->sampleRate);

    s->sequence++;
    s->sampleIndex += n;
    if (p->iqMode == IQ_MODE_STREAM && s->queuedSamples + n > buffer_seconds(s) * p->sampleRate) {
        s->lossPending = salSTATE_SAMPLE_LOSS;
        return 0;
    }

    memset(header, 0, sizeof *header);
    header->version = HEADER_VERSION;
    header->sequenceNumber = s->sequence;
    header->numSamples = n;
    header->dataType = p->dataType;
    header->streamIdentifier = s->handle;
    header->userStreamId = s->userStreamId;
    header->timestampSec = (uint32_t)(s->startTime.tv_sec + nsec / 1000000000);
    header->timestampNsec = (uint32_t)(nsec % 1000000000);
    header->stateEventIndicator = flags;
    header->changeIndicator = s->changes;
    header->antenna = p->antenna;
    header->bandwidth = p->sampleRate * SENSOR_BANDWIDTH_RATIO;
    header->centerFrequency = p->centerFrequency;
    header->scaleToVolts = SENSOR_FULL_SCALE_VOLTS / fullScale;
    header->dataFullScale = fullScale;
    header->attenuation = p->attenuation;
    header->sampleRate = p->sampleRate;
    header->temperature = SENSOR_TEMPERATURE;
    header->gps.version = HEADER_VERSION;
    header->gps.timestampSeconds = header->timestampSec;
    header->gps.timestampNSeconds = header->timestampNsec;
    header->gps.valid = 1;
    header->gps.latitude = c->sensor.status.location.latitude;
    header->gps.longitude = c->sensor.status.location.longitude;
    header->gps.altitude = c->sensor.status.location.elevation;
    s->changes = 0;

    size_t bytes = (size_t)n * bytes_per_sample(p->dataType);
    Block *b = malloc(sizeof *b + bytes);
    b->next = NULL;
    b->header = *header;
    b->bytes = bytes;
    for (uint32_t i = 0; i < n; i++) {
        double cycles = offset * (double)(first + i) / p->sampleRate;
        double phase = 2 * M_PI * (cycles - floor(cycles));
        double re = amplitude * cos(phase), im = amplitude * sin(phase);
        if (p->dataType == DATA_COMPLEX16) {
            ((int16_t *)b->data)[2 * i] = (int16_t)lround(re);
            ((int16_t *)b->data)[2 * i + 1] = (int16_t)lround(im);
        } else {
            ((int32_t *)b->data)[2 * i] = (int32_t)llround(re);
            ((int32_t *)b->data)[2 * i + 1] = (int32_t)llround(im);
        }
    }
    if (s->tail)
        s->tail->next = b;
    else
        s->head = b;
    s->tail = b;
    s->queuedSamples += n;
    return 1;
}

/*
 * Makes the blocks of acquisition id until it ends, calling the data callback after each with no
 * lock held. Stream mode: a block of numSamples (at most a transfer) each numSamples / sampleRate
 * seconds. Block mode: numSamples at once, in transfers, the last flagged. Called with the lock held.
 */
static void acquire(unsigned id)
{
    struct timespec due;
    Connection *c;
    salIqDataHeader header;

    clock_gettime(CLOCK_REALTIME, &due);
    while ((c = find_acquisition(id)) != NULL) {
        Stream *s = &c->stream;
        uint32_t n = s->params.numSamples < s->maxTransfer ? s->params.numSamples : s->maxTransfer;
        uint32_t flags = 0;
        if (s->params.iqMode == IQ_MODE_BLOCK) {
            uint64_t left = s->params.numSamples - s->sampleIndex;
            if (left == 0)
                break;
            if (left <= n) {
                n = (uint32_t)left;
                flags = salSTATE_LAST_BLOCK;
                s->state = IQ_STATE_BLOCK_TRANSFER;
            }
        } else {
            double at = due.tv_nsec + s->params.numSamples / s->params.sampleRate * 1e9;
            due.tv_sec += (time_t)(at / 1e9);
            due.tv_nsec = (long)fmod(at, 1e9);
            int waited = 0;
            while (waited != ETIMEDOUT && find_acquisition(id))
                waited = pthread_cond_timedwait(&wake, &lock, &due);
            if ((c = find_acquisition(id)) == NULL)
                break;
        }
        salIqDataCallback callback = c->stream.callback;
        if (make_block(c, n, flags, &header) && callback) {
            pthread_mutex_unlock(&lock);
            callback(&header);
            pthread_mutex_lock(&lock);
        }
    }
}

static void *stream_worker(void *id)
{
    pthread_mutex_lock(&lock);
    acquire((unsigned)(uintptr_t)id);
    pthread_mutex_unlock(&lock);
    return NULL;
}

EXPORT int32_t salSetSMSAddress(const char *hostname, short port, const char *directory)
{
    pthread_mutex_lock(&lock);
    snprintf(smsHostname, sizeof smsHostname, "%s", hostname ? hostname : "");
    smsPort = port;
    snprintf(smsDirectory, sizeof smsDirectory, "%s", directory ? directory : ".");
    return finish(NULL, SAL_ERR_NONE);
}

EXPORT int32_t salOpenSensorList(int *sensorList, int *numSensors)
{
    pthread_mutex_lock(&lock);
    Sensor *sensors;
    int count = read_registry(&sensors);
    if (count < 0)
        return finish(NULL, SAL_ERR_NO_SMS);
    for (int i = 0; i < count; i++)
        for (Connection *c = connections; c; c = c->next)
            if (c->service == SERVICE_IQ && strcmp(c->sensor.status.name, sensors[i].status.name) == 0)
                sensors[i].status.currentMode = MODE_WAVEFORM_MONITORING;
    SensorList *list = calloc(1, sizeof *list);
    list->handle = (int)++lastHandle;
    list->count = count;
    list->sensors = sensors;
    list->next = sensorLists;
    sensorLists = list;
    *sensorList = list->handle;
    *numSensors = count;
    return finish(NULL, SAL_ERR_NONE);
}

EXPORT int32_t salGetNextSensor(int sensorList, salSensorStatus *status)
{
    pthread_mutex_lock(&lock);
    SensorList *list = sensorLists;
    while (list && list->handle != sensorList)
        list = list->next;
    if (!list)
        return finish(NULL, SAL_ERR_PARAM);
    if (list->position == list->count)
        return finish(NULL, SAL_ERR_NO_RESULT);
    *status = list->sensors[list->position++].status;
    return finish(NULL, SAL_ERR_NONE);
}

EXPORT int32_t salCloseSensorList(int sensorList)
{
    pthread_mutex_lock(&lock);
    for (SensorList **p = &sensorLists; *p; p = &(*p)->next)
        if ((*p)->handle == sensorList) {
            SensorList *list = *p;
            *p = list->next;
            free(list->sensors);
            free(list);
            return finish(NULL, SAL_ERR_NONE);
        }
    return finish(NULL, SAL_ERR_PARAM);
}

/* Closes the connection's stream and frees it. */
static void disconnect(Connection *c, Notice *notice)
{
    close_stream(c, notice);
    for (Connection **p = &connections; *p; p = &(*p)->next)
        if (*p == c) {
            *p = c->next;
            break;
        }
    free(c);
}

EXPORT int32_t salConnectSensor(uint32_t *sensorHandle, const char *sensorName,
                                const char *applicationName, int stopCurrentApp)
{
    Sensor *sensors, sensor;
    Connection *holder;
    Notice notice;
    int found = 0;

    pthread_mutex_lock(&lock);
    int count = read_registry(&sensors);
    if (count < 0)
        return finish(NULL, SAL_ERR_NO_SMS);
    for (int i = 0; i < count && !found; i++)
        if (strcmp(sensors[i].status.name, sensorName) == 0) {
            sensor = sensors[i];
            found = 1;
        }
    free(sensors);
    if (!found)
        return finish(NULL, SAL_ERR_INVALID_SENSOR_NAME);
    for (;;) {
        for (holder = connections; holder; holder = holder->next)
            if (strcmp(holder->sensor.status.name, sensorName) == 0 &&
                strcmp(holder->application, applicationName) != 0)
                break;
        if (!holder)
            break;
        if (!stopCurrentApp)
            return finish(NULL, SAL_ERR_BUSY);
        memset(&notice, 0, sizeof notice);
        disconnect(holder, &notice);
        finish_and_deliver(&notice);
        pthread_mutex_lock(&lock);
    }
    Connection *c = calloc(1, sizeof *c);
    c->handle = ++lastHandle;
    snprintf(c->application, sizeof c->application, "%s", applicationName);
    c->sensor = sensor;
    c->next = connections;
    connections = c;
    *sensorHandle = c->handle;
    return finish(NULL, SAL_ERR_NONE);
}

EXPORT int32_t salDisconnectSensor(uint32_t sensorHandle)
{
    Notice notice = {0};
    pthread_mutex_lock(&lock);
    Connection *c = connection(sensorHandle);
    if (!c)
        return finish(NULL, SAL_ERR_SENSOR_NOT_CONNECTED);
    disconnect(c, &notice);
    return finish_and_deliver(&notice);
}

EXPORT int32_t salValidSensorHandle(uint32_t sensorHandle)
{
    pthread_mutex_lock(&lock);
    return finish(NULL, connection(sensorHandle) ? SAL_ERR_NONE : SAL_ERR_SENSOR_NOT_CONNECTED);
}

EXPORT int32_t salSetService(uint32_t sensorHandle, int32_t service)
{
    pthread_mutex_lock(&lock);
    Connection *c = connection(sensorHandle);
    if (!c)
        return finish(NULL, SAL_ERR_SENSOR_NOT_CONNECTED);
    if (service < SERVICE_NONE || service > SERVICE_DIAGNOSTICS)
        return finish(c, SAL_ERR_PARAM);
    c->service = service;
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salGetSensorAttribute(uint32_t sensorHandle, int32_t attribute, void *value, int size)
{
    double result;
    pthread_mutex_lock(&lock);
    Connection *c = connection(sensorHandle);
    if (!c)
        return finish(NULL, SAL_ERR_SENSOR_NOT_CONNECTED);
    switch (attribute) {
    case SENSOR_ATTR_COMPLEX_SAMPLE_RATE_MAX: result = SENSOR_SAMPLE_RATE_MAX; break;
    case SENSOR_ATTR_MEASURABLE_FREQ_MIN: result = SENSOR_MEASURABLE_FREQ_MIN; break;
    case SENSOR_ATTR_MEASURABLE_FREQ_MAX: result = SENSOR_MEASURABLE_FREQ_MAX; break;
    case SENSOR_ATTR_CENTER_FREQ_MIN: result = SENSOR_CENTER_FREQ_MIN; break;
    case SENSOR_ATTR_CENTER_FREQ_MAX: result = SENSOR_CENTER_FREQ_MAX; break;
    case SENSOR_ATTR_CENTER_FREQ_RESOLUTION: result = SENSOR_CENTER_FREQ_RESOLUTION; break;
    default: return finish(c, SAL_ERR_NOT_IMPLEMENTED);
    }
    if (size < (int)sizeof result)
        return finish(c, SAL_ERR_BUFFER_TOO_SMALL);
    memcpy(value, &result, sizeof result);
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salGetErrno(uint32_t sensorHandle)
{
    pthread_mutex_lock(&lock);
    Connection *c = connection(sensorHandle);
    return finish(NULL, c ? c->lastError : SAL_ERR_SENSOR_NOT_CONNECTED);
}

EXPORT int32_t salGetErrorString(int32_t error, int32_t language, char *text, unsigned short length)
{
    int count = sizeof errorTexts / sizeof *errorTexts;
    if (language != 0 || error > 0 || -error >= count)
        return SAL_ERR_PARAM;
    if (length > 0)
        snprintf(text, length, "%s", errorTexts[-error]);
    return SAL_ERR_NONE;
}

EXPORT void salGetVersion(int *version)
{
    *version = STUB_VERSION;
}

EXPORT int32_t salRegisterEventHandler(uint32_t sensorHandle, salEventCallback callback, uint32_t workspace)
{
    pthread_mutex_lock(&lock);
    Connection *c = connection(sensorHandle);
    if (!c)
        return finish(NULL, SAL_ERR_SENSOR_NOT_CONNECTED);
    c->eventCallback = callback;
    c->eventWorkspace = workspace;
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salIqOpenDataStream(uint32_t *streamHandle, uint32_t sensorHandle, int32_t protocol,
                                   salIqDataCallback callback, uint32_t workspace)
{
    (void)workspace;
    pthread_mutex_lock(&lock);
    Connection *c = connection(sensorHandle);
    if (!c)
        return finish(NULL, SAL_ERR_SENSOR_NOT_CONNECTED);
    if (c->stream.handle)
        return finish(c, SAL_ERR_DATA_CHANNEL_OPEN);
    if (protocol != PROTOCOL_UDP && protocol != PROTOCOL_TCP)
        return finish(c, SAL_ERR_PARAM);
    c->stream.handle = ++lastHandle;
    c->stream.maxTransfer = protocol == PROTOCOL_TCP ? MAX_SAMPLES_PER_TRANSFER_TCP : MAX_SAMPLES_PER_TRANSFER_UDP;
    c->stream.callback = callback;
    c->stream.state = IQ_STATE_INIT;
    *streamHandle = c->stream.handle;
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salIqCloseDataStream(uint32_t streamHandle)
{
    Notice notice = {0};
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    close_stream(c, &notice);
    return finish_and_deliver(&notice);
}

EXPORT int32_t salIqSetParameters(uint32_t streamHandle, const salIqParameters *parameters)
{
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    if (!valid_parameters(parameters))
        return finish(c, SAL_ERR_PARAM);
    if (c->stream.acquisition)
        return finish(c, SAL_ERR_MEAS_IN_PROGRESS);
    c->stream.params = *parameters;
    c->stream.state = IQ_STATE_STOPPED;
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salIqStart(uint32_t streamHandle, const salIqArg *arg)
{
    Notice notice;
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    Stream *s = &c->stream;
    if (s->state == IQ_STATE_INIT)
        return finish(c, SAL_ERR_INVALID_REQUEST);
    if (s->acquisition)
        return finish(c, SAL_ERR_MEAS_IN_PROGRESS);
    unsigned id = s->acquisition = ++lastAcquisition;
    s->state = s->params.iqMode == IQ_MODE_BLOCK ? IQ_STATE_BLOCK_ACQUISITION : IQ_STATE_STREAMING;
    s->userStreamId = (uint32_t)arg->id;
    s->sampleIndex = 0;
    s->changes = salCHANGE_ALL;
    s->lossPending = 0;
    flush(s);
    clock_gettime(CLOCK_REALTIME, &s->startTime);
    make_notice(c, EVENT_ACQUISITION_STARTED, "IQ acquisition started", &notice);
    finish_and_deliver(&notice);

    pthread_mutex_lock(&lock);
    c = find_acquisition(id);
    if (c && c->stream.params.iqMode == IQ_MODE_BLOCK) {
        acquire(id);
    } else if (c) {
        pthread_t worker;
        pthread_create(&worker, NULL, stream_worker, (void *)(uintptr_t)id);
        pthread_detach(worker);
    }
    return finish(NULL, SAL_ERR_NONE);
}

EXPORT int32_t salIqStop(uint32_t streamHandle)
{
    Notice notice = {0};
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    end_acquisition(c, &notice);
    return finish_and_deliver(&notice);
}

/* Changes one stream parameter, at offset in salIqParameters, for the next block. */
static int32_t adjust(uint32_t streamHandle, size_t offset, const void *value, size_t size, uint32_t change)
{
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    salIqParameters p = c->stream.params;
    memcpy((char *)&p + offset, value, size);
    if (!valid_parameters(&p))
        return finish(c, SAL_ERR_PARAM);
    c->stream.params = p;
    c->stream.changes |= change;
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salIqAdjustCenterFrequency(uint32_t streamHandle, double centerFrequency)
{
    return adjust(streamHandle, offsetof(salIqParameters, centerFrequency), &centerFrequency,
                  sizeof centerFrequency, salCHANGE_RF_REF_FREQ);
}

EXPORT int32_t salIqAdjustAttenuation(uint32_t streamHandle, double attenuation)
{
    return adjust(streamHandle, offsetof(salIqParameters, attenuation), &attenuation,
                  sizeof attenuation, salCHANGE_ATTENUATION);
}

EXPORT int32_t salIqAdjustAntenna(uint32_t streamHandle, uint32_t antenna)
{
    return adjust(streamHandle, offsetof(salIqParameters, antenna), &antenna, sizeof antenna,
                  salCHANGE_ANTENNA);
}

EXPORT int32_t salIqSendCommand(uint32_t streamHandle, int32_t command)
{
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    if (command != IQ_COMMAND_FLUSH_BUFFER)
        return finish(c, SAL_ERR_PARAM);
    flush(&c->stream);
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salIqGetAttribute(uint32_t streamHandle, int32_t attribute, void *value)
{
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    const Stream *s = &c->stream;
    const salIqParameters *p = &s->params;
    double *real = value;
    int32_t *whole = value;
    switch (attribute) {
    case IQ_ATTR_DELAY_MAX_SECONDS: *real = buffer_seconds(s); break;
    case IQ_ATTR_DELAY_SECONDS: *real = s->queuedSamples ? s->queuedSamples / p->sampleRate : 0; break;
    case IQ_ATTR_SAMPLE_RATE: *real = p->sampleRate; break;
    case IQ_ATTR_CENTER_FREQUENCY: *real = p->centerFrequency; break;
    case IQ_ATTR_ATTENUATION: *real = p->attenuation; break;
    case IQ_ATTR_LAST_SEQUENCE_NUMBER: *whole = (int32_t)s->sequence; break;
    case IQ_ATTR_STATE: *whole = s->state; break;
    case IQ_ATTR_USER_STREAM_ID: *whole = (int32_t)s->userStreamId; break;
    case IQ_ATTR_XFER_SAMPLES_MAX: *whole = (int32_t)s->maxTransfer; break;
    case IQ_ATTR_XFER_BYTES_MAX: *whole = (int32_t)(s->maxTransfer * bytes_per_sample(p->dataType)); break;
    case IQ_ATTR_NUM_SAMPLES: *whole = (int32_t)p->numSamples; break;
    case IQ_ATTR_PREAMP: *whole = (int32_t)p->preamp; break;
    case IQ_ATTR_ANTENNA: *whole = (int32_t)p->antenna; break;
    case IQ_ATTR_IQ_MODE: *whole = p->iqMode; break;
    case IQ_ATTR_DATA_TYPE: *whole = p->dataType; break;
    default: return finish(c, SAL_ERR_PARAM);
    }
    return finish(c, SAL_ERR_NONE);
}

EXPORT int32_t salIqGetData(uint32_t streamHandle, salIqDataHeader *header, void *data, uint32_t maxDataBytes)
{
    Notice notice = {0};
    pthread_mutex_lock(&lock);
    Connection *c = open_stream(streamHandle);
    if (!c)
        return finish(NULL, SAL_ERR_DATA_CHANNEL_NOT_OPEN);
    Stream *s = &c->stream;
    Block *b = s->head;
    if (!b)
        return finish(c, SAL_ERR_NO_DATA_AVAILABLE);
    if (b->bytes > maxDataBytes)
        return finish(c, SAL_ERR_BUFFER_TOO_SMALL);
    *header = b->header;
    header->stateEventIndicator |= s->lossPending;
    s->lossPending = 0;
    memcpy(data, b->data, b->bytes);
    s->head = b->next;
    if (!s->head)
        s->tail = NULL;
    s->queuedSamples -= b->header.numSamples;
    free(b);
    if ((header->stateEventIndicator & salSTATE_LAST_BLOCK) && s->state == IQ_STATE_BLOCK_TRANSFER)
        end_acquisition(c, &notice);
    return finish_and_deliver(&notice);
}
