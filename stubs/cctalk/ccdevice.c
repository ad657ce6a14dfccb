/* Stand-in for the devices on a ccTalk bus, which are hardware: ccdevice LINK [COIN...] opens a
   pseudo-terminal, links LINK to its slave side (the serial port for the library) and plays a coin
   acceptor (address 2, 8-bit checksum), a hopper (3, CRC-16 and DES) and a bill validator (40, BNV)
   until it is killed. Each COIN, a coin position, is inserted into the acceptor at a read of its
   buffered credits (229). */
#define _GNU_SOURCE
#include "cctalk.h"
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

typedef struct
{
    int addr, mode;
    const char *cat, *manu, *prod, *rev, *coins, *money; /* coin ids, 6 characters a position; hopper: 5-digit values */
    uc serial[3], db, prio[2], status, vars[4], opt, key[8], bnv[3];
    int inhibit, out, motor, counter, paid;
    uc ev[10];                                            /* the last five events [A][B], newest first */
} Dev;

static Dev devs[] = {
    { 2, M8, "Coin Acceptor", "Stand-in Coins", "CA-1", "1.0.2", "EU010AEU020AEU050AEU100AEU200A", NULL,
      { 0x39, 0x30, 0x00 }, 3, { 2, 5 }, 0, { 16, 0, 1, 0 }, 0x01 },
    { 3, M16, "Payout", "Stand-in Hoppers", "HP-2", "2.1.0", "EU100A", "00050001000020000500",
      { 0x40, 0xE2, 0x01 }, 1, { 2, 20 }, 0, { 8, 1 }, 0x00, { 0x48, 0x6F, 0x70, 0x70, 0x65, 0x72, 0x4B, 0x31 } },
    { 40, MBNV, "Bill Validator", "Stand-in Notes", "BV-3", "3.0.1", "EU0005EU0010EU0020", NULL,
      { 0xF1, 0xFB, 0x09 }, 7, { 2, 10 }, 0, { 3, 0 }, 0x02, { 0 }, { 0x12, 0x34, 0x56 } },
};
#define NDEVS (int)(sizeof devs / sizeof *devs)

static char **coins, *link_name;

static void bye(int sig)
{
    unlink(link_name);
    _exit(sig ? 0 : 1);
}

static void event(Dev *v, int a, int b)
{
    memmove(v->ev + 2, v->ev, 8);
    v->ev[0] = a;
    v->ev[1] = b;
    v->counter = v->counter % 255 + 1;
}

static int text(uc *r, const char *s)
{
    return strlen(strcpy((char *)r, s));
}

static int free_address(void)
{
    int a, i;
    for (;;)
    {
        a = 2 + rand() % 254;
        for (i = 0; i < NDEVS && devs[i].addr != a; i++);
        if (i == NDEVS)
            return a;
    }
}

/* the reply's data to header h with data d[n] into r: its length, or -1 for a NAK */
static int answer(Dev *v, int h, const uc *d, int n, int des, uc *r)
{
    static const uc need[][2] = { { 251, 1 }, { 240, 1 }, { 239, 1 }, { 238, 1 }, { 233, 1 }, { 184, 1 },
                                  { 108, 1 }, { 231, 2 }, { 137, 3 }, { 167, 4 }, { 110, 8 } };
    int i, p = d[0];
    for (i = 0; i < (int)(sizeof need / sizeof *need); i++)
        if (need[i][0] == h && n < need[i][1])
            return -1;
    if ((h == 167 || h == 112 || h == 110 || h == 109 || h == 108) && !des)
        return -1;
    switch (h)
    {
    case 254: case 250: case 251: case 240: case 110:
        return 0;
    case 249: memcpy(r, v->prio, 2); return 2;
    case 248: r[0] = v->status; return 1;
    case 247: memcpy(r, v->vars, 4); return 4;
    case 246: return text(r, v->manu);
    case 245: return text(r, v->cat);
    case 244: return text(r, v->prod);
    case 243: r[0] = v->db; return 1;
    case 242: memcpy(r, v->serial, 3); return 3;
    case 241: return text(r, v->rev);
    case 239: v->motor = p; return 0;
    case 238: v->out = p; return 0;
    case 237: r[0] = v->out; r[1] = v->out >> 8; return 2;
    case 236: r[0] = v->motor; return 1;
    case 233: v->out = p | (n > 1 ? d[1] << 8 : 0); return 0;
    case 232: r[0] = 0; return 1;
    case 231: v->inhibit = p | d[1] << 8; return 0;
    case 230: r[0] = v->inhibit; r[1] = v->inhibit >> 8; return 2;
    case 229:
        if (v == devs && *coins)
        {
            p = atoi(*coins++);
            if (p >= 1 && p <= 16 && (v->inhibit >> (p - 1) & 1))
                event(v, p, 1);
            else
                event(v, 0, 2);
        }
        /* fall through */
    case 112: r[0] = v->counter; memcpy(r + 1, v->ev, 10); return 11;
    case 213: r[0] = v->opt; return 1;
    case 184:
        if (p < 1 || p * 6 > (int)strlen(v->coins))
            return -1;
        memcpy(r, v->coins + 6 * (p - 1), 6);
        return 6;
    case 137: return v->mode == MBNV ? 0 : -1;
    }
    if (!v->money)
        return -1;
    switch (h)
    {
    case 111:
        memset(r, 0, 17);
        r[0] = r[1] = 1;      /* protocol and command level */
        r[3] = 56;            /* command key size: DES */
        r[4] = 8;             /* block size */
        return 17;
    case 167:
        if (memcmp(d, v->serial, 3))
            return -1;
        v->paid = d[3];
        event(v, d[3], 0);
        r[0] = v->counter;
        return 1;
    case 109:
        memset(r, 0, 8);
        r[0] = v->counter;
        r[2] = v->paid;
        return 8;
    case 108:
        if (p < 1 || p * 5 > (int)strlen(v->money))
            return -1;
        r[0] = p;
        memcpy(r + 1, "EURO", 4);
        r[5] = 1;             /* scaling factor */
        r[6] = 2;             /* decimal places */
        memcpy(r + 7, v->money + 5 * (p - 1), 5);
        r[12] = 'A';
        r[13] = '1';
        return 14;
    }
    return -1;
}

/* the m bytes in b as a frame to each device at its address; 1 when one of them took it */
static int serve(int fd, const uc *b, int m)
{
    uc f[600], a[272], r[280];
    int i, n, h, des, an, took = 0;
    for (i = 0; i < NDEVS; i++)
    {
        Dev *v = devs + i;
        if (b[0] != v->addr && b[0] != 0)
            continue;
        memcpy(f, b, m);
        des = 0;
        if ((n = cc_unpack(f, m, v->mode, v->bnv, NULL)) < 0 && v->money)
        {
            memcpy(f, b, m);
            des = (n = cc_unpack(f, m, v->mode, v->bnv, v->key)) >= 0;
        }
        if (n < 0 && (memcpy(f, b, m), n = cc_unpack(f, m, M8, NULL, NULL)) >= 0 && f[3] != 253 && f[3] != 252)
            n = -1;                               /* 253 and 252 are answered in any mode */
        h = f[3];
        if (n < 0 || (b[0] == 0 && h != 253))
            continue;
        took = 1;
        if (h == 253 || h == 252)
        {
            a[0] = v->addr;
            write(fd, a, 1);
            continue;
        }
        an = answer(v, h, f + 4, n, des, a);
        write(fd, r, cc_pack(r, 1, v->addr, an < 0 ? 5 : 0, a, an < 0 ? 0 : an, v->mode, v->bnv, des ? v->key : NULL));
        if (an < 0)
            continue;
        if (h == 251)
            v->addr = f[4];
        if (h == 250)
            v->addr = free_address();
        if (h == 110)
            memcpy(v->key, f + 4, 8);
        if (h == 137)
            memcpy(v->bnv, f + 4, 3);
    }
    return took;
}

int main(int argc, char **argv)
{
    struct termios t;
    struct pollfd p;
    uc b[600];
    int m = 0, k, slave, fd = posix_openpt(O_RDWR | O_NOCTTY);
    if (argc < 2)
    {
        fprintf(stderr, "usage: ccdevice LINK [COIN...]\n");
        return 2;
    }
    link_name = argv[1];
    coins = argv + 2;
    unlink(link_name);
    /* the slave side stays open here too, raw, so that the master never sees a hang-up */
    if (fd < 0 || grantpt(fd) || unlockpt(fd) || (slave = open(ptsname(fd), O_RDWR | O_NOCTTY)) < 0 || tcgetattr(slave, &t)
        || (cfmakeraw(&t), tcsetattr(slave, TCSANOW, &t)) || symlink(ptsname(fd), link_name))
    {
        perror("ccdevice");
        return 1;
    }
    signal(SIGTERM, bye);
    signal(SIGINT, bye);
    srand(getpid());
    printf("ccdevice: %s -> %s, devices at 2, 3 and 40\n", link_name, ptsname(fd));
    fflush(stdout);
    p.fd = fd;
    p.events = POLLIN;
    for (;;)
    {
        /* a frame is taken as soon as it is whole; what stays incomplete when the line is quiet is dropped */
        k = poll(&p, 1, m ? 20 : -1) > 0 ? read(fd, b + m, sizeof b - m) : 0;
        m = k > 0 ? m + k : 0;
        if ((m >= 5 && serve(fd, b, m)) || m == sizeof b)
            m = 0;
    }
}
