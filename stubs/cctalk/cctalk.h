/* ccTalk framing, checksums and ciphers, written once for the two stand-ins in this folder:
   libcctalk.c (for the maker's native cctalk.dll) and ccdevice.c (for the devices on the bus).
   The BNV cipher is a stand-in (XOR with the security code's bytes in turn), the real one is the
   maker's; DES is DES-ECB from OpenSSL's libcrypto. */
#include <string.h>
#include <stddef.h>
#include <openssl/des.h>

typedef unsigned char uc;
enum { M8 = 0, M16 = 1, MBNV = 2, MNONE = 128 };

/* bytes on the wire of a frame with len data bytes, plain or DES */
#define FLEN(len, des) ((des) ? 2 + (((len) + 10) & ~7) : (len) + 5)

/* CRC-16/CCITT (poly 0x1021, init 0) over dest, len, header and data of frame f */
static int cc_crc16(const uc *f)
{
    unsigned c = 0;
    int i, k;
    for (i = 0; i < f[1] + 4; i++)
        if (i != 2)
            for (c ^= f[i] << 8, k = 0; k < 8; k++)
                c = c & 0x8000 ? (c << 1) ^ 0x1021 : c << 1;
    return c & 0xFFFF;
}

/* the check of a plain frame: its checksum byte, or its CRC-16 */
static int cc_check(const uc *f, int mode)
{
    return mode == M16 || mode == MBNV ? f[2] | f[f[1] + 4] << 8 : f[f[1] + 4];
}

/* the stand-in BNV cipher over the bytes after [dest][len] (its own inverse) */
static void cc_bnv(uc *f, const uc *bnv)
{
    int i;
    for (i = 2; i < f[1] + 5; i++)
        f[i] ^= bnv[(i - 2) % 3];
}

/* DES-ECB over the m - 2 bytes after [dest][len]; enc is DES_ENCRYPT or DES_DECRYPT */
static void cc_des(uc *f, int m, const uc *key, int enc)
{
    DES_key_schedule ks;
    int i;
    DES_set_key_unchecked((const_DES_cblock *)key, &ks);
    for (i = 2; i + 8 <= m; i += 8)
        DES_ecb_encrypt((const_DES_cblock *)(f + i), (DES_cblock *)(f + i), &ks, enc);
}

/* builds in f the frame [dest][n][src][hdr][d × n][check] in mode (BNV with code bnv), DES-encrypted
   with key unless it is NULL; returns its length */
static int cc_pack(uc *f, int dest, int src, int hdr, const uc *d, int n, int mode, const uc *bnv, const uc *key)
{
    int i, s = 0, m = FLEN(n, key != NULL);
    memset(f, 0, m);
    f[0] = dest;
    f[1] = n;
    f[2] = src;
    f[3] = hdr;
    if (n)
        memcpy(f + 4, d, n);
    if (mode == M16 || mode == MBNV)
    {
        s = cc_crc16(f);
        f[2] = s;
        f[n + 4] = s >> 8;
    }
    else
    {
        for (i = 0; i < n + 4; i++)
            s += f[i];
        f[n + 4] = -s;
    }
    if (mode == MBNV)
        cc_bnv(f, bnv);
    if (key)
        cc_des(f, m, key, DES_ENCRYPT);
    return m;
}

/* deciphers in place and checks the m bytes in f as a frame of that mode; returns its data length,
   or -1 when the length or the check does not fit (CRC_NONE: the check is not verified) */
static int cc_unpack(uc *f, int m, int mode, const uc *bnv, const uc *key)
{
    int i, s = 0, n = f[1];
    if (m != FLEN(n, key != NULL))
        return -1;
    if (key)
        cc_des(f, m, key, DES_DECRYPT);
    if (mode == MBNV)
        cc_bnv(f, bnv);
    if (mode == M16 || mode == MBNV)
        return cc_crc16(f) == cc_check(f, mode) ? n : -1;
    for (i = 0; i < n + 5; i++)
        s += f[i];
    return mode == MNONE || !(s & 255) ? n : -1;
}
