/*
 * Stand-in for Apple's mobile-device library (iTunesMobileDevice.dll) and the CoreFoundation
 * string calls the program makes. The phone is a folder on this machine, its filesystem root,
 * named by the environment variable TUNEAID_PHONE. It is attached while that folder exists and
 * detached when it goes: a thread watches it and tells the subscribed callback. The standard AFC
 * service is rooted at <folder>/private/var/mobile/Media, the alternate one (com.apple.afc2) at
 * <folder>. The device's name is the folder's name. Only the calls the program makes are here.
 */
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { char *str; } CFString;

typedef struct {
    char root[PATH_MAX];
    int connected;
    int session;
} am_device;

/* What the callback is handed: the device, then 1 attached or 2 detached. */
typedef struct {
    am_device *dev;
    unsigned int msg;
} am_device_notification_callback_info;

typedef void (*am_device_notification_callback)(am_device_notification_callback_info *);

typedef struct { char root[PATH_MAX]; } afc_connection;

static am_device_notification_callback subscriber;
static int watching;

static int phone_present(const char *folder)
{
    struct stat st;
    return folder != NULL && stat(folder, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Each notification is delivered on a short-lived thread, so that no thread of the library stays
 * bound to the caller's runtime. */
static void *deliver(void *info)
{
    subscriber((am_device_notification_callback_info *)info);
    return NULL;
}

static void notify(am_device *device, unsigned int msg)
{
    am_device_notification_callback_info info;
    pthread_t thread;
    info.dev = device;
    info.msg = msg;
    if (pthread_create(&thread, NULL, deliver, &info) == 0)
        pthread_join(thread, NULL);
}

static void *watch_phone(void *unused)
{
    am_device *device = NULL;
    (void)unused;
    for (;;) {
        const char *folder = getenv("TUNEAID_PHONE");
        int present = phone_present(folder);
        if (present && device == NULL) {
            device = calloc(1, sizeof(am_device));
            strncpy(device->root, folder, PATH_MAX - 1);
            notify(device, 1);
        } else if (!present && device != NULL) {
            notify(device, 2);
            device = NULL;
        }
        usleep(300000);
    }
    return NULL;
}

unsigned int AMDeviceNotificationSubscribe(am_device_notification_callback callback, unsigned int unused0,
                                           unsigned int unused1, unsigned int unused2, void **notification)
{
    pthread_t thread;
    (void)unused0; (void)unused1; (void)unused2;
    /* One watcher serves the latest subscriber. */
    subscriber = callback;
    if (!watching) {
        if (pthread_create(&thread, NULL, watch_phone, NULL) != 0)
            return 1;
        pthread_detach(thread);
        watching = 1;
    }
    *notification = (void *)callback;
    return 0;
}

unsigned int AMDeviceConnect(am_device *device)
{
    if (!phone_present(device->root))
        return 1;
    device->connected = 1;
    return 0;
}

unsigned int AMDeviceDisconnect(am_device *device) { device->connected = 0; return 0; }
unsigned int AMDeviceIsPaired(am_device *device) { return device->connected; }
unsigned int AMDevicePair(am_device *device) { return device->connected ? 0 : 1; }
unsigned int AMDeviceValidatePairing(am_device *device) { return device->connected ? 0 : 1; }
unsigned int AMDeviceStartSession(am_device *device) { device->session = device->connected; return device->session ? 0 : 1; }
unsigned int AMDeviceStopSession(am_device *device) { device->session = 0; return 0; }

CFString *__CFStringMakeConstantString(const char *str)
{
    CFString *string = malloc(sizeof(CFString));
    string->str = strdup(str);
    return string;
}

int CFStringGetLength(CFString *string) { return (int)strlen(string->str); }

unsigned char CFStringGetCString(CFString *string, char *buffer, int size, unsigned int encoding)
{
    (void)encoding;
    if ((int)strlen(string->str) >= size)
        return 0;
    strcpy(buffer, string->str);
    return 1;
}

void CFRelease(CFString *string)
{
    free(string->str);
    free(string);
}

CFString *AMDeviceCopyValue(am_device *device, unsigned int domain, CFString *key)
{
    const char *name;
    (void)domain;
    if (!device->session || strcmp(key->str, "DeviceName") != 0)
        return NULL;
    name = strrchr(device->root, '/');
    return __CFStringMakeConstantString(name != NULL && name[1] != '\0' ? name + 1 : device->root);
}

/* The service handle names the root the AFC connection will see. */
unsigned int AMDeviceStartService(am_device *device, CFString *service, afc_connection **handle, unsigned int *unknown)
{
    afc_connection *afc;
    (void)unknown;
    if (!device->session || !phone_present(device->root))
        return 1;
    afc = malloc(sizeof(afc_connection));
    if (strcmp(service->str, "com.apple.afc2") == 0)
        snprintf(afc->root, PATH_MAX, "%s", device->root);
    else if (strcmp(service->str, "com.apple.afc") == 0)
        snprintf(afc->root, PATH_MAX, "%.4000s/private/var/mobile/Media", device->root);
    else {
        free(afc);
        return 1;
    }
    *handle = afc;
    return 0;
}

unsigned int AFCConnectionOpen(afc_connection *handle, unsigned int io_timeout, afc_connection **conn)
{
    (void)io_timeout;
    *conn = handle;
    return 0;
}

unsigned int AFCConnectionClose(afc_connection *conn)
{
    free(conn);
    return 0;
}

/* Mode 1 reads; the program opens nothing else. */
unsigned int AFCFileRefOpen(afc_connection *conn, const char *path, uint64_t mode, uint64_t *ref)
{
    char full[PATH_MAX * 2];
    FILE *file;
    if (mode != 1)
        return 1;
    snprintf(full, sizeof full, "%s%s%s", conn->root, path[0] == '/' ? "" : "/", path);
    file = fopen(full, "rb");
    if (file == NULL)
        return 1;
    *ref = (uint64_t)(uintptr_t)file;
    return 0;
}

unsigned int AFCFileRefRead(afc_connection *conn, uint64_t ref, void *buf, unsigned int *len)
{
    FILE *file = (FILE *)(uintptr_t)ref;
    (void)conn;
    *len = (unsigned int)fread(buf, 1, *len, file);
    return ferror(file) ? 1 : 0;
}

unsigned int AFCFileRefClose(afc_connection *conn, uint64_t ref)
{
    (void)conn;
    fclose((FILE *)(uintptr_t)ref);
    return 0;
}
