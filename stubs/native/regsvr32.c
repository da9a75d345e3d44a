/*
 * Stand-in for Windows' regsvr32.exe, built as an executable of that name for PATH. It takes the
 * file to register and the switches /s (no message) and /u (unregister), with "-" or "/" and in any
 * order, and keeps the registered files in the state file regsvr32.txt, one path a line as it was
 * given: registering adds the path, unregistering removes it. A file that does not exist (tried
 * with "\" read as "/") cannot be loaded, so nothing changes and the exit code is 1.
 */
#include <string.h>
#include <unistd.h>
#include "state.h"

#define MAX_LINES 1024

int main(int argc, char** argv)
{
    const char* file = NULL;
    int silent = 0, unregister = 0;
    for (int i = 1; i < argc; i++) {
        const char* arg = argv[i];
        if ((arg[0] == '/' || arg[0] == '-') && strlen(arg) == 2 && strchr("sSuU", arg[1])) {
            if (arg[1] == 's' || arg[1] == 'S') silent = 1;
            else unregister = 1;
        } else if (!file) {
            file = arg;
        }
    }
    if (!file) {
        fprintf(stderr, "usage: regsvr32 [/u] [/s] file\n");
        return 1;
    }

    char local[4096];
    snprintf(local, sizeof local, "%s", file);
    for (char* p = local; *p; p++)
        if (*p == '\\') *p = '/';
    if (access(local, F_OK) != 0) {
        if (!silent) fprintf(stderr, "regsvr32: %s cannot be loaded\n", file);
        return 1;
    }

    char path[4096], line[4096];
    static char lines[MAX_LINES][4096];
    int count = 0;
    state_path("regsvr32.txt", path, sizeof path);
    FILE* f = fopen(path, "r");
    if (f) {
        while (count < MAX_LINES && fgets(line, sizeof line, f)) {
            line[strcspn(line, "\n")] = 0;
            if (*line && strcmp(line, file) != 0)
                strcpy(lines[count++], line);
        }
        fclose(f);
    }
    if (!unregister && count < MAX_LINES)
        snprintf(lines[count++], sizeof lines[0], "%s", file);

    f = fopen(path, "w");
    if (!f) {
        perror(path);
        return 1;
    }
    for (int i = 0; i < count; i++)
        fprintf(f, "%s\n", lines[i]);
    fclose(f);

    if (!silent)
        printf("regsvr32: %s %s\n", unregister ? "unregistered" : "registered", file);
    return 0;
}
