/* Stand-in for clusapi.dll (the failover cluster service's change notifications): this node is
 * a cluster node when the folder CLUSTER_SPOOL, else ../cluster/spool from the working directory,
 * exists; a file *.event written there is one group state change, its first line the group's
 * name, and is renamed *.done when GetClusterNotify returns it. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define CLUSTER_CHANGE_GROUP_STATE 0x00001000
#define WAIT_TIMEOUT 258

static const char *spool(void) {
    const char *path = getenv("CLUSTER_SPOOL");
    return path && *path ? path : "../cluster/spool";
}

void *OpenCluster(const uint16_t *name) {
    struct stat info;
    return stat(spool(), &info) == 0 && S_ISDIR(info.st_mode) ? (void *)1 : NULL;
}

void *CreateClusterNotifyPort(void *change, void *cluster, uint32_t filter, uintptr_t key) {
    return cluster;
}

uint32_t GetClusterNotify(void *port, uintptr_t *key, uint32_t *filter, uint16_t *name, uint32_t *length, uint32_t milliseconds) {
    uint32_t waited = 0;
    for (;;) {
        DIR *dir = opendir(spool());
        struct dirent *entry;
        while (dir && (entry = readdir(dir)) != NULL) {
            size_t len = strlen(entry->d_name);
            char path[1024], done[1040], line[512] = "";
            FILE *file;
            uint32_t i;
            if (len < 7 || strcmp(entry->d_name + len - 6, ".event")) continue;
            snprintf(path, sizeof path, "%s/%s", spool(), entry->d_name);
            snprintf(done, sizeof done, "%s.done", path);
            if (rename(path, done) != 0 || !(file = fopen(done, "r"))) continue;
            if (!fgets(line, sizeof line, file)) line[0] = 0;
            fclose(file);
            line[strcspn(line, "\r\n")] = 0;
            for (i = 0; i + 1 < *length && line[i]; i++) name[i] = (unsigned char)line[i];
            name[i] = 0;
            *length = i;
            *key = 0;
            *filter = CLUSTER_CHANGE_GROUP_STATE;
            closedir(dir);
            return 0;
        }
        if (dir) closedir(dir);
        if (waited >= milliseconds) return WAIT_TIMEOUT;
        usleep(200000);
        waited += 200;
    }
}
