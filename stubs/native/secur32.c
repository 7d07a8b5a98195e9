/* Stand-in for secur32.dll (LSA logon sessions): LsaGetLogonSessionData answers from the same
 * data file as the netapi32 stand-in (NETAPI_DATA, else ../netapi/sessions.txt), lines with
 * tab-separated fields:
 *   logon <LUID low part> <user> <logon type> <seconds since logon>
 * A LUID with no line fails, as an unknown session does. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint32_t low; int32_t high; } LUID;
typedef struct { uint16_t length, maximum; uint16_t *buffer; } LSA_UNICODE_STRING;

typedef struct {
    uint32_t size;
    LUID logon_id;
    LSA_UNICODE_STRING user, domain, package;
    uint32_t logon_type, session;
    void *sid;
    uint64_t logon_time;
    LSA_UNICODE_STRING server, dns_domain, upn, home, home_drive;
} SECURITY_LOGON_SESSION_DATA;

#define STATUS_NO_SUCH_LOGON_SESSION 0xC000005F
#define FILETIME_UNIX_EPOCH 116444736000000000ULL

static unsigned char sid[] = {1, 1, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0};

uint32_t LsaGetLogonSessionData(const LUID *luid, SECURITY_LOGON_SESSION_DATA **data) {
    const char *path = getenv("NETAPI_DATA");
    FILE *file = fopen(path && *path ? path : "../netapi/sessions.txt", "r");
    char line[1024], user[256];
    unsigned int low, type;
    long seconds;
    size_t i, length;
    *data = NULL;
    if (!file) return STATUS_NO_SUCH_LOGON_SESSION;
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "logon\t%u\t%255[^\t]\t%u\t%ld", &low, user, &type, &seconds) != 4 || low != luid->low || luid->high != 0) continue;
        length = strlen(user);
        *data = calloc(1, sizeof **data + (length + 1) * sizeof(uint16_t));
        (*data)->size = sizeof **data;
        (*data)->logon_id = *luid;
        (*data)->user.buffer = (uint16_t *)(*data + 1);
        for (i = 0; i < length; i++) (*data)->user.buffer[i] = (unsigned char)user[i];
        (*data)->user.length = (*data)->user.maximum = (uint16_t)(length * 2);
        (*data)->logon_type = type;
        (*data)->sid = sid;
        (*data)->logon_time = ((uint64_t)(time(NULL) - seconds)) * 10000000ULL + FILETIME_UNIX_EPOCH;
        break;
    }
    fclose(file);
    return *data ? 0 : STATUS_NO_SUCH_LOGON_SESSION;
}

uint32_t LsaFreeReturnBuffer(void *buffer) {
    free(buffer);
    return 0;
}
