/* Stand-in for PrinterMonitor.dll (the print spooler's job notifications): StartPrinterMonitor
 * watches a spool folder, PRINTER_SPOOL, else ../printspool from the working directory, and
 * hands each job file (*.job) to the setPrinterData callback, then renames it *.done. A job
 * file holds "key=value" lines: document, machine, printer, port, user, notify, pages, bytes,
 * time (YYYY-MM-DD HH:MM:SS, local). StopPrinterMonitor ends the watch; the monitorStopped
 * callback follows. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint16_t Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
} SYSTEMTIME;

typedef struct {
    char *document, *machine, *printer, *port, *user, *notify;
    int32_t total_pages;
    int64_t total_bytes;
    SYSTEMTIME submitted;
} JOB_DATA;

typedef struct {
    void (*set_printer_data)(JOB_DATA job);
    void (*monitor_stopped)(void);
} CALLBACKS;

static volatile int stop_requested;

static const char *spool(void) {
    const char *path = getenv("PRINTER_SPOOL");
    return path && *path ? path : "../printspool";
}

static void hand_on(const char *path, CALLBACKS callbacks) {
    char line[1024], fields[6][512] = {{0}};
    const char *names[6] = {"document", "machine", "printer", "port", "user", "notify"};
    JOB_DATA job;
    int i;
    FILE *file = fopen(path, "r");
    memset(&job, 0, sizeof job);
    if (!file) return;
    while (fgets(line, sizeof line, file)) {
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        value[strcspn(value, "\r\n")] = 0;
        for (i = 0; i < 6; i++)
            if (!strcmp(line, names[i])) strncpy(fields[i], value, sizeof fields[i] - 1);
        if (!strcmp(line, "pages")) job.total_pages = atoi(value);
        if (!strcmp(line, "bytes")) job.total_bytes = atoll(value);
        if (!strcmp(line, "time")) {
            unsigned y, mo, d, h, mi, s;
            if (sscanf(value, "%u-%u-%u %u:%u:%u", &y, &mo, &d, &h, &mi, &s) == 6) {
                job.submitted.Year = y; job.submitted.Month = mo; job.submitted.Day = d;
                job.submitted.Hour = h; job.submitted.Minute = mi; job.submitted.Second = s;
            }
        }
    }
    fclose(file);
    job.document = fields[0]; job.machine = fields[1]; job.printer = fields[2];
    job.port = fields[3]; job.user = fields[4]; job.notify = fields[5];
    callbacks.set_printer_data(job);
}

void StartPrinterMonitor(CALLBACKS callbacks) {
    stop_requested = 0;
    while (!stop_requested) {
        DIR *dir = opendir(spool());
        struct dirent *entry;
        while (dir && (entry = readdir(dir)) != NULL) {
            size_t len = strlen(entry->d_name);
            char path[1024], done[1040];
            if (len < 5 || strcmp(entry->d_name + len - 4, ".job")) continue;
            snprintf(path, sizeof path, "%s/%s", spool(), entry->d_name);
            snprintf(done, sizeof done, "%s.done", path);
            if (rename(path, done) == 0) hand_on(done, callbacks);
        }
        if (dir) closedir(dir);
        usleep(500000);
    }
    callbacks.monitor_stopped();
}

void StopPrinterMonitor(void) {
    stop_requested = 1;
}
