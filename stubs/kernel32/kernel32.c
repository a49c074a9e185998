/*
 * Stand-in for the one kernel32.dll function the program calls, GetVolumeInformation, for running
 * under Mono on Linux (mapped with a dllmap in the config beside the assembly that declares the
 * DllImport). It answers from the real file system: the serial number is the statvfs file system
 * id of the given path, the maximum component length its name limit, the file system name the
 * type of the mount that holds the path. Linux volumes carry no label here, so the label is empty.
 * Build: gcc -shared -fPIC -O2 -o libkernel32.so kernel32.c
 */
#include <mntent.h>
#include <stdio.h>
#include <string.h>
#include <sys/statvfs.h>

#define FILE_CASE_SENSITIVE_SEARCH 0x00000001
#define FILE_CASE_PRESERVED_NAMES  0x00000002
#define FILE_READ_ONLY_VOLUME      0x00080000

static void copy_out(char *buffer, unsigned int size, const char *text)
{
    if (buffer == NULL || size == 0)
        return;
    strncpy(buffer, text, size - 1);
    buffer[size - 1] = '\0';
}

/* Type of the longest mount point that is a prefix of path, or "" when none is found. */
static void mount_type(const char *path, char *type, size_t size)
{
    size_t best = 0;
    struct mntent *entry;
    FILE *mounts = setmntent("/proc/self/mounts", "r");

    type[0] = '\0';
    if (mounts == NULL)
        return;
    while ((entry = getmntent(mounts)) != NULL)
    {
        size_t len = strlen(entry->mnt_dir);
        if (strncmp(path, entry->mnt_dir, len) == 0 && len >= best
            && (len == 1 || path[len] == '/' || path[len] == '\0'))
        {
            best = len;
            strncpy(type, entry->mnt_type, size - 1);
            type[size - 1] = '\0';
        }
    }
    endmntent(mounts);
}

int GetVolumeInformation(const char *rootPathName,
                         char *volumeNameBuffer, unsigned int volumeNameSize,
                         unsigned int *volumeSerialNumber, unsigned int *maximumComponentLength,
                         unsigned int *fileSystemFlags,
                         char *fileSystemNameBuffer, unsigned int fileSystemNameSize)
{
    struct statvfs info;
    char type[256];
    unsigned long long fsid;

    if (rootPathName == NULL || statvfs(rootPathName, &info) != 0)
        return 0;

    fsid = (unsigned long long)info.f_fsid;
    if (volumeSerialNumber != NULL)
        *volumeSerialNumber = (unsigned int)(fsid ^ (fsid >> 32));
    if (maximumComponentLength != NULL)
        *maximumComponentLength = (unsigned int)info.f_namemax;
    if (fileSystemFlags != NULL)
        *fileSystemFlags = FILE_CASE_SENSITIVE_SEARCH | FILE_CASE_PRESERVED_NAMES
                           | ((info.f_flag & ST_RDONLY) ? FILE_READ_ONLY_VOLUME : 0);

    copy_out(volumeNameBuffer, volumeNameSize, "");
    mount_type(rootPathName, type, sizeof type);
    copy_out(fileSystemNameBuffer, fileSystemNameSize, type);
    return 1;
}
