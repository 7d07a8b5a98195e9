/* Stand-in for netapi32.dll (the server service's sessions and open files): NetSessionEnum
 * level 502 and NetFileEnum level 3 list what the data file holds, one entry a line with
 * tab-separated fields (NetSessionEnum keeps the given user's):
 *   session <client> <user> <open files> <seconds connected> <seconds idle>
 *   file <id> <permissions> <locks> <path> <user>
 * The file is NETAPI_DATA, else ../netapi/sessions.txt from the working directory. Strings are
 * UTF-16, as the callers marshal them. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint16_t *cname, *username;
    uint32_t num_opens, time, idle_time, user_flags;
    uint16_t *cltype_name, *transport;
} SESSION_INFO_502;

typedef struct {
    int32_t id, permissions, num_locks;
    uint16_t *pathname, *username;
} FILE_INFO_3;

#define MAX_ENTRIES 256
#define FIELD 512

static int read_entries(const char *kind, char fields[][6][FIELD]) {
    const char *path = getenv("NETAPI_DATA");
    FILE *file = fopen(path && *path ? path : "../netapi/sessions.txt", "r");
    char line[4 * FIELD];
    int count = 0;
    if (!file) return 0;
    while (count < MAX_ENTRIES && fgets(line, sizeof line, file)) {
        char *save = NULL, *token = strtok_r(line, "\t\r\n", &save);
        int n = 0;
        if (!token || strcmp(token, kind) != 0) continue;
        while (n < 6 && (token = strtok_r(NULL, "\t\r\n", &save)) != NULL) {
            strncpy(fields[count][n], token, FIELD - 1);
            fields[count][n][FIELD - 1] = 0;
            n++;
        }
        for (; n < 6; n++) fields[count][n][0] = 0;
        count++;
    }
    fclose(file);
    return count;
}

/* Copies an ASCII or UTF-8 (as bytes) string to UTF-16 at *pool and advances it. */
static uint16_t *wide(const char *text, uint16_t **pool) {
    uint16_t *start = *pool;
    while (*text) *(*pool)++ = (unsigned char)*text++;
    *(*pool)++ = 0;
    return start;
}

/* Whether the UTF-16 name equals the ASCII text, ignoring case as account names do. */
static int same(const uint16_t *name, const char *text) {
    while (*name && *text && tolower(*name) == tolower((unsigned char)*text)) name++, text++;
    return !*name && !*text;
}

static char (*entries)[6][FIELD];

uint32_t NetSessionEnum(const uint16_t *server, const uint16_t *client, const uint16_t *user, uint32_t level,
                        void **buffer, int32_t max_len, uint32_t *read, uint32_t *total, void **resume) {
    int count, i, n;
    SESSION_INFO_502 *infos;
    uint16_t *pool;
    entries = calloc(MAX_ENTRIES, sizeof *entries);
    count = read_entries("session", entries);
    infos = calloc(1, count * sizeof(SESSION_INFO_502) + count * 6 * FIELD * sizeof(uint16_t) + 2);
    pool = (uint16_t *)(infos + count);
    for (i = 0, n = 0; i < count; i++) {
        if (user && !same(user, entries[i][1])) continue;
        infos[n].cname = wide(entries[i][0], &pool);
        infos[n].username = wide(entries[i][1], &pool);
        infos[n].num_opens = (uint32_t)strtoul(entries[i][2], NULL, 10);
        infos[n].time = (uint32_t)strtoul(entries[i][3], NULL, 10);
        infos[n].idle_time = (uint32_t)strtoul(entries[i][4], NULL, 10);
        infos[n].cltype_name = wide("", &pool);
        infos[n].transport = wide("", &pool);
        n++;
    }
    free(entries);
    *buffer = infos;
    *read = *total = (uint32_t)n;
    return 0;
}

int32_t NetFileEnum(const uint16_t *server, const uint16_t *base, const uint16_t *user, int32_t level,
                    void **buffer, int32_t max_len, int32_t *read, int32_t *total, void *resume) {
    int count, i;
    FILE_INFO_3 *infos;
    uint16_t *pool;
    entries = calloc(MAX_ENTRIES, sizeof *entries);
    count = read_entries("file", entries);
    infos = calloc(1, count * sizeof(FILE_INFO_3) + count * 6 * FIELD * sizeof(uint16_t) + 2);
    pool = (uint16_t *)(infos + count);
    for (i = 0; i < count; i++) {
        infos[i].id = atoi(entries[i][0]);
        infos[i].permissions = atoi(entries[i][1]);
        infos[i].num_locks = atoi(entries[i][2]);
        infos[i].pathname = wide(entries[i][3], &pool);
        infos[i].username = wide(entries[i][4], &pool);
    }
    free(entries);
    *buffer = infos;
    *read = *total = count;
    return 0;
}

uint32_t NetApiBufferFree(void *buffer) {
    free(buffer);
    return 0;
}
