/* Stand-in for RootTerminal.dll (the device manager): "RootTerminal.dll /r <enable|disable|restart>
 * @<device instance path>" sets a device's state in the state file ROOTTERMINAL_STATE, else
 * ../devices/state.txt from the working directory: one device a line, "<path>\t<state>", and a
 * third field "restart" for a device whose change only takes effect after a restart.
 * Returns 1 when it is done (the device is now in the state asked for, or was restarted), 3
 * (NEED_RESTART) when the change only takes effect after a restart, 2 for a request it cannot
 * parse; the callers take 1 as done and 2 as failed. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_DEVICES 512
#define LINE 1024

static const char *state_file(void) {
    const char *path = getenv("ROOTTERMINAL_STATE");
    return path && *path ? path : "../devices/state.txt";
}

int RootTerminal(const char *request) {
    char verb[32], path[LINE], lines[MAX_DEVICES][LINE], line[LINE];
    int count = 0, found = -1, result, i;
    const char *at = request ? strchr(request, '@') : NULL;
    FILE *file;
    if (!at || sscanf(request, "%*s /r %31s", verb) != 1) return 2;
    strncpy(path, at + 1, LINE - 1);
    path[LINE - 1] = 0;
    if (strcmp(verb, "enable") && strcmp(verb, "disable") && strcmp(verb, "restart")) return 2;

    if ((file = fopen(state_file(), "r")) != NULL) {
        while (count < MAX_DEVICES && fgets(line, sizeof line, file)) {
            line[strcspn(line, "\r\n")] = 0;
            if (!*line) continue;
            strcpy(lines[count], line);
            if (strncmp(line, path, strlen(path)) == 0 && line[strlen(path)] == '\t') found = count;
            count++;
        }
        fclose(file);
    }
    if (!strcmp(verb, "restart")) return 1;
    if (found < 0) {
        if (count == MAX_DEVICES) return 2;
        found = count++;
        snprintf(lines[found], LINE, "%s\t%s", path, "enable");
    }
    {
        char *state = strchr(lines[found], '\t') + 1, *flag = strchr(state, '\t');
        size_t state_len = flag ? (size_t)(flag - state) : strlen(state);
        char current[LINE], rest[LINE] = "";
        strncpy(current, state, state_len);
        current[state_len] = 0;
        if (flag) strcpy(rest, flag);
        result = strcmp(current, verb) && flag && strstr(flag, "restart") ? 3 : 1;
        snprintf(lines[found], LINE, "%s\t%s%s", path, verb, rest);
    }
    {
        /* The state file's folder is made on the first change. */
        char dir[LINE], *slash;
        strncpy(dir, state_file(), LINE - 1);
        dir[LINE - 1] = 0;
        if ((slash = strrchr(dir, '/')) != NULL) { *slash = 0; mkdir(dir, 0755); }
    }
    if ((file = fopen(state_file(), "w")) == NULL) return 2;
    for (i = 0; i < count; i++) fprintf(file, "%s\n", lines[i]);
    fclose(file);
    return result;
}
