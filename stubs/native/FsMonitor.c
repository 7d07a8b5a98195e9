/* Stand-in for the FAPMonitor file-system minifilter driver and its user-mode library. The
 * driver's state is a file, FSMONITOR_STATE, else ../driver/state from the working directory:
 * its first line is "running" or "stopped", the next lines the attached volumes (device paths
 * such as \Device\HarddiskVolume3). Events are JSON lines, paths with single backslashes, in
 * files *.events written into FSMONITOR_SPOOL, else ../driver/spool; while the driver runs, each
 * event whose OldFileName lies on an attached volume is handed to the registered callback on the
 * driver's own thread, and the file is renamed *.done. */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_VOLUMES 64
#define LINE 8192

typedef int (*event_callback)(const char *json);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static event_callback callback;
static int listening;

static const char *setting(const char *name, const char *fallback) {
    const char *value = getenv(name);
    return value && *value ? value : fallback;
}

static const char *state_file(void) { return setting("FSMONITOR_STATE", "../driver/state"); }
static const char *spool(void) { return setting("FSMONITOR_SPOOL", "../driver/spool"); }

/* Reads the state: returns 1 when running, fills volumes. */
static int read_state(char volumes[][512], int *count) {
    char line[512];
    int running = 0;
    FILE *file = fopen(state_file(), "r");
    *count = 0;
    if (!file) return 0;
    if (fgets(line, sizeof line, file)) running = strncmp(line, "running", 7) == 0;
    while (*count < MAX_VOLUMES && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (*line) strcpy(volumes[(*count)++], line);
    }
    fclose(file);
    return running;
}

static int write_state(int running, char volumes[][512], int count) {
    char dir[1024];
    int i;
    FILE *file;
    strncpy(dir, state_file(), sizeof dir - 1);
    dir[sizeof dir - 1] = 0;
    if (strrchr(dir, '/')) { *strrchr(dir, '/') = 0; mkdir(dir, 0755); }
    if (!(file = fopen(state_file(), "w"))) return -1;
    fprintf(file, "%s\n", running ? "running" : "stopped");
    for (i = 0; i < count; i++) fprintf(file, "%s\n", volumes[i]);
    fclose(file);
    return 0;
}

static int set_running(int running) {
    char volumes[MAX_VOLUMES][512];
    int count, result;
    pthread_mutex_lock(&lock);
    read_state(volumes, &count);
    result = write_state(running, volumes, count);
    pthread_mutex_unlock(&lock);
    return result;
}

int FsmStartDriver(void) { return set_running(1); }
int FsmStopDriver(void) { return set_running(0); }

int FsmIsDriverRunning(void) {
    char volumes[MAX_VOLUMES][512];
    int count;
    return read_state(volumes, &count);
}

static int change_volume(const char *volume, int attach) {
    char volumes[MAX_VOLUMES][512];
    int count, i, found = -1, running, result;
    pthread_mutex_lock(&lock);
    running = read_state(volumes, &count);
    for (i = 0; i < count; i++) if (!strcmp(volumes[i], volume)) found = i;
    if (attach && found < 0 && count < MAX_VOLUMES) strcpy(volumes[count++], volume);
    if (!attach && found >= 0) { for (i = found; i < count - 1; i++) strcpy(volumes[i], volumes[i + 1]); count--; }
    result = write_state(running, volumes, count);
    pthread_mutex_unlock(&lock);
    return result;
}

int FsmAttachVolume(const char *volume) { return change_volume(volume, 1); }
int FsmDetachVolume(const char *volume) { return change_volume(volume, 0); }

/* The attached volumes, one a line. */
int FsmListVolumes(char *buffer, int length) {
    char volumes[MAX_VOLUMES][512];
    int count, i, used = 0;
    buffer[0] = 0;
    read_state(volumes, &count);
    for (i = 0; i < count; i++) used += snprintf(buffer + used, used < length ? length - used : 0, "%s\n", volumes[i]);
    return count;
}

/* The OldFileName value of an event line, as written. */
static int old_file_name(const char *json, char *out, size_t size) {
    const char *key = strstr(json, "\"OldFileName\""), *start, *end;
    if (!key || !(start = strchr(key + 13, '"'))) return 0;
    start++;
    if (!(end = strchr(start, '"')) || (size_t)(end - start) >= size) return 0;
    memcpy(out, start, end - start);
    out[end - start] = 0;
    return 1;
}

static void deliver(const char *path) {
    char volumes[MAX_VOLUMES][512], line[LINE], name[LINE];
    int count, i;
    FILE *file = fopen(path, "r");
    read_state(volumes, &count);
    if (!file) return;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line || !old_file_name(line, name, sizeof name)) continue;
        for (i = 0; i < count; i++) {
            size_t n = strlen(volumes[i]);
            if (strncasecmp(name, volumes[i], n) == 0 && (name[n] == '\\' || name[n] == 0)) {
                callback(line);
                break;
            }
        }
    }
    fclose(file);
}

static void *listen_spool(void *unused) {
    for (;;) {
        DIR *dir;
        struct dirent *entry;
        if (FsmIsDriverRunning() && (dir = opendir(spool())) != NULL) {
            while ((entry = readdir(dir)) != NULL) {
                size_t len = strlen(entry->d_name);
                char path[1024], done[1040];
                if (len < 8 || strcmp(entry->d_name + len - 7, ".events")) continue;
                snprintf(path, sizeof path, "%s/%s", spool(), entry->d_name);
                snprintf(done, sizeof done, "%s.done", path);
                if (rename(path, done) == 0) deliver(done);
            }
            closedir(dir);
        }
        usleep(300000);
    }
    return NULL;
}

/* Registers the callback; the listening thread starts once. */
int FsmStartListener(event_callback handler) {
    pthread_t thread;
    pthread_mutex_lock(&lock);
    callback = handler;
    if (!listening) {
        listening = 1;
        pthread_create(&thread, NULL, listen_spool, NULL);
        pthread_detach(thread);
    }
    pthread_mutex_unlock(&lock);
    return 0;
}
