/* Stand-in for the maker's native ccTalk library cctalk.dll, which can't be had: built as
   libcctalk.dll.so, it is what the unchanged DllImport("cctalk.dll") of src/ccTalkDotNet loads.
   It speaks ccTalk on a serial line: the entry points the C# files declare, nothing more. */
#include "cctalk.h"
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define HOST 1

typedef struct { uc slave, cmd, sent[255], recv[255], status; } Trace; /* native_CCTalkDebugStruct */
typedef struct { int fd; unsigned timeout, retries; uc bnv[3]; Trace last; } Bus;
typedef struct { uc addr, mode, cat[5]; } DevList;                       /* native_cctalk_device_list */
typedef struct { int count; uc type[5], result[5]; } Events;             /* native_cctalk_events */
typedef struct { int slave, length, host, header; uc data[256]; int checksum; } Msg;
typedef struct { uc k[8]; } DesKey;

unsigned cctalk_lib_ver(void) { return 0x0100; }
unsigned cctalk_protocolversion(void) { return 0x0406; }
const char *cctalk_prod_id(void) { return "ccTalk stand-in 1.0.0"; }

unsigned cctalk_GetTime(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000000u + t.tv_nsec / 1000;
}

unsigned cctalk_WaitTime(unsigned us)
{
    usleep(us);
    return cctalk_GetTime();
}

int cctalk_setup(Bus **bus, const char *dev, int baud, int databits, int parity, int stopbits, unsigned timeout, unsigned retries)
{
    static const int bauds[] = { 4800, B4800, 9600, B9600, 19200, B19200, 38400, B38400, 57600, B57600, 115200, B115200, 0 };
    static const int sizes[] = { CS5, CS6, CS7, CS8 };
    struct termios t;
    int i, fd;
    for (i = 0; bauds[i] && bauds[i] != baud; i += 2);
    if (!bus || !dev || !bauds[i] || databits < 5 || databits > 8 || parity < 0 || parity > 2 || stopbits < 1 || stopbits > 2)
        return -1;
    if ((fd = open(dev, O_RDWR | O_NOCTTY)) < 0)
        return -5;
    if (tcgetattr(fd, &t) == 0)
    {
        cfmakeraw(&t);
        cfsetspeed(&t, bauds[i + 1]);
        t.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
        t.c_cflag |= CLOCAL | CREAD | sizes[databits - 5] | (parity ? PARENB : 0) | (parity == 1 ? PARODD : 0) | (stopbits == 2 ? CSTOPB : 0);
        if (tcsetattr(fd, TCSANOW, &t) == 0 && (*bus = calloc(1, sizeof(Bus))))
        {
            (*bus)->fd = fd;
            (*bus)->timeout = timeout;
            (*bus)->retries = retries;
            return 0;
        }
    }
    close(fd);
    return -5;
}

unsigned cctalk_setTimeouts(Bus **bus, unsigned timeout, unsigned *old)
{
    if (!bus || !*bus || !old)
        return -1;
    *old = (*bus)->timeout;
    (*bus)->timeout = timeout;
    return 0;
}

int cctalk_shutdown(Bus **bus)
{
    if (!bus || !*bus)
        return -1;
    close((*bus)->fd);
    free(*bus);
    *bus = NULL;
    return 0;
}

int CCTalk_GetLastMessage(Bus **bus, Trace *t)
{
    if (!bus || !*bus || !t)
        return -1;
    *t = (*bus)->last;
    return 0;
}

/* reads one byte within ms milliseconds */
static int rd(Bus *b, uc *c, unsigned ms)
{
    struct pollfd p = { b->fd, POLLIN, 0 };
    return poll(&p, 1, ms) > 0 && read(b->fd, c, 1) == 1;
}

/* starts a transfer: stale input out, the frame sent and traced */
static int begin(Bus *b, int slave, int src, int hdr, const uc *d, int n, int mode, const uc *key)
{
    uc f[272];
    int m = cc_pack(f, slave, src, hdr, d, n, mode, b->bnv, key);
    memset(&b->last, 0, sizeof b->last);
    b->last.slave = slave;
    b->last.cmd = hdr;
    memcpy(b->last.sent, f, m < 255 ? m : 255);
    tcflush(b->fd, TCIFLUSH);
    return write(b->fd, f, m) == m ? 0 : -5;
}

/* ends a transfer: the k bytes received, as they came, and its status traced */
static int end(Bus *b, const uc *r, int k, int rc)
{
    memcpy(b->last.recv, r, k < 255 ? k : 255);
    b->last.status = -rc;
    return rc;
}

/* one command and its reply, deciphered into r; *rn gets the reply's data length */
static int xfer(Bus *b, int slave, int src, int hdr, const uc *d, int n, int mode, const uc *key, uc *r, int *rn)
{
    unsigned tries = 0;
    int k = 0, want = 2, rc = begin(b, slave, src, hdr, d, n, mode, key);
    while (!rc && k < want)
        if (rd(b, r + k, b->timeout))
            want = ++k == 2 ? FLEN(r[1], key != NULL) : want;
        else if (k || tries++ >= b->retries)
            rc = -2;
    end(b, r, k, rc);
    if (!rc && (*rn = cc_unpack(r, k, mode, b->bnv, key)) < 0)
        rc = -3;
    else if (!rc && r[3] == 5)
        rc = -4;
    b->last.status = -rc;
    return rc;
}

/* one command from the host; at most max bytes of the reply's data into out, their count into *on */
static int req(Bus **bus, int slave, int hdr, const uc *d, int n, int mode, const uc *key, uc *out, int max, int *on)
{
    uc r[272];
    int rn = 0, rc;
    if (!bus || !*bus)
        return -1;
    rc = xfer(*bus, slave, HOST, hdr, d, n, mode, key, r, &rn);
    rn = rn < max ? rn : max;
    if (!rc && out)
        memcpy(out, r + 4, rn);
    if (!rc && on)
        *on = rn;
    return rc;
}

/* a command whose devices answer one byte each, their addresses, until the line is quiet */
static int collect(Bus **bus, int slave, int hdr, uc *list, int stride, unsigned size, unsigned *out)
{
    uc r[256];
    unsigned k = 0, n;
    int rc;
    if (!bus || !*bus || !list || !out)
        return -1;
    rc = begin(*bus, slave, HOST, hdr, NULL, 0, M8, NULL);
    while (!rc && k < sizeof r && rd(*bus, r + k, (*bus)->timeout))
        k++;
    for (n = 0; n < k && n < size; n++)
        list[n * stride] = r[n];
    *out = n;
    return end(*bus, r, k, rc ? rc : k ? 0 : -2);
}

static int two(Bus **bus, int slave, int hdr, uc *a, uc *b, int enc)
{
    uc r[2] = { 0, 0 };
    int rc = req(bus, slave, hdr, NULL, 0, enc, NULL, r, 2, NULL);
    if (!rc)
        *a = r[0], *b = r[1];
    return rc;
}

static int text(Bus **bus, int slave, int hdr, const uc *d, int n, uc *s, int max, int enc)
{
    int len = 0, rc = req(bus, slave, hdr, d, n, enc, NULL, s, max, &len);
    if (!rc)
        s[len] = 0;
    return rc;
}

static int list(Bus **bus, int slave, int hdr, uc *v, uc *count, int enc)
{
    int n = 0, rc = req(bus, slave, hdr, NULL, 0, enc, NULL, v, 255, &n);
    if (!rc)
        *count = n;
    return rc;
}

static int events(Bus **bus, int slave, int hdr, Events *e, int enc, const uc *key)
{
    uc r[11] = { 0 };
    int i, rc = req(bus, slave, hdr, NULL, 0, enc, key, r, 11, NULL);
    if (!rc && e)
        for (e->count = r[0], i = 0; i < 5; i++)
            e->type[i] = r[1 + 2 * i], e->result[i] = r[2 + 2 * i];
    return rc;
}

#define ONE(name, hdr) int name(Bus **bus, int slave, uc *v, int enc) { return req(bus, slave, hdr, NULL, 0, enc, NULL, v, 1, NULL); }
#define TEXT(name, hdr) int name(Bus **bus, int slave, uc *s, int enc) { return text(bus, slave, hdr, NULL, 0, s, 255, enc); }
#define MASK(name, hdr) int name(Bus **bus, int slave, uc m, int enc) { return req(bus, slave, hdr, &m, 1, enc, NULL, NULL, 0, NULL); }

ONE(cctalk_RequestStatus, 248)
ONE(cctalk_RequestDatabaseVersion, 243)
ONE(cctalk_ReadOptoStates, 236)
ONE(cctalk_RequestOptionFlags, 213)
TEXT(cctalk_RequestManufacturerID, 246)
TEXT(cctalk_RequestEquipmentCategoryID, 245)
TEXT(cctalk_RequestProductCode, 244)
TEXT(cctalk_RequestSoftwareRevision, 241)
MASK(cctalk_TestSolenoids, 240)
MASK(cctalk_OperateMotors, 239)
MASK(cctalk_TestOutputLines, 238)

int cctalk_Poll(Bus **bus, int slave, int enc) { return req(bus, slave, 254, NULL, 0, enc, NULL, NULL, 0, NULL); }
int cctalk_AddressRandom(Bus **bus, int slave, int enc) { return req(bus, slave, 250, NULL, 0, enc, NULL, NULL, 0, NULL); }

int cctalk_AddressChange(Bus **bus, int slave, int address, int enc)
{
    uc a = address;
    return req(bus, slave, 251, &a, 1, enc, NULL, NULL, 0, NULL);
}

int cctalk_AddressPoll(Bus **bus, DevList *devs, unsigned size, unsigned *out)
{
    return collect(bus, 0, 253, devs ? &devs->addr : NULL, sizeof *devs, size, out);
}

int cctalk_AddressClash(Bus **bus, int slave, uc *slaves, unsigned size, unsigned *out)
{
    return collect(bus, slave, 252, slaves, 1, size, out);
}

int cctalk_scanbus(Bus **bus, int start, int end, DevList *devs)
{
    static const int modes[] = { M8, M16, MBNV };
    int a, m, count = 0;
    if (!bus || !*bus || !devs)
        return -1;
    for (a = start; a <= end; a++)
        for (m = 0; m < 3; m++)
            if (cctalk_Poll(bus, a, modes[m]) == 0)
            {
                uc cat[256] = { 0 };
                cctalk_RequestEquipmentCategoryID(bus, a, cat, modes[m]);
                devs[count].addr = a;
                devs[count].mode = modes[m];
                memcpy(devs[count++].cat, cat, 5);
                break;
            }
    return count;
}

int cctalk_RequestPollingPriority(Bus **bus, int slave, uc *units, uc *value, int enc) { return two(bus, slave, 249, units, value, enc); }
int cctalk_RequestInhibitStatus(Bus **bus, int slave, uc *mask1, uc *mask2, int enc) { return two(bus, slave, 230, mask1, mask2, enc); }
int cctalk_PerformSelfCheck(Bus **bus, int slave, uc *fault, uc *extra, int enc) { return two(bus, slave, 232, fault, extra, enc); }
int cctalk_RequestVariableSet(Bus **bus, int slave, uc *v, uc *count, int enc) { return list(bus, slave, 247, v, count, enc); }
int cctalk_ReadInputLines(Bus **bus, int slave, uc *v, uc *count, int enc) { return list(bus, slave, 237, v, count, enc); }

int cctalk_RequestSerialNumber_len(Bus **bus, int slave, unsigned *sn, uc *len, int enc)
{
    uc r[4] = { 0 };
    int n = 0, rc = req(bus, slave, 242, NULL, 0, enc, NULL, r, 4, &n);
    if (!rc)
        *sn = r[0] | r[1] << 8 | r[2] << 16 | (unsigned)r[3] << 24, *len = n;
    return rc;
}

int cctalk_RequestSerialNumber(Bus **bus, int slave, unsigned *sn, int enc)
{
    uc len;
    return cctalk_RequestSerialNumber_len(bus, slave, sn, &len, enc);
}

int cctalk_RequestSerialNumberAsString_len(Bus **bus, int slave, char *s, uc *len, int enc)
{
    unsigned sn;
    int rc = cctalk_RequestSerialNumber_len(bus, slave, &sn, len, enc);
    if (!rc)
        *len = sprintf(s, "%u", sn);
    return rc;
}

int cctalk_RequestSerialNumberAsString(Bus **bus, int slave, char *s, int enc)
{
    uc len;
    return cctalk_RequestSerialNumberAsString_len(bus, slave, s, &len, enc);
}

int cctalk_LatchOutputLines(Bus **bus, int slave, int mask, int enc)
{
    uc d[2] = { mask, mask >> 8 };
    return req(bus, slave, 233, d, mask > 255 ? 2 : 1, enc, NULL, NULL, 0, NULL);
}

int cctalk_ModifyInhibitStatus(Bus **bus, int slave, uc mask1, uc mask2, int enc)
{
    uc d[2] = { mask1, mask2 };
    return req(bus, slave, 231, d, 2, enc, NULL, NULL, 0, NULL);
}

int cctalk_ReadBufferedCreditOrErrorCode(Bus **bus, int slave, Events *e, int enc) { return events(bus, slave, 229, e, enc, NULL); }

int cctalk_RequestCoinID(Bus **bus, int slave, int position, uc *id, int enc)
{
    uc p = position;
    return text(bus, slave, 184, &p, 1, id, 6, enc);
}

int cctalk_SwitchEncryptionCode(Bus **bus, int slave, const uc *code, uc action, int enc)
{
    int rc = 0;
    if (!bus || !*bus || !code || action > 1)
        return -1;
    if (action == 1)
        rc = req(bus, slave, 137, code, 3, enc, NULL, NULL, 0, NULL);
    if (!rc)
        memcpy((*bus)->bnv, code, 3);
    return rc;
}

int cctalk_RawSend(Bus **bus, Msg *s, Msg *r, int enc)
{
    uc f[272];
    int n = 0, rc;
    if (!bus || !*bus || !s || !r || s->length < 0 || s->length > 255)
        return -1;
    cc_pack(f, s->slave, s->host, s->header, s->data, s->length, enc == MBNV ? M16 : enc, NULL, NULL);
    s->checksum = cc_check(f, enc);
    rc = xfer(*bus, s->slave, s->host, s->header, s->data, s->length, enc, NULL, f, &n);
    if (rc && rc != -4)
        return rc;
    r->slave = s->slave;
    r->host = f[0];
    r->header = f[3];
    r->length = n;
    memcpy(r->data, f + 4, n);
    r->checksum = cc_check(f, enc);
    return 0;
}

/* the DES-secured hopper */
int cctalk_DispenseHopperCoinsDES(Bus **bus, int slave, uc count, const uc *serial, uc *counter, int enc, DesKey key)
{
    uc d[4] = { 0, 0, 0, count };
    if (!serial)
        return -1;
    memcpy(d, serial, 3);
    return req(bus, slave, 167, d, 4, enc, key.k, counter, 1, NULL);
}

int cctalk_ReadEncryptedEvents(Bus **bus, int slave, Events *e, int enc, DesKey key) { return events(bus, slave, 112, e, enc, key.k); }
int cctalk_RequestEncryptionSupport(Bus **bus, int slave, uc *support) { return req(bus, slave, 111, NULL, 0, M16, NULL, support, 17, NULL); }
int cctalk_SwitchEncryptionKey(Bus **bus, int slave, DesKey old, DesKey key, int enc) { return req(bus, slave, 110, key.k, 8, enc, old.k, NULL, 0, NULL); }
int cctalk_RequestEncryptedHopperStatus(Bus **bus, int slave, uc *status, int enc, DesKey key) { return req(bus, slave, 109, NULL, 0, enc, key.k, status, 8, NULL); }

int cctalk_RequestEncryptedMonetaryId(Bus **bus, int slave, uc position, uc *id, int enc, DesKey key)
{
    return req(bus, slave, 108, &position, 1, enc, key.k, id, 14, NULL);
}
