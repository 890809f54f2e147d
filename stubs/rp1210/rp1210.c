/*
 * Stand-in for a vehicle adapter's RP1210 vendor library (the adapter is a device, not rebuilt
 * here). It replays a frame log as J1939 adapter messages paced by the clock, and appends every
 * message it is sent to a file.
 *
 * Environment:
 *   RP1210_STUB_FRAMES   frame log to replay (header "time_ms,channel,can_id,data", one frame a line)
 *   RP1210_STUB_SENT     file that each sent message is appended to, as "time_ms,hex" lines
 *   RP1210_STUB_SPEED    how many times faster than real time the frames come (default 1)
 *   RP1210_STUB_T0       adapter timestamp of the first frame, in ms (default 0); it wraps at 2^32
 *   RP1210_STUB_FAIL_AT  ms of log time after which every read fails (default: never)
 *
 * Build: cc -shared -fPIC -o librp1210.so rp1210.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ERR_CLIENT_AREA_FULL 128
#define ERR_HARDWARE_NOT_RESPONDING 142
#define ERR_INVALID_CLIENT_ID 129

static FILE *frames, *sent;
static double speed = 1, fail_at = -1, first_ms = -1;
static unsigned long long t0;
static struct timespec start;
static char line[256];
static int have_line;

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (t.tv_sec - start.tv_sec) * 1000.0 + (t.tv_nsec - start.tv_nsec) / 1e6;
}

static double env_number(const char *name, double fallback)
{
    const char *v = getenv(name);
    return v && *v ? atof(v) : fallback;
}

short RP1210_ClientConnect(void *hwnd, short device, const char *protocol, long tx, long rx, short packetizing)
{
    const char *path = getenv("RP1210_STUB_FRAMES"), *out = getenv("RP1210_STUB_SENT");
    if (frames || !path || !(frames = fopen(path, "r")))
        return frames ? ERR_CLIENT_AREA_FULL : ERR_HARDWARE_NOT_RESPONDING;
    if (!fgets(line, sizeof line, frames) || strncmp(line, "time_ms,channel,can_id,data", 27) != 0) {
        fclose(frames);
        frames = NULL;
        return ERR_HARDWARE_NOT_RESPONDING;
    }
    sent = out && *out ? fopen(out, "a") : NULL;
    speed = env_number("RP1210_STUB_SPEED", 1);
    fail_at = env_number("RP1210_STUB_FAIL_AT", -1);
    t0 = (unsigned long long)env_number("RP1210_STUB_T0", 0);
    first_ms = -1;
    have_line = 0;
    clock_gettime(CLOCK_MONOTONIC, &start);
    return 1;
}

short RP1210_ClientDisconnect(short client)
{
    if (client != 1 || !frames) return ERR_INVALID_CLIENT_ID;
    fclose(frames);
    frames = NULL;
    if (sent) fclose(sent);
    sent = NULL;
    return 0;
}

/* One due frame as an RP1210 J1939 message: timestamp (4 bytes, big-endian, ms), PGN (3 bytes,
 * little-endian), priority, source, destination, data. 0 when no frame is due. */
short RP1210_ReadMessage(short client, unsigned char *buf, short size, short block)
{
    double ms;
    int channel;
    unsigned int id;
    char hex[32];
    if (client != 1 || !frames) return -ERR_INVALID_CLIENT_ID;
    for (;;) {
        if (!have_line) {
            if (!fgets(line, sizeof line, frames)) return 0;
            have_line = 1;
        }
        hex[0] = 0;
        if (sscanf(line, "%lf,%d,%x,%31s", &ms, &channel, &id, hex) < 3) { have_line = 0; continue; }
        break;
    }
    if (first_ms < 0) first_ms = ms;
    if (fail_at >= 0 && ms - first_ms > fail_at) return -ERR_HARDWARE_NOT_RESPONDING;
    if ((ms - first_ms) / speed > now_ms()) return 0;
    int n = (int)strlen(hex) / 2;
    if (size < 10 + n) return -ERR_HARDWARE_NOT_RESPONDING;
    unsigned int ts = (unsigned int)((t0 + (unsigned long long)(ms - first_ms)) & 0xFFFFFFFFull);
    unsigned int pf = (id >> 16) & 0xFF, pgn = (id >> 8) & 0x3FFFF;
    if (pf < 240) pgn &= 0x3FF00;
    buf[0] = ts >> 24; buf[1] = ts >> 16; buf[2] = ts >> 8; buf[3] = ts;
    buf[4] = pgn; buf[5] = pgn >> 8; buf[6] = pgn >> 16;
    buf[7] = (id >> 26) & 7;
    buf[8] = id & 0xFF;
    buf[9] = pf < 240 ? (id >> 8) & 0xFF : 0xFF;
    for (int i = 0; i < n; i++) sscanf(hex + 2 * i, "%2hhx", &buf[10 + i]);
    have_line = 0;
    return (short)(10 + n);
}

short RP1210_SendMessage(short client, const unsigned char *msg, short size, short notify, short block)
{
    if (client != 1 || !frames) return ERR_INVALID_CLIENT_ID;
    if (sent) {
        fprintf(sent, "%.0f,", now_ms() * speed);
        for (int i = 0; i < size; i++) fprintf(sent, "%02X", msg[i]);
        fprintf(sent, "\n");
        fflush(sent);
    }
    return 0;
}

short RP1210_GetErrorMsg(short code, char *text)
{
    const char *m = code == ERR_HARDWARE_NOT_RESPONDING ? "Adapter not responding"
        : code == ERR_INVALID_CLIENT_ID ? "Invalid client id"
        : code == ERR_CLIENT_AREA_FULL ? "No client slot left" : "Unknown error";
    strcpy(text, m);
    return 0;
}
