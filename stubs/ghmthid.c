/* Stand-in for the touch device and the native layer that reaches it through Windows' HID calls.
   The folder named by GH_HID_DEVICES holds the attached devices, one subfolder each, taken in name
   order and named by the device's serial number. In it, one file per HID collection is named by
   its index ("0", "1", ...); collection 0's bytes are touch reports one after another. A window is
   its window procedure: a message is posted by calling it, on the read thread, with (window,
   message, wParam, lParam). */
#include <dirent.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* A device record (_GH_MT_DEVICE) is 2056 bytes: the path at 0 (512 2-byte characters), the serial
   number at 1024, the read thread at 1536, an _OVERLAPPED at 1544 and the read context at 1576. The
   context holds a pointer to the path at 0, the device index as a uint at 8 and the latest report
   from 12. */
#define RECORD 2056
#define THREAD 1536
#define CONTEXT 1576

typedef struct { uint16_t *path; } hid_device; /* _HID_DEVICE */
typedef void (*window_proc)(void *window, unsigned message, unsigned wparam, int lparam);
typedef struct {
    pthread_t thread;
    FILE *file;
    void *window;
    unsigned message, length;
    uint8_t *context;
    volatile int stop;
} read_thread;

/* The file of a collection: the path, each 2-byte character taken as one byte, then "/index". */
static void collection_file(const uint16_t *path, unsigned index, char *out, size_t size)
{
    size_t n = 0;
    for (; path[n] && n < size - 12; n++)
        out[n] = (char)path[n];
    snprintf(out + n, size - n, "/%u", index);
}

static int is_device(const struct dirent *d)
{
    return d->d_type == DT_DIR && d->d_name[0] != '.';
}

unsigned char FindKnownGhHidDevices(hid_device **devices, unsigned *count)
{
    const char *root = getenv("GH_HID_DEVICES");
    struct dirent **names;
    int n = root ? scandir(root, &names, is_device, alphasort) : -1;
    if (n < 0)
        return 0;
    *devices = calloc(n + 1, sizeof(hid_device));
    for (int i = 0; i < n; i++) {
        char path[600];
        snprintf(path, sizeof path, "%s/%s", root, names[i]->d_name);
        size_t len = strlen(path);
        uint16_t *wide = (*devices)[i].path = calloc(len + 1, 2);
        for (size_t j = 0; j < len; j++)
            wide[j] = (unsigned char)path[j];
        free(names[i]);
    }
    free(names);
    *count = n;
    return 1;
}

void CloseGhHidDevices(hid_device *devices, unsigned count)
{
    for (unsigned i = 0; i < count; i++)
        free(devices[i].path);
}

void FreeGhHidDeviceList(hid_device *devices)
{
    free(devices);
}

/* The serial number is the device folder's name; length is the buffer's size in bytes. */
unsigned char GetGhHidDeviceSerialNumberString(hid_device *device, uint16_t *buffer, unsigned length)
{
    const uint16_t *name = device->path;
    for (const uint16_t *p = name; *p; p++)
        if (*p == '/')
            name = p + 1;
    unsigned i = 0;
    for (; name[i] && i + 1 < length / 2; i++)
        buffer[i] = name[i];
    buffer[i] = 0;
    return 1;
}

/* Reads whole reports into the context and posts each; at the end of the file it waits for more. */
static void *read_loop(void *arg)
{
    read_thread *t = arg;
    uint8_t *report = t->context + 12;
    size_t got = 0;
    while (!t->stop) {
        got += fread(report + got, 1, t->length - got, t->file);
        if (got == t->length) {
            ((window_proc)t->window)(t->window, t->message, *(unsigned *)(t->context + 8), (int)got);
            got = 0;
        } else {
            clearerr(t->file);
            usleep(10000);
        }
    }
    return NULL;
}

void *CreateReadThread(void *window, void **thread_handle, void *overlapped, uint8_t *context,
                       unsigned collection, unsigned length, unsigned message, unsigned flags)
{
    char file[600];
    collection_file(*(uint16_t **)context, collection, file, sizeof file);
    FILE *f = fopen(file, "rb");
    if (!f)
        return NULL;
    read_thread *t = calloc(1, sizeof *t);
    t->file = f;
    t->window = window;
    t->message = message;
    t->length = length;
    t->context = context;
    pthread_create(&t->thread, NULL, read_loop, t);
    *thread_handle = t;
    return f;
}

void CloseReadThread(void *thread_handle, uint8_t *context)
{
    read_thread *t = thread_handle;
    t->stop = 1;
    pthread_join(t->thread, NULL);
    fclose(t->file);
    free(t);
}

void DisconnectGhMtDevices(uint8_t *records, unsigned count)
{
    for (uint8_t *r = records; r < records + count * RECORD; r += RECORD)
        if (*(void **)(r + THREAD)) {
            CloseReadThread(*(void **)(r + THREAD), r + CONTEXT);
            *(void **)(r + THREAD) = NULL;
        }
}

/* Appends the bytes to the file of the collection, which must exist. */
int WriteToGhMtDevice(uint8_t *record, unsigned collection, const void *message, unsigned length,
                      unsigned *written)
{
    char file[600];
    collection_file((uint16_t *)record, collection, file, sizeof file);
    int fd = open(file, O_WRONLY | O_APPEND);
    ssize_t n = fd < 0 ? -1 : write(fd, message, length);
    if (fd >= 0)
        close(fd);
    if (n < 0)
        return 0;
    *written = n;
    return 1;
}
