/* Stand-in for the device on the serial line; not the device's firmware.
 * expressg2dev LINK [TYPE [RACE]] makes a raw pseudo-terminal, links it at LINK and answers
 * the command frames of src/CommanderCOM.cs: 0x41, address, code, length N, N data bytes,
 * XOR of all bytes before. Each frame it gets is printed as "code XX data XX XX ...". */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

static int master;

static unsigned char get(void)
{
    unsigned char b;
    while (read(master, &b, 1) != 1)
        usleep(10000);
    return b;
}

static unsigned char checksum(const unsigned char *frame, int length)
{
    unsigned char x = 0;
    for (int i = 0; i < length; i++)
        x ^= frame[i];
    return x;
}

static void answer(unsigned char address, unsigned char code, const unsigned char *data, int n)
{
    unsigned char frame[260] = {0x41, address, code, (unsigned char)n};
    memcpy(frame + 4, data, n);
    frame[n + 4] = checksum(frame, n + 4);
    write(master, frame, n + 5);
}

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: expressg2dev LINK [TYPE [RACE]]\n");
        return 2;
    }
    unsigned char type = argc > 2 ? atoi(argv[2]) : 0, race = argc > 3 ? atoi(argv[3]) : 0;
    unsigned char serial[6] = "000000", hw = 0, date[6] = {0x00, 0x01, 0x01, 0x00, 0x00, 0x00};

    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) {
        perror("posix_openpt");
        return 1;
    }
    /* Held open so the line stays up between the library's opens. */
    int slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    struct termios tio;
    tcgetattr(slave, &tio);
    cfmakeraw(&tio);
    tcsetattr(slave, TCSANOW, &tio);
    unlink(argv[1]);
    if (symlink(ptsname(master), argv[1])) {
        perror("symlink");
        return 1;
    }
    printf("linked %s to %s\n", argv[1], ptsname(master));
    fflush(stdout);

    for (;;) {
        unsigned char frame[260];
        while ((frame[0] = get()) != 0x41)
            ;
        for (int i = 1; i < 4; i++)
            frame[i] = get();
        int n = frame[3];
        unsigned char *data = frame + 4;
        for (int i = 0; i <= n; i++)
            data[i] = get();
        printf("code %02X data", frame[2]);
        for (int i = 0; i < n; i++)
            printf(" %02X", data[i]);
        printf("\n");
        fflush(stdout);
        if (checksum(frame, n + 4) != data[n])
            continue;

        unsigned char reply[21] = {0};
        int length = 1;
        switch (frame[2]) {
        case 0x01:
            reply[1] = type;
            memcpy(reply + 2, serial, 6);
            memcpy(reply + 8, "01001", 5);
            reply[13] = hw;
            memcpy(reply + 14, "DE", 2);
            reply[16] = race;
            length = 21;
            break;
        case 0x02:
            if (n >= 7)
                memcpy(date, data + 1, 6);
            break;
        case 0x03:
            memcpy(reply + 1, date, 6);
            length = 7;
            break;
        case 0x14:
            if (n >= 7) {
                memcpy(serial, data, 6);
                hw = data[6];
            }
            break;
        case 0x08:
            continue;
        }
        answer(frame[1], frame[2], reply, length);
    }
}
