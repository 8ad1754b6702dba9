/* Stand-in for the Silicon Labs USBXpress driver library (SiUSBXp.dll), built as libSiUSBXp.so.
 * Behind the SI_* functions that UsbExpressDev_Core calls stand simulated Trident SR receivers that answer
 * the receiver's commands from their own state. The receivers plugged in are the serial numbers ("YYNNN",
 * one per line) of the file that the environment variable TRIDENT_SIM_RECEIVERS names, re-read on every
 * enumeration and every read or write: editing the file plugs a receiver in or pulls it out. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define SI_SUCCESS 0x00
#define SI_INVALID_HANDLE 0x01
#define SI_READ_ERROR 0x02
#define SI_WRITE_ERROR 0x03
#define SI_READ_TIMED_OUT 0x12
#define SI_DEVICE_NOT_FOUND 0xFF

#define RECORD 128
#define QUEUE 64            /* records a receiver holds unread */
#define MAX_RECEIVERS 16
#define DETECTION_PERIOD 2.0 /* seconds between two detections of the simulated tag */
#define GPS_TEST_STAGE 25.0  /* seconds each stage of a GPS test lasts */

typedef struct {
    char serial[8];                        /* USB serial number, as plugged */
    char config_serial[8], site[3][4];
    char pressure_adjust[4], temperature_adjust[4];
    int time_zone;
    double clock_offset;                   /* receiver clock less the PC clock, in seconds */
    int is_config, is_logging;
    double gps_test_start;                 /* PC time of the last [W], 0 when no GPS test runs */
    long detections;
    double next_detection;
    char queue[QUEUE][RECORD];
    int head, count;
} receiver;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static receiver receivers[MAX_RECEIVERS];
static int receiver_count;
static uint32_t read_timeout_ms = 1000;

static double now(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return tv.tv_sec + tv.tv_usec / 1e6;
}

/* Serial numbers listed as plugged in, in file order. */
static int plugged(char serials[][8])
{
    const char *name = getenv("TRIDENT_SIM_RECEIVERS");
    FILE *file = name ? fopen(name, "r") : NULL;
    char line[64];
    int n = 0;
    while (file && n < MAX_RECEIVERS && fgets(line, sizeof line, file)) {
        if (sscanf(line, "%7s", serials[n]) == 1) n++;
    }
    if (file) fclose(file);
    return n;
}

static int is_plugged(const char *serial)
{
    char serials[MAX_RECEIVERS][8];
    int n = plugged(serials);
    for (int i = 0; i < n; i++)
        if (strcmp(serials[i], serial) == 0) return 1;
    return 0;
}

static receiver *find(const char *serial)
{
    for (int i = 0; i < receiver_count; i++)
        if (strcmp(receivers[i].serial, serial) == 0) return &receivers[i];
    if (receiver_count == MAX_RECEIVERS) return NULL;
    receiver *r = &receivers[receiver_count++];
    memset(r, 0, sizeof *r);
    strcpy(r->serial, serial);
    strcpy(r->config_serial, serial);
    strcpy(r->site[0], "ABC"); strcpy(r->site[1], "PE"); strcpy(r->site[2], "00");
    strcpy(r->pressure_adjust, " 00"); strcpy(r->temperature_adjust, " 00");
    r->time_zone = -5;
    r->is_logging = 1;
    r->next_detection = now() + DETECTION_PERIOD;
    return r;
}

static void enqueue(receiver *r, const char *text)
{
    if (r->count == QUEUE) return; /* a full device buffer takes no more */
    char *record = r->queue[(r->head + r->count++) % QUEUE];
    memset(record, ' ', RECORD);
    memcpy(record, text, strlen(text) < RECORD ? strlen(text) : RECORD);
}

/* The receiver's clock at PC time t: " MM/DD/YYYY" and " HH:MM:SS" plus the microseconds. */
static void clock_at(receiver *r, double t, char *date, char *time_of_day, long *micros)
{
    double clock = t + r->clock_offset;
    time_t seconds = (time_t)clock;
    struct tm tm;
    localtime_r(&seconds, &tm);
    strftime(date, 16, " %m/%d/%Y", &tm);
    strftime(time_of_day, 16, " %H:%M:%S", &tm);
    *micros = (long)((clock - seconds) * 1e6);
}

/* Detections of the simulated tag made since the last call, while the receiver logs. */
static void detect(receiver *r)
{
    char date[16], time_of_day[16], text[RECORD + 1];
    long micros;
    double t = now();
    if (!r->is_logging || r->is_config) {
        r->next_detection = t + DETECTION_PERIOD;
        return;
    }
    while (r->next_detection <= t) {
        clock_at(r, r->next_detection, date, time_of_day, &micros);
        snprintf(text, sizeof text, "SR%s,%s,%s,%s,%s%s.%06ld, G72B05312,  3,11.95, 21.50,  10.3, 150, 0.140, 100,END",
                 r->config_serial, r->site[0], r->site[1], r->site[2], date, time_of_day, micros);
        enqueue(r, text);
        r->detections++;
        r->next_detection += DETECTION_PERIOD;
    }
}

static void answer_config(receiver *r)
{
    char date[16], time_of_day[16], text[RECORD + 1];
    long micros;
    clock_at(r, now(), date, time_of_day, &micros);
    snprintf(text, sizeof text, "SR%s,CONFIG,SR3017,F,v2.15,F,S,%s,%s,%s,%s,%s,TZ%d,L,300,x,x,v01.08,T,%s,P,%s,N,%s,V,2.0,END",
             r->config_serial, r->site[0], r->site[1], r->site[2], date, time_of_day, r->time_zone,
             r->temperature_adjust, r->pressure_adjust, r->config_serial);
    enqueue(r, text);
}

static void answer_time(receiver *r)
{
    /* A GPS test calibrates the clock, sets the time, then reports its check, GPS_TEST_STAGE seconds each. */
    static const char *gps_test[] = {"GPS RTC CAL", "GPS SUCCESS", "GPS Check PASS"};
    char date[16], time_of_day[16], text[RECORD + 1];
    long micros;
    int stage = r->gps_test_start > 0 ? (int)((now() - r->gps_test_start) / GPS_TEST_STAGE) : 3;
    if (stage < 3) {
        snprintf(text, sizeof text, "SR%s,%s,END", r->config_serial, gps_test[stage]);
    } else {
        r->gps_test_start = 0;
        clock_at(r, now(), date, time_of_day, &micros);
        snprintf(text, sizeof text, "SR%s,TIME,x,%d,x,x,x,%s%s,  1234,x,  0,  3,11.95, 21.50,  10.3,P-ofs,%s,T-ofs,%s,END",
                 r->config_serial, r->time_zone, date, time_of_day, r->pressure_adjust, r->temperature_adjust);
    }
    enqueue(r, text);
}

static void answer_statistics(receiver *r)
{
    char text[RECORD + 1];
    snprintf(text, sizeof text, "SR%s,STATISTICS,x,%5ld,%5ld,x, , , , , ,x,  1234,x,x,x,END",
             r->config_serial, r->detections, r->detections);
    enqueue(r, text);
}

/* [T MMddyy HHmmss ]] sets the clock. */
static void set_clock(receiver *r, const char *command)
{
    struct tm tm = {0};
    if (sscanf(command + 2, "%2d%2d%2d%2d%2d%2d", &tm.tm_mon, &tm.tm_mday, &tm.tm_year, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) != 6) return;
    tm.tm_mon -= 1;
    tm.tm_year += 100;
    tm.tm_isdst = -1;
    r->clock_offset = (double)mktime(&tm) - now();
}

/* [I YY NNN SRYYNNN  AAA,BB,CC:      PPPTTT ]]]] with the time zone as a signed byte at 41. */
static void set_config(receiver *r, const char *command, uint32_t length)
{
    if (length < 43) return;
    snprintf(r->config_serial, sizeof r->config_serial, "%.2s%.3s", command + 2, command + 4);
    snprintf(r->site[0], 4, "%.3s", command + 16);
    snprintf(r->site[1], 4, "%.2s", command + 20);
    snprintf(r->site[2], 4, "%.2s", command + 23);
    snprintf(r->pressure_adjust, 4, "%.3s", command + 32);
    snprintf(r->temperature_adjust, 4, "%.3s", command + 35);
    r->time_zone = (signed char)command[41];
}

static void command(receiver *r, const char *text, uint32_t length)
{
    if (length < 3 || text[0] != '[') return;
    switch (text[1]) {
    case 'Z': r->is_config = 1; r->is_logging = 0; break;
    case 'X': r->is_config = 0; r->is_logging = 1; break;
    case 'R': r->is_logging = 0; break;
    case 'C': answer_config(r); break;
    case 'A': answer_time(r); break;
    case 'V': answer_statistics(r); break;
    case 'W': r->gps_test_start = now(); break;
    case 'T': set_clock(r, text); break;
    case 'I': set_config(r, text, length); break;
    }
}

/* A handle names the receiver it was opened on. */
typedef struct { char serial[8]; } handle;

int SI_GetNumDevices(uint32_t *number)
{
    char serials[MAX_RECEIVERS][8];
    *number = (uint32_t)plugged(serials);
    return SI_SUCCESS;
}

int SI_Open(uint32_t index, void **opened)
{
    char serials[MAX_RECEIVERS][8];
    if (index >= (uint32_t)plugged(serials)) return SI_DEVICE_NOT_FOUND;
    handle *h = malloc(sizeof *h);
    strcpy(h->serial, serials[index]);
    pthread_mutex_lock(&lock);
    find(h->serial);
    pthread_mutex_unlock(&lock);
    *opened = h;
    return SI_SUCCESS;
}

int SI_SetTimeouts(uint32_t read_timeout, uint32_t write_timeout)
{
    (void)write_timeout;
    read_timeout_ms = read_timeout;
    return SI_SUCCESS;
}

int SI_Write(handle *h, const char *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    (void)overlapped;
    *written = 0;
    if (h == NULL) return SI_INVALID_HANDLE;
    if (!is_plugged(h->serial)) return SI_WRITE_ERROR;
    pthread_mutex_lock(&lock);
    command(find(h->serial), buffer, length);
    pthread_mutex_unlock(&lock);
    *written = length;
    return SI_SUCCESS;
}

int SI_Read(handle *h, char *buffer, uint32_t length, uint32_t *returned, void *overlapped)
{
    (void)overlapped;
    double deadline = now() + read_timeout_ms / 1000.0;
    *returned = 0;
    if (h == NULL) return SI_INVALID_HANDLE;
    for (;;) {
        if (!is_plugged(h->serial)) return SI_READ_ERROR;
        pthread_mutex_lock(&lock);
        receiver *r = find(h->serial);
        detect(r);
        if (r->count > 0) {
            *returned = length < RECORD ? length : RECORD;
            memcpy(buffer, r->queue[r->head], *returned);
            r->head = (r->head + 1) % QUEUE;
            r->count--;
        }
        pthread_mutex_unlock(&lock);
        if (*returned > 0) return SI_SUCCESS;
        if (now() >= deadline) return SI_READ_TIMED_OUT;
        usleep(10000);
    }
}

int SI_FlushBuffers(handle *h, unsigned char transmit, unsigned char receive)
{
    (void)transmit;
    if (h == NULL) return SI_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    receiver *r = find(h->serial);
    detect(r); /* what the receiver made so far is in its buffer, and goes with it */
    if (receive) r->head = r->count = 0;
    pthread_mutex_unlock(&lock);
    return SI_SUCCESS;
}
