/*
 * Stand-in for the detect manager library (rzS3detmgr.dll): the devices cannot be had here.
 * It reports the devices listed in devices.txt beside the library, one line each:
 * "vid pid eid layoutId" (decimal, or hex with 0x).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

/* Fills the index-th listed device and returns 1; returns 0 past the last one. */
int DetMgrGetDevice(int index, unsigned int *vid, unsigned int *pid, unsigned int *eid, unsigned int *layoutId)
{
    Dl_info info;
    char path[4096];
    int values[4];
    int line = 0;
    int found = 0;

    if (!dladdr((void *)DetMgrGetDevice, &info) || info.dli_fname == NULL || strlen(info.dli_fname) > sizeof path - 16)
        return 0;
    strcpy(path, info.dli_fname);
    char *slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "devices.txt");

    FILE *file = fopen(path, "r");
    if (file == NULL)
        return 0;
    while (!found && fscanf(file, "%i %i %i %i", &values[0], &values[1], &values[2], &values[3]) == 4)
    {
        if (line++ == index)
        {
            *vid = (unsigned int)values[0];
            *pid = (unsigned int)values[1];
            *eid = (unsigned int)values[2];
            *layoutId = (unsigned int)values[3];
            found = 1;
        }
    }
    fclose(file);
    return found;
}
