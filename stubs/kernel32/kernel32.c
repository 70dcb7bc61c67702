/* Stand-in for kernel32 on POSIX: the five calls FileReader (ClassLibrarySD) makes, with its signatures.
   A handle is the file descriptor + 1, so that it is never 0 or -1 (both mean failure to FileReader).
   Errors leave errno set, which Marshal.GetLastWin32Error reads. */
#define _FILE_OFFSET_BITS 64
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x00000100

intptr_t CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, uint32_t securityAttributes,
                    uint32_t creationDisposition, uint32_t flagsAndAttributes, int32_t templateFile)
{
    int fd = open(fileName, O_RDONLY);
    return fd < 0 ? -1 : (intptr_t)fd + 1;
}

int32_t ReadFile(intptr_t file, void *buffer, int32_t numberOfBytesToRead, int32_t *numberOfBytesRead, int32_t overlapped)
{
    int32_t total = 0;
    while (total < numberOfBytesToRead)
    {
        ssize_t n = read((int)(file - 1), (char *)buffer + total, (size_t)(numberOfBytesToRead - total));
        if (n < 0)
            return 0;
        if (n == 0)
            break;
        total += (int32_t)n;
    }
    *numberOfBytesRead = total;
    return 1;
}

int32_t SetFilePointerEx(intptr_t file, int64_t distanceToMove, int64_t *newFilePointer, uint32_t moveMethod)
{
    off_t position = lseek((int)(file - 1), (off_t)distanceToMove, (int)moveMethod); /* FILE_BEGIN, _CURRENT, _END = SEEK_SET, _CUR, _END */
    if (position < 0)
        return 0;
    if (newFilePointer)
        *newFilePointer = position;
    return 1;
}

int32_t CloseHandle(intptr_t object)
{
    return close((int)(object - 1)) == 0;
}

int32_t FormatMessage(int32_t flags, int32_t source, int32_t messageId, int32_t languageId, char **buffer, int32_t size,
                      int32_t arguments)
{
    if (!(flags & FORMAT_MESSAGE_ALLOCATE_BUFFER))
        return 0;
    *buffer = strdup(strerror(messageId)); /* freed by the marshaller */
    return *buffer ? (int32_t)strlen(*buffer) : 0;
}
