/* Stand-in for the launcher's native module ChaosNGPModule.dll, which the updater reports to through
 * NGPService (DllImport "ChaosNGPModule.dll"). Mono finds it as libChaosNGPModule.so on LD_LIBRARY_PATH.
 * The module's own work is not rebuilt: each call writes one line to stderr with its name and arguments.
 * Strings arrive as UTF-16 (CharSet.Unicode) and are written as UTF-8. */
#include <stdio.h>
#include <stdint.h>

static void put_utf16(const uint16_t *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80)
            fputc(c, stderr);
        else if (c < 0x800)
            fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

static void report(const char *call, const uint16_t *text)
{
    fprintf(stderr, "%s: ", call);
    put_utf16(text);
    fputc('\n', stderr);
}

void onUpdaterStart(void)
{
    fputs("ngp onUpdaterStart\n", stderr);
}

void onUpdaterReportError(const uint16_t *error_message)
{
    report("ngp onUpdaterReportError", error_message);
}

void onUpdaterReportMessage(const uint16_t *message)
{
    report("ngp onUpdaterReportMessage", message);
}

void onUpdaterSetVersion(int major, int minor, int others, const uint16_t *info)
{
    fprintf(stderr, "ngp onUpdaterSetVersion %d.%d.%d ", major, minor, others);
    report("info", info);
}

void onUpdaterReportProgress(int download_progress, const uint16_t *info)
{
    fprintf(stderr, "ngp onUpdaterReportProgress %d%% ", download_progress);
    report("file", info);
}
