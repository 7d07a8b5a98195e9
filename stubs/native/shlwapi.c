/* Stand-in for shlwapi.dll's IsOS (ordinal 437, mapped by ServiceMonitor.exe.config): the
 * machine is a server unless the registry says it is a demo endpoint, as the other programs
 * decide it. It reads Mono's registry file for HKLM\SOFTWARE\WelreRel\FAP under
 * MONO_REGISTRY_PATH, else ~/.mono/registry. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define OS_ANYSERVER 29

static int is_demo_endpoint(void) {
    const char *root = getenv("MONO_REGISTRY_PATH");
    char path[1024], text[8192], *value;
    size_t length;
    FILE *file;
    if (root && *root) snprintf(path, sizeof path, "%s/LocalMachine/software/welrerel/fap/values.xml", root);
    else snprintf(path, sizeof path, "%s/.mono/registry/LocalMachine/software/welrerel/fap/values.xml", getenv("HOME") ? getenv("HOME") : "");
    if (!(file = fopen(path, "r"))) return 0;
    length = fread(text, 1, sizeof text - 1, file);
    text[length] = 0;
    fclose(file);
    value = strstr(text, "name=\"IsDemoEndpoint\"");
    return value && (value = strchr(value, '>')) && strncasecmp(value + 1, "True<", 5) == 0;
}

int IsOS(int os) {
    return os == OS_ANYSERVER ? !is_demo_endpoint() : 0;
}
