/*
 * Stand-in for the native XBlade engine and its file-system filter driver, which are Windows
 * only and are not rebuilt here. Built into libXBlade.so, which Mono loads for XBlade.dll.
 * It keeps the mount info it is given; WrapMount registers the target database as hydrating,
 * and each DatabaseHydrationDone call reads the next part of its backup files, so progress,
 * pause, removal and a vanished backup file behave as the service expects. Nothing is mounted
 * and no SQL Server is involved. Results are HydrationStatus's numbers.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR; /* LPWStr is UTF-16 under Mono */

enum { HYDRATION_SUCCESSFUL = 0, HYDRATION_NOT_COMPLETE = 15, BACKUP_FILE_NOT_FOUND = 20, MOUNT_KEY_NOT_FOUND = 26 };
#define PART_SIZE (1024 * 1024)

typedef struct { char **items; int count; } List;

typedef struct {
    List sets, files, withs;
    char *guid, *instance, *database, *filterDrive, *user, *password;
    int retryEnabled, retryNetwork, retryBusy, retryOffline, workerThreads;
} MountInfo;

typedef struct Hydration {
    struct Hydration *next;
    char *database, *key;
    List files;
    int file, paused;
    long long offset, total, read;
} Hydration;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Hydration *hydrations;
static __thread char lastError[1024];
static int maxTransferSize;

static char *ToUtf8(const WCHAR *text) {
    size_t length = 0, i, o = 0;
    char *result;
    if (text == NULL) return NULL;
    while (text[length]) length++;
    result = malloc(length * 3 + 1);
    for (i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) result[o++] = (char)c;
        else if (c < 0x800) { result[o++] = 0xC0 | (c >> 6); result[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { result[o++] = 0xE0 | (c >> 12); result[o++] = 0x80 | ((c >> 6) & 0x3F); result[o++] = 0x80 | (c & 0x3F); }
        else { result[o++] = 0xF0 | (c >> 18); result[o++] = 0x80 | ((c >> 12) & 0x3F); result[o++] = 0x80 | ((c >> 6) & 0x3F); result[o++] = 0x80 | (c & 0x3F); }
    }
    result[o] = 0;
    return result;
}

/* Copies ASCII/Latin-1 text into a UTF-16 buffer of size characters. */
static void CopyOut(const char *text, WCHAR *buffer, int size) {
    int i;
    if (buffer == NULL || size <= 0) return;
    for (i = 0; text[i] && i < size - 1; i++) buffer[i] = (unsigned char)text[i];
    buffer[i] = 0;
}

static void Add(List *list, char *item) {
    list->items = realloc(list->items, sizeof(char *) * (list->count + 1));
    list->items[list->count++] = item;
}

static void Clear(List *list) {
    int i;
    for (i = 0; i < list->count; i++) free(list->items[i]);
    free(list->items);
    list->items = NULL;
    list->count = 0;
}

static void Replace(char **field, const WCHAR *text) {
    free(*field);
    *field = ToUtf8(text);
}

static Hydration **FindHydration(const char *database) {
    Hydration **h;
    for (h = &hydrations; *h && strcmp((*h)->database, database) != 0; h = &(*h)->next);
    return h;
}

static void FreeHydration(Hydration *h) {
    Clear(&h->files);
    free(h->database);
    free(h->key);
    free(h);
}

MountInfo *AllocateMountInfo(void) { return calloc(1, sizeof(MountInfo)); }

void FreeMountInfo(MountInfo *info) {
    if (info == NULL) return;
    Clear(&info->sets); Clear(&info->files); Clear(&info->withs);
    free(info->guid); free(info->instance); free(info->database);
    free(info->filterDrive); free(info->user); free(info->password);
    free(info);
}

int BuildBackupInfoFromSet(MountInfo *info, int type, int setIndex, const WCHAR *key, const WCHAR *server) {
    char *set = malloc(32);
    snprintf(set, 32, "%d:%d", type, setIndex);
    Add(&info->sets, set);
    return 1;
}

void AddBackupSetFilename(MountInfo *info, const WCHAR *type, const WCHAR *file) { Add(&info->files, ToUtf8(file)); }

void AddWith(MountInfo *info, int set, const WCHAR *with) {
    char *text = ToUtf8(with), *entry = malloc(strlen(text) + 16);
    sprintf(entry, "%d:%s", set, text);
    free(text);
    Add(&info->withs, entry);
}

void SetGuid(MountInfo *info, const WCHAR *guid) { Replace(&info->guid, guid); }
void SetTargetInstance(MountInfo *info, const WCHAR *name) { Replace(&info->instance, name); }
void SetTargetDatabase(MountInfo *info, const WCHAR *name) { Replace(&info->database, name); }
void SetFilterDrive(MountInfo *info, const WCHAR *drive) { Replace(&info->filterDrive, drive); }
void SetMaxTransferSize(const WCHAR *path, int size) { maxTransferSize = size; }
void SetNumberOfWorkerThreads(MountInfo *info, int count) { info->workerThreads = count; }

void SetFileAccessAccount(MountInfo *info, const WCHAR *user, const WCHAR *password) {
    Replace(&info->user, user);
    Replace(&info->password, password);
}

void SetIORetryThresholds(MountInfo *info, unsigned char enable, int network, int busy, int offline) {
    info->retryEnabled = enable;
    info->retryNetwork = network;
    info->retryBusy = busy;
    info->retryOffline = offline;
}

int WrapMount(MountInfo *info, WCHAR *mountKey, int size) {
    Hydration *h, **old;
    char key[512];
    int i;
    lastError[0] = 0;
    if (info->database == NULL || info->files.count == 0) {
        snprintf(lastError, sizeof lastError, "The mount info has no target database or no backup file.");
        return 0;
    }
    h = calloc(1, sizeof(Hydration));
    for (i = 0; i < info->files.count; i++) {
        FILE *file = fopen(info->files.items[i], "rb");
        if (file == NULL) {
            snprintf(lastError, sizeof lastError, "Backup file \"%s\" does not exist.", info->files.items[i]);
            FreeHydration(h);
            return 0;
        }
        fseek(file, 0, SEEK_END);
        h->total += ftell(file);
        fclose(file);
        Add(&h->files, strdup(info->files.items[i]));
    }
    snprintf(key, sizeof key, "%s\\%s", info->filterDrive ? info->filterDrive : "", info->guid ? info->guid : info->database);
    h->database = strdup(info->database);
    h->key = strdup(key);
    pthread_mutex_lock(&lock);
    old = FindHydration(h->database);
    if (*old) {
        Hydration *replaced = *old;
        *old = replaced->next;
        FreeHydration(replaced);
    }
    h->next = hydrations;
    hydrations = h;
    pthread_mutex_unlock(&lock);
    CopyOut(key, mountKey, size);
    return 1;
}

int DatabaseHydrationDone(const WCHAR *database, uint32_t *result) {
    static char buffer[PART_SIZE];
    char *name = ToUtf8(database);
    Hydration *h;
    int done = 1;
    pthread_mutex_lock(&lock);
    h = *FindHydration(name);
    if (h == NULL) {
        snprintf(lastError, sizeof lastError, "No mount key for database \"%s\".", name);
        *result = MOUNT_KEY_NOT_FOUND;
    } else if (h->file >= h->files.count) {
        *result = HYDRATION_SUCCESSFUL;
    } else if (h->paused) {
        done = 0;
        *result = HYDRATION_NOT_COMPLETE;
    } else {
        FILE *file = fopen(h->files.items[h->file], "rb");
        if (file == NULL) {
            snprintf(lastError, sizeof lastError, "Backup file \"%s\" was not found.", h->files.items[h->file]);
            *result = BACKUP_FILE_NOT_FOUND;
        } else {
            size_t count;
            fseek(file, h->offset, SEEK_SET);
            count = fread(buffer, 1, PART_SIZE, file);
            fclose(file);
            h->offset += count;
            h->read += count;
            if (count < PART_SIZE) {
                h->file++;
                h->offset = 0;
            }
            done = h->file >= h->files.count;
            *result = done ? HYDRATION_SUCCESSFUL : HYDRATION_NOT_COMPLETE;
        }
    }
    pthread_mutex_unlock(&lock);
    free(name);
    return done;
}

void GetPercentComplete(const WCHAR *database, long long *total, long long *read) {
    char *name = ToUtf8(database);
    Hydration *h;
    pthread_mutex_lock(&lock);
    h = *FindHydration(name);
    *total = h ? h->total : 0;
    *read = h ? h->read : 0;
    pthread_mutex_unlock(&lock);
    free(name);
}

int PauseHydration(const WCHAR *database) {
    char *name = ToUtf8(database);
    Hydration *h;
    pthread_mutex_lock(&lock);
    h = *FindHydration(name);
    if (h) h->paused = 1;
    pthread_mutex_unlock(&lock);
    free(name);
    return h != NULL;
}

void Remove(const WCHAR *mountKey, unsigned char useContext) {
    char *key = ToUtf8(mountKey);
    Hydration **h;
    pthread_mutex_lock(&lock);
    for (h = &hydrations; *h; h = &(*h)->next) {
        if (strcmp((*h)->key, key) == 0) {
            Hydration *removed = *h;
            *h = removed->next;
            FreeHydration(removed);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    free(key);
}

void XBGetXBError(const WCHAR *error, WCHAR *result, int size) { CopyOut(lastError, result, size); }
