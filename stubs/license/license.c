/*
 * Stand-in for license.dll, the native library that hands CryptoGen (006 lic/CryptoGen.cs) the
 * licence key and IV. The real library can't be had; this one draws a fresh random key and IV
 * each time it is loaded, so no product key can be made for it and every activation is refused.
 * key(buf) and iv(buf) each fill 24 ASCII Base64 characters (16 bytes), as CryptoGen reads them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

static unsigned char key_text[24];
static unsigned char iv_text[24];

static void draw(unsigned char *text)
{
    static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    unsigned char raw[18] = {0};
    FILE *f = fopen("/dev/urandom", "rb");
    if (f == NULL || fread(raw, 1, 16, f) != 16)
    {
        srand((unsigned)time(NULL) ^ (unsigned)clock());
        for (int i = 0; i < 16; i++)
            raw[i] = (unsigned char)rand();
    }
    if (f != NULL)
        fclose(f);
    /* 16 bytes: five full 3-byte groups, then one byte and "==" */
    for (int i = 0, o = 0; i < 18; i += 3, o += 4)
    {
        unsigned v = (raw[i] << 16) | (raw[i + 1] << 8) | raw[i + 2];
        text[o] = digits[(v >> 18) & 63];
        text[o + 1] = digits[(v >> 12) & 63];
        text[o + 2] = digits[(v >> 6) & 63];
        text[o + 3] = digits[v & 63];
    }
    text[22] = '=';
    text[23] = '=';
}

__attribute__((constructor)) static void load(void)
{
    draw(key_text);
    draw(iv_text);
}

void key(unsigned char *buffer)
{
    memcpy(buffer, key_text, sizeof key_text);
}

void iv(unsigned char *buffer)
{
    memcpy(buffer, iv_text, sizeof iv_text);
}
