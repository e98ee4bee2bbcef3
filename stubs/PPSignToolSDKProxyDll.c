/*
 * Stand-in for the signature pad and its SDK library PPSignToolSDKProxyDll.dll, which cannot be had
 * on Linux. No pad is driven: at PPE640_InitialDevice the pen input is read from the text file that
 * the environment variable SIGNPAD_INPUT names, one pen packet "x y pressure strokeEnd time" a line,
 * or OK / CANCEL for a press of the pad's confirm or cancel key. Whatever image or video format is
 * asked for, the ink is drawn as SVG text and nothing else. Built by the project file with gcc into
 * libPPSignToolSDKProxyDll.so, which Mono finds under the DllImport name.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PAD_ID "PADSTUB001"
#define DEVICE_NAME "Signature pad stand-in"
#define DEVICE_SERIAL "STUB-0001"
#define AXIS_X_MAX 10000
#define AXIS_Y_MAX 6000
#define PRESSURE_LEVELS 1024
#define VERSION_HIGH 1
#define VERSION_LOW 0
#define ERR_FILE 1
#define ERR_NOT_RECORDING 2
#define ERR_FORMAT 3
#define ERR_NO_DEVICE 4
#define PACKET_TEXT_FORMAT 6

typedef struct { int btn, x, y, press, end; } PACKET; /* tagPACKETS as the caller lays it out */
typedef struct { int x, y, press, end; char time[32]; } INK;

static INK *inks;
static int inkCount, inkCap;
static int *keys, keyCount, keyNext;
static int decoded[4096][3], decodedCount;
static int initialised, canvasWidth, canvasHeight;
static unsigned penWidth = 2, penStyle, penR, penG, penB;
static int clipOn;
static unsigned clipHor, clipVer;
static int recording;
static char *video;

typedef struct { char *s; size_t len, cap; } BUF;

static void put(BUF *b, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    va_start(ap, fmt);
    vsnprintf(b->s + b->len, n + 1, fmt, ap);
    va_end(ap);
    b->len += n;
}

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static char *base64(const char *data, size_t len)
{
    char *out = malloc(4 * ((len + 2) / 3) + 1), *o = out;
    for (size_t i = 0; i < len; i += 3) {
        unsigned v = (unsigned char)data[i] << 16;
        if (i + 1 < len) v |= (unsigned char)data[i + 1] << 8;
        if (i + 2 < len) v |= (unsigned char)data[i + 2];
        *o++ = B64[v >> 18 & 63];
        *o++ = B64[v >> 12 & 63];
        *o++ = i + 1 < len ? B64[v >> 6 & 63] : '=';
        *o++ = i + 2 < len ? B64[v & 63] : '=';
    }
    *o = 0;
    return out;
}

static size_t unbase64(const char *text, char *out)
{
    size_t n = 0;
    unsigned v = 0;
    int bits = 0;
    for (; *text && *text != '='; text++) {
        const char *p = strchr(B64, *text);
        if (!p) continue;
        v = v << 6 | (unsigned)(p - B64);
        if ((bits += 6) >= 8) out[n++] = (char)(v >> (bits -= 8) & 0xFF);
    }
    return n;
}

/* UTF-16 from CharSet.Unicode to UTF-8, with '\' read as '/' in file names. */
static char *narrow(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(3 * n + 1), *o = s;
    for (; *w; w++) {
        unsigned c = *w == '\\' ? '/' : *w;
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 63)); }
        else { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
    }
    *o = 0;
    return s;
}

static char *svg(void)
{
    int x0 = 0, y0 = 0, w = canvasWidth, h = canvasHeight;
    if (clipOn && inkCount > 0) {
        int x1 = inks[0].x, y1 = inks[0].y;
        x0 = x1; y0 = y1;
        for (int i = 1; i < inkCount; i++) {
            if (inks[i].x < x0) x0 = inks[i].x;
            if (inks[i].y < y0) y0 = inks[i].y;
            if (inks[i].x > x1) x1 = inks[i].x;
            if (inks[i].y > y1) y1 = inks[i].y;
        }
        x0 -= (int)clipHor; y0 -= (int)clipVer;
        w = x1 - x0 + (int)clipHor;
        h = y1 - y0 + (int)clipVer;
    }
    BUF b = {0};
    put(&b, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"%d\" height=\"%d\" viewBox=\"%d %d %d %d\">",
        w, h, x0, y0, w, h);
    for (int i = 0; i < inkCount; i++) {
        if (i == 0 || inks[i - 1].end) {
            put(&b, "<polyline fill=\"none\" stroke=\"rgb(%u,%u,%u)\" stroke-width=\"%u\"", penR, penG, penB, penWidth);
            if (penStyle) put(&b, " stroke-dasharray=\"%u,%u\"", 4 * penStyle, 2 * penStyle);
            put(&b, " points=\"");
        }
        put(&b, "%d,%d%s", inks[i].x, inks[i].y, inks[i].end || i == inkCount - 1 ? "\"/>" : " ");
    }
    put(&b, "</svg>");
    return b.s;
}

static int writeFile(const char *name, const char *data, size_t len)
{
    FILE *f = fopen(name, "wb");
    if (!f) return ERR_FILE;
    size_t written = fwrite(data, 1, len, f);
    return fclose(f) == 0 && written == len ? 0 : ERR_FILE;
}

static void dropInk(void)
{
    free(inks);
    free(keys);
    inks = NULL; keys = NULL;
    inkCount = inkCap = keyCount = keyNext = 0;
}

int PPE640_InitialDevice(int deviceID, void *hWnd, int x, int y, int width, int height)
{
    dropInk();
    canvasWidth = width;
    canvasHeight = height;
    initialised = 1;
    const char *name = getenv("SIGNPAD_INPUT");
    FILE *f = name ? fopen(name, "r") : NULL;
    char line[256];
    while (f && fgets(line, sizeof line, f)) {
        INK ink;
        if (strncmp(line, "OK", 2) == 0 || strncmp(line, "CANCEL", 6) == 0) {
            keys = realloc(keys, (keyCount + 1) * sizeof *keys);
            keys[keyCount++] = line[0] == 'O';
        } else if (sscanf(line, "%d %d %d %d %31s", &ink.x, &ink.y, &ink.press, &ink.end, ink.time) == 5) {
            if (inkCount == inkCap) inks = realloc(inks, (inkCap = inkCap * 2 + 16) * sizeof *inks);
            inks[inkCount++] = ink;
        }
    }
    if (f) fclose(f);
    return 1;
}

void *PPE640_UnInitialDevice(int deviceID)
{
    dropInk();
    initialised = 0;
    return NULL;
}

int PPE640_getDeviceInfo(int deviceID, int nIndex, void *lpOutput)
{
    switch (nIndex) {
    case -1: inkCount = 0; *(intptr_t *)lpOutput = 0; return 0;
    case 1: *(intptr_t *)lpOutput = initialised ? 0 : 1; return 0;
    case 2: ((int *)lpOutput)[0] = 0; ((int *)lpOutput)[1] = AXIS_X_MAX; return 0;
    case 3: ((int *)lpOutput)[0] = 0; ((int *)lpOutput)[1] = AXIS_Y_MAX; return 0;
    case 4: *(intptr_t *)lpOutput = PRESSURE_LEVELS; return 0;
    case 5: strcpy(lpOutput, DEVICE_NAME); return 0;
    case 6: strcpy(lpOutput, DEVICE_SERIAL); return 0;
    case 7: *(intptr_t *)lpOutput = VERSION_HIGH << 16 | VERSION_LOW; return 0;
    }
    return ERR_FORMAT;
}

int PPE640_GetHWPadID(int deviceID, char *padID)
{
    strcpy(padID, initialised ? PAD_ID : ""); /* no device, no id */
    return initialised ? 0 : ERR_NO_DEVICE;
}

int PPE640_GetTotalPacketsNumber(int deviceID) { return inkCount; }

int PPE640_getPackets(int deviceID, PACKET *packet)
{
    if (packet->btn < 0 || packet->btn >= inkCount) return ERR_FORMAT;
    INK *ink = &inks[packet->btn];
    packet->x = ink->x;
    packet->y = ink->y;
    packet->press = ink->press;
    packet->end = ink->end;
    return 0;
}

char *PPE640_GetInkPointTime(int deviceID, int lIndex)
{
    return lIndex >= 0 && lIndex < inkCount ? strdup(inks[lIndex].time) : NULL;
}

void PPE640_FreeInkPointTime(int deviceID, char *time) { free(time); }

int PPE640_Clear(int deviceID)
{
    inkCount = 0;
    return 0;
}

int PPE640_SetPenWidth(int deviceID, unsigned width) { penWidth = width; return 0; }
int PPE640_SetPenStyle(int deviceID, unsigned style) { penStyle = style; return 0; }
int PPE640_SetPenColor(int deviceID, unsigned r, unsigned g, unsigned b) { penR = r; penG = g; penB = b; return 0; }

int PPE640_SetSaveCenterImageClip(int deviceID, int bClipBlank, unsigned hor, unsigned ver)
{
    clipOn = bClipBlank;
    clipHor = hor;
    clipVer = ver;
    return 0;
}

char *PPE640_PacketsBase64Encode(int deviceID, int format)
{
    BUF b = {0};
    if (format == PACKET_TEXT_FORMAT) {
        put(&b, "");
        for (int i = 0; i < inkCount; i++) put(&b, "%d %d %d\n", inks[i].x, inks[i].y, inks[i].end);
    } else {
        b.s = svg();
        b.len = strlen(b.s);
    }
    char *out = base64(b.s, b.len);
    free(b.s);
    return out;
}

void PPE640_PacketsBase64EncodeFree(int deviceID, char *mem) { free(mem); }

int PPE640_Base64Decode(int deviceID, unsigned format, const uint16_t *encodeStr, const uint16_t *saveFile)
{
    char *text = narrow(encodeStr);
    char *data = malloc(strlen(text) + 1);
    size_t len = unbase64(text, data);
    int ret = 0;
    if (format == PACKET_TEXT_FORMAT) {
        data[len] = 0;
        decodedCount = 0;
        int n;
        for (char *p = data; decodedCount < 4096 && sscanf(p, "%d %d %d%n", &decoded[decodedCount][0],
                 &decoded[decodedCount][1], &decoded[decodedCount][2], &n) == 3; p += n)
            decodedCount++;
    } else {
        char *name = narrow(saveFile);
        ret = writeFile(name, data, len);
        free(name);
    }
    free(text);
    free(data);
    return ret;
}

int PPE640_GetTotalDecodePacketsNumber(int deviceID) { return decodedCount; }

int PPE640_GetDecodePacketsData(int deviceID, int lIndex, int lGetInkDataType)
{
    if (lIndex < 0 || lIndex >= decodedCount || lGetInkDataType < 1 || lGetInkDataType > 3) return 0;
    return decoded[lIndex][lGetInkDataType - 1];
}

int PPE640_SaveDrawingImage(int deviceID, unsigned format, const uint16_t *imageName, int dpi)
{
    char *name = narrow(imageName), *image = svg();
    int ret = writeFile(name, image, strlen(image));
    free(name);
    free(image);
    return ret;
}

void PPE640_AboutBox(void)
{
    printf("PPSignToolSDKProxyDll stand-in: no signature pad is attached.\n");
    fflush(stdout);
}

int PPE640_GetDeviceConfirmOrCancelKeyStatus(int deviceID)
{
    return keyNext < keyCount ? keys[keyNext++] : -1;
}

int PPE640_EnableSaveVideoData(int deviceID, int bEnable)
{
    recording = bEnable;
    return 0;
}

int PPE640_SaveDrawingVideo(int deviceID, int format, int fpsIndex, const uint16_t *outputFile)
{
    if (!recording) return ERR_NOT_RECORDING;
    char *name = narrow(outputFile), *image = svg();
    int ret = writeFile(name, image, strlen(image));
    free(name);
    if (ret == 0) {
        free(video);
        video = image;
    } else {
        free(image);
    }
    return ret;
}

char *PPE640_GetDrawingVideoBase64Data(int deviceID)
{
    return video ? base64(video, strlen(video)) : NULL;
}

void PPE640_FreeDrawingVideoBase64Data(int deviceID, char *mem) { free(mem); }

char *PPE640_GetSVGImageBase64Data(int deviceID)
{
    char *image = svg(), *out = base64(image, strlen(image));
    free(image);
    return out;
}

void PPE640_FreeSVGImageBase64Data(int deviceID, char *mem) { free(mem); }
