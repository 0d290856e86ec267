/*
 * Stand-in for a USB stick (a device these machines lack), preloaded by ./run.
 *
 * A stick is a tmpfs mounted with the source name "usbstick":
 *     mkdir -p DIR && mount -t tmpfs -o size=4m usbstick DIR
 * .NET's DriveInfo reads each drive's type from /proc/self/mountinfo, opened through open64.
 * This library hands it a copy of that file in which the type of such mounts reads "vfat",
 * so DriveInfo reports them as Removable drives with the tmpfs's real size and free space.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

static const char *STICK = " - tmpfs usbstick ";

int open64(const char *path, int flags, ...)
{
    static int (*real_open64)(const char *, int, ...);
    int mode = 0;
    if (flags & (O_CREAT | O_TMPFILE))
    {
        va_list args;
        va_start(args, flags);
        mode = va_arg(args, int);
        va_end(args);
    }
    if (real_open64 == NULL)
        real_open64 = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, "open64");
    if (strcmp(path, "/proc/self/mountinfo") != 0)
        return real_open64(path, flags, mode);

    FILE *in = fdopen(real_open64(path, O_RDONLY), "r");
    int out = memfd_create("mountinfo", 0);
    if (in == NULL || out < 0)
        return -1;
    char *line = NULL;
    size_t size = 0;
    while (getline(&line, &size, in) > 0)
    {
        char *stick = strstr(line, STICK);
        if (stick != NULL)
            dprintf(out, "%.*s - vfat usbstick %s", (int)(stick - line), line, stick + strlen(STICK));
        else
            dprintf(out, "%s", line);
    }
    free(line);
    fclose(in);
    lseek(out, 0, SEEK_SET);
    return out;
}
