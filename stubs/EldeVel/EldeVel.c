/*
 * Stand-in for the P13 cooling device and its HID library EldeVel.dll, built as libEldeVel.so so
 * that Mono finds it for DllImport("EldeVel.dll"). It holds one device whose VID, PID, product
 * string and firmware string are read from the environment whenever a handle opens: ELDEVEL_VID and
 * ELDEVEL_PID in hex, ELDEVEL_PRODUCT and ELDEVEL_FIRMWARE (by default 33C3, 0E02, P13 and
 * PELRAVEL_P13_v10). A command frame written to it queues one reply, which can be read 50 ms
 * later (status 400 when a body is not ContentLength bytes long); a "transport" command announces
 * its fileSize, and the file block that completes the file queues a reply with AckNumber 255,
 * status 200 when the blocks' data came to the announced size and 400 otherwise. ELDEVEL_DELAY_MS,
 * when set, is how long opening a handle takes and how late a reply comes. Frames: 0x5A 0xA5, type
 * (0x01 command, 0x02 file block), payload length (2 bytes, little-endian), payload, checksum (sum
 * of the payload's bytes modulo 256); a file block's payload is id (1 byte), file_size and
 * file_block_id (4 bytes each, little-endian), then the data. Only the exports that the device
 * steps call are here.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>

#define FRAME_SIZE 1024
#define QUEUE_SIZE 16
#define REPLY_DELAY_MS 50
#define READ_WAIT_MS 100
#define READY_JSON "{\"state\":\"ready\",\"message\":\"\"}"

typedef struct { int open; } handle_t;

typedef struct {
    long long due_ms;
    size_t length;
    uint8_t frame[FRAME_SIZE];
} reply_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
/* Set from the environment whenever a handle opens. */
static uint16_t device_vid, device_pid;
static char device_product[64], device_firmware[64];
static int open_handles = 0;
static reply_t queue[QUEUE_SIZE];
static int queue_head = 0, queue_count = 0;
static unsigned long announced_size = 0, received_size = 0;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void read_setting(const char *name, char *value, size_t size, const char *fallback)
{
    const char *env = getenv(name);
    snprintf(value, size, "%s", env != NULL ? env : fallback);
}

static uint16_t read_hex_setting(const char *name, uint16_t fallback)
{
    const char *env = getenv(name);
    return env != NULL ? (uint16_t)strtoul(env, NULL, 16) : fallback;
}

static long delay_ms(long fallback)
{
    const char *env = getenv("ELDEVEL_DELAY_MS");
    return env != NULL ? atol(env) : fallback;
}

static int is_open(void *handle)
{
    return handle != NULL && ((handle_t *)handle)->open;
}

void *openMyDevice_Read(uint16_t VID, uint16_t PID, uint16_t MI, uint16_t COL, uint16_t deviceNum)
{
    handle_t *handle = NULL;
    long delay = delay_ms(0);
    struct timespec pause = { delay / 1000, delay % 1000 * 1000000 };
    (void)MI; (void)COL; (void)deviceNum;

    nanosleep(&pause, NULL);
    pthread_mutex_lock(&lock);
    device_vid = read_hex_setting("ELDEVEL_VID", 0x33C3);
    device_pid = read_hex_setting("ELDEVEL_PID", 0x0E02);
    read_setting("ELDEVEL_PRODUCT", device_product, sizeof device_product, "P13");
    read_setting("ELDEVEL_FIRMWARE", device_firmware, sizeof device_firmware, "PELRAVEL_P13_v10");
    if (VID == device_vid && PID == device_pid) {
        handle = calloc(1, sizeof *handle);
        handle->open = 1;
        open_handles++;
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

/* A closed handle is kept, not freed, so that a caller still holding it is told it is closed. */
int CloseDevice(void *DevHandle)
{
    pthread_mutex_lock(&lock);
    if (is_open(DevHandle)) {
        ((handle_t *)DevHandle)->open = 0;
        if (--open_handles == 0)
            queue_count = received_size = 0;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int GetAttributes(void *DevHandle, uint16_t *VID, uint16_t *PID, uint16_t *REV)
{
    int ret = 0;
    pthread_mutex_lock(&lock);
    if (is_open(DevHandle)) {
        *VID = device_vid;
        *PID = device_pid;
        *REV = 1;
        ret = 1;
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

/* Writes the product string in UTF-16LE, ending in a zero character where it fits. */
int GetProductString(void *DevHandle, uint8_t *Data, uint64_t length)
{
    int ret = 0;
    pthread_mutex_lock(&lock);
    if (is_open(DevHandle)) {
        size_t i;
        memset(Data, 0, length);
        for (i = 0; device_product[i] != '\0' && 2 * i + 3 < length; i++)
            Data[2 * i] = (uint8_t)device_product[i];
        ret = 1;
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

static uint8_t checksum(const uint8_t *data, size_t length)
{
    unsigned sum = 0;
    size_t i;
    for (i = 0; i < length; i++)
        sum += data[i];
    return (uint8_t)sum;
}

/* Frames the reply text as a command frame and queues it to be read REPLY_DELAY_MS from now. */
static void queue_reply(const char *text)
{
    size_t length = strlen(text);
    reply_t *reply;

    if (queue_count == QUEUE_SIZE || length + 6 > FRAME_SIZE)
        return;
    reply = &queue[(queue_head + queue_count++) % QUEUE_SIZE];
    reply->frame[0] = 0x5A;
    reply->frame[1] = 0xA5;
    reply->frame[2] = 0x01;
    reply->frame[3] = (uint8_t)(length & 0xFF);
    reply->frame[4] = (uint8_t)(length >> 8);
    memcpy(reply->frame + 5, text, length);
    reply->frame[5 + length] = checksum((const uint8_t *)text, length);
    reply->length = length + 6;
    reply->due_ms = now_ms() + delay_ms(REPLY_DELAY_MS);
}

static void answer(int status, int ack, const char *json)
{
    char text[512];
    snprintf(text, sizeof text, "1 %d\r\nAckNumber=%d\r\nContentType=json\r\nContentLength=%zu\r\n\r\n%s",
             status, ack, strlen(json), json);
    queue_reply(text);
}

/* Answers "POST <cmd> 1\r\nSeqNumber=<n>..." with AckNumber n + 1. */
static void answer_command(const char *request)
{
    char cmd[32] = "", json[256];
    const char *seq = strstr(request, "SeqNumber=");
    const char *length = strstr(request, "ContentLength=");
    const char *body = strstr(request, "\r\n\r\n");
    const char *size = strstr(request, "\"fileSize\":");
    int status = 200;

    if (sscanf(request, "POST %31s", cmd) != 1 || seq == NULL)
        return;
    if (length != NULL && (body == NULL || strlen(body + 4) != strtoul(length + strlen("ContentLength="), NULL, 10)))
        status = 400;
    if (strcmp(cmd, "transport") == 0) {
        announced_size = size != NULL ? strtoul(size + strlen("\"fileSize\":"), NULL, 10) : 0;
        received_size = 0;
    }
    if (strcmp(cmd, "conn") == 0)
        snprintf(json, sizeof json, "{\"Model\":\"%s\",\"Version\":{\"Firmware\":\"%s\"}}", device_product, device_firmware);
    else
        snprintf(json, sizeof json, READY_JSON);
    answer(status, atoi(seq + strlen("SeqNumber=")) + 1, json);
}

/* Counts a file block's data; the block that reaches its file_size answers for the whole file. */
static void take_block(const uint8_t *payload, size_t length)
{
    unsigned long file_size = payload[1] | payload[2] << 8 | payload[3] << 16 | (unsigned long)payload[4] << 24;

    received_size += length - 9;
    if (received_size >= file_size) {
        answer(received_size == announced_size ? 200 : 400, 255, READY_JSON);
        received_size = 0;
    }
}

/* Data[0] is the report ID, then one frame; a frame that is not whole or not valid is dropped. */
int WriteDeviceOutput(void *DevHandle, uint8_t *Data, uint64_t length)
{
    const uint8_t *frame = Data + 1;
    size_t payload;
    char request[FRAME_SIZE + 1];

    pthread_mutex_lock(&lock);
    if (!is_open(DevHandle)) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    if (length >= 7 && frame[0] == 0x5A && frame[1] == 0xA5) {
        payload = frame[3] | (frame[4] << 8);
        if (payload + 7 <= length && payload <= FRAME_SIZE && checksum(frame + 5, payload) == frame[5 + payload]) {
            if (frame[2] == 0x01) {
                memcpy(request, frame + 5, payload);
                request[payload] = '\0';
                answer_command(request);
            } else if (frame[2] == 0x02 && payload >= 9) {
                take_block(frame + 5, payload);
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Waits up to READ_WAIT_MS for a reply that is due; writes report ID 0 and the frame into Data. */
int ReadDeviceInput(void *DevHandle, uint8_t *Data, uint64_t length)
{
    long long end = now_ms() + READ_WAIT_MS;
    struct timespec pause = { 0, 1000000 };

    do {
        pthread_mutex_lock(&lock);
        if (is_open(DevHandle) && queue_count > 0 && queue[queue_head].due_ms <= now_ms()
            && queue[queue_head].length < length) {
            reply_t *reply = &queue[queue_head];
            memset(Data, 0, length);
            memcpy(Data + 1, reply->frame, reply->length);
            queue_head = (queue_head + 1) % QUEUE_SIZE;
            queue_count--;
            pthread_mutex_unlock(&lock);
            return 1;
        }
        pthread_mutex_unlock(&lock);
        nanosleep(&pause, NULL);
    } while (now_ms() < end);
    return 0;
}
