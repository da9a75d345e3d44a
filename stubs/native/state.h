/*
 * Part of the native stand-ins (kernel32.c, regsvr32.c): where their state files live. The
 * directory is named by STANDIN_STATE, or is "telvovo-standins" in the temp folder, and is created
 * when first used, as the managed stand-ins do.
 */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

static void state_path(const char* name, char* out, size_t size)
{
    char dir[3072];
    const char* env = getenv("STANDIN_STATE");
    if (env && *env) {
        snprintf(dir, sizeof dir, "%s", env);
    } else {
        const char* tmp = getenv("TMPDIR");
        if (!tmp || !*tmp) tmp = getenv("TMP");
        if (!tmp || !*tmp) tmp = getenv("TEMP");
        snprintf(dir, sizeof dir, "%s/telvovo-standins", tmp && *tmp ? tmp : "/tmp");
    }
    for (char* p = dir + 1; *p; p++) {
        if (*p == '/') { *p = 0; mkdir(dir, 0777); *p = '/'; }
    }
    mkdir(dir, 0777);
    snprintf(out, size, "%s/%s", dir, name);
}
