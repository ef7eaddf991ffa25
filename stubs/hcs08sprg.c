/* Stand-in for the vendor's flashing helpers HCS08SPrg32.dll and HCS08SPrg64.dll (built with
 * -DHELPER64 for the ...64 names). Download checks every record of the S-record file, takes
 * the data bytes of its S1, S2 and S3 records as the total, opens the port and counts those
 * bytes as written, paced at 10 bits a byte at the given baud rate. Nothing is sent. */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#ifdef HELPER64
#define Download Download64
#define GetWrittenBytes GetWrittenBytes64
#define GetTotalBytes GetTotalBytes64
#endif

static volatile int written, total;

/* The data bytes of one record (0 for other than S1, S2 and S3), or -1 when it is damaged. */
static int record(const char *line)
{
    static const int address_length[10] = {2, 2, 3, 4, 0, 2, 3, 4, 3, 2};
    size_t length = strcspn(line, "\r\n");
    unsigned int count, byte, sum = 0;
    if (length < 4 || line[0] != 'S' || line[1] < '0' || line[1] == '4' || line[1] > '9'
        || length % 2 != 0 || sscanf(line + 2, "%2x", &count) != 1 || count != length / 2 - 2)
        return -1;
    int type = line[1] - '0', data = (int)count - address_length[type] - 1;
    if (data < 0)
        return -1;
    for (size_t i = 2; i < length; i += 2) {
        if (sscanf(line + i, "%2x", &byte) != 1)
            return -1;
        sum += byte;
    }
    /* The checksum byte, added in, makes the low byte of the whole sum 0xFF. */
    if ((sum & 0xFF) != 0xFF)
        return -1;
    return type >= 1 && type <= 3 ? data : 0;
}

int Download(const char *baudrate, const char *s19file, const char *comport)
{
    char line[600];
    int sum = 0, bytes;
    written = total = 0;
    FILE *file = fopen(s19file, "r");
    if (file == NULL)
        return 1;
    while (fgets(line, sizeof line, file)) {
        if (line[strspn(line, "\r\n")] == '\0')
            continue;
        if ((bytes = record(line)) < 0) {
            fclose(file);
            return 2;
        }
        sum += bytes;
    }
    int port = open(comport, O_RDWR | O_NOCTTY);
    if (port < 0) {
        fclose(file);
        return 3;
    }
    total = sum;
    rewind(file);
    long baud = atol(baudrate);
    while (fgets(line, sizeof line, file)) {
        if ((bytes = record(line)) > 0) {
            usleep(bytes * 10000000L / baud);
            written += bytes;
        }
    }
    close(port);
    fclose(file);
    return 0;
}

int GetWrittenBytes(void)
{
    return written;
}

int GetTotalBytes(void)
{
    return total;
}
