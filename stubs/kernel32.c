/* Stand-in for Windows' device I/O (kernel32) and the USB label printer behind it, so that
   Driver.Utility's Win32API runs under Mono on Linux. Preloaded into Mono with LD_PRELOAD.
   A device is a folder on the stand-in USB bus named by USB_BUS (see stubs/plug): its
   1284ID, its settings as files (SYSTEM/INFORMATION/MODEL), received and reply. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <time.h>
#include <sys/stat.h>

typedef int BOOL;
#define INVALID_HANDLE_VALUE ((handle *)-1)
#define IOCTL_USBPRINT_GET_1284_ID 0x220034
#define WAIT_TIMEOUT 0x102

/* Windows' OVERLAPPED, as System.Threading.NativeOverlapped lays it out */
typedef struct { void *internal, *internalHigh; unsigned offset, offsetHigh; void *event; } OVERLAPPED;

/* A file handle (a device folder, with the part of a line not yet run) or an event */
typedef struct { int signalled; char dir[4096], line[4096]; size_t len; } handle;

static int invalid(handle *h) { return h == NULL || h == INVALID_HANDLE_VALUE; }

static char *devicefile(handle *h, const char *name, char *path)
{
    snprintf(path, 4096, "%s/%s", h->dir, name);
    return path;
}

/* The whole file, NUL-terminated; its size in *size (0 when it can't be read) */
static char *slurp(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    char *data;
    *size = 0;
    if (!f) return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    rewind(f);
    data = calloc(*size + 1, 1);
    *size = fread(data, 1, *size, f);
    fclose(f);
    return data;
}

static BOOL append(handle *h, const char *name, const void *data, size_t n)
{
    char path[4096];
    FILE *f = fopen(devicefile(h, name, path), "ab");
    if (!f) return 0;
    fwrite(data, 1, n, f);
    return fclose(f) == 0;
}

/* The printer runs one line: OUT "text" or OUT GETSETTING$("A","B","C") prints into reply */
static void run(handle *h, char *line)
{
    char path[4096], *p, *q;
    long size;
    line[strcspn(line, "\r")] = 0;
    if (strncmp(line, "OUT ", 4) != 0) return;
    p = line + 4 + strspn(line + 4, " ");
    if (*p == '"' && (q = strchr(p + 1, '"')) != NULL) {
        append(h, "reply", p + 1, q - p - 1);
    } else if (strncmp(p, "GETSETTING$(", 12) == 0) {
        strcpy(path, h->dir);
        while ((p = strchr(p, '"')) != NULL && (q = strchr(p + 1, '"')) != NULL) {
            snprintf(path + strlen(path), sizeof path - strlen(path), "/%.*s", (int)(q - p - 1), p + 1);
            p = q + 1;
        }
        p = slurp(path, &size);
        append(h, "reply", p, size);
        free(p);
    }
}

void *CreateFile(const char *name, unsigned access, unsigned share, void *security,
                 unsigned disposition, unsigned flags, void *template)
{
    struct stat st;
    handle *h;
    if (strncmp(name, "\\\\?\\", 4) != 0 || !name[4]) return INVALID_HANDLE_VALUE;
    h = calloc(1, sizeof(handle));
    snprintf(h->dir, sizeof h->dir, "%s/%s", getenv("USB_BUS") ? getenv("USB_BUS") : ".", name + 4);
    if (stat(h->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(h);
        return INVALID_HANDLE_VALUE;
    }
    return h;
}

BOOL WriteFile(handle *h, const char *data, int count, int *written, void *overlapped)
{
    int i;
    if (invalid(h) || !append(h, "received", data, count)) return 0;
    for (i = 0; i < count; i++) {
        if (data[i] == '\n') {
            h->line[h->len] = 0;
            run(h, h->line);
            h->len = 0;
        } else if (h->len < sizeof h->line - 1) {
            h->line[h->len++] = data[i];
        }
    }
    *written = count;
    return 1;
}

BOOL ReadFile(handle *h, char *buffer, int count, int *read, OVERLAPPED *overlapped)
{
    char path[4096], *reply;
    long size;
    FILE *f;
    if (invalid(h)) return 0;
    reply = slurp(devicefile(h, "reply", path), &size);
    *read = size < count ? size : count;
    overlapped->internalHigh = (void *)(size_t)*read;
    if (*read > 0 && (f = fopen(path, "wb")) != NULL) {
        memcpy(buffer, reply, *read);
        fwrite(reply + *read, 1, size - *read, f);
        fclose(f);
        ((handle *)overlapped->event)->signalled = 1;
    }
    free(reply);
    return *read > 0;
}

/* The count that the last ReadFile on the OVERLAPPED moved */
BOOL GetOverlappedResult(handle *h, OVERLAPPED *overlapped, int *transferred, BOOL wait)
{
    if (invalid(h)) return 0;
    *transferred = (int)(size_t)overlapped->internalHigh;
    return 1;
}

/* ReadFile here never leaves a read pending, so there is nothing to cancel */
BOOL CancelIo(handle *h)
{
    return !invalid(h);
}

void *CreateEvent(void *security, BOOL manualReset, BOOL initialState, const char *name)
{
    handle *h = calloc(1, sizeof(handle));
    h->signalled = initialState;
    return h;
}

unsigned WaitForSingleObject(handle *h, unsigned milliseconds)
{
    struct timespec rest = { milliseconds / 1000, milliseconds % 1000 * 1000000L };
    if (invalid(h)) return 0xFFFFFFFF;
    while (!h->signalled && nanosleep(&rest, &rest) != 0 && errno == EINTR)
        ; /* Mono's signals cut the sleep short */
    if (!h->signalled) return WAIT_TIMEOUT;
    h->signalled = 0;
    return 0;
}

BOOL DeviceIoControl(handle *h, unsigned code, void *in, int inSize, char *out, int outSize,
                     unsigned *returned, void *overlapped)
{
    char path[4096], *id;
    long size;
    if (invalid(h) || code != IOCTL_USBPRINT_GET_1284_ID) return 0;
    id = slurp(devicefile(h, "1284ID", path), &size);
    *returned = size < outSize ? size : outSize;
    memcpy(out, id, *returned);
    free(id);
    return 1;
}

BOOL CloseHandle(handle *h)
{
    if (invalid(h)) return 0;
    free(h);
    return 1;
}
