/*
 * STAND-IN for the native tunnel engine daldevia_wg_tunnel.dll, which is Windows-only
 * (wintun drivers). Built off Windows into a shared library of the same file name, it
 * exports every function the Core's *Native classes import. Start/Activate checks and
 * records the config and reports the tunnel up; Stop/Deactivate reports it down. No
 * packet is moved: there is no adapter, so the byte counters stay at zero.
 */
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

enum { WG, HY, AC, XR, T2S, ENGINES };

static int up[ENGINES];
static char last_config[ENGINES][8192];
static char last_error[256] = "";

/* A JSON object: '{' ... '}' with balanced brackets outside strings. */
static int looks_like_json_object(const char *s)
{
    int depth = 0, in_string = 0;
    size_t n;
    if (s == NULL) return 0;
    while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++;
    n = strlen(s);
    while (n > 0 && (s[n - 1] == ' ' || s[n - 1] == '\t' || s[n - 1] == '\r' || s[n - 1] == '\n')) n--;
    if (n < 2 || s[0] != '{' || s[n - 1] != '}') return 0;
    for (size_t i = 0; i < n; i++) {
        char c = s[i];
        if (in_string) {
            if (c == '\\') i++;
            else if (c == '"') in_string = 0;
        } else if (c == '"') in_string = 1;
        else if (c == '{' || c == '[') depth++;
        else if (c == '}' || c == ']') { if (--depth < 0) return 0; }
    }
    return depth == 0 && !in_string;
}

static int start(int engine, const char *name, const char *config)
{
    if (!looks_like_json_object(config)) {
        snprintf(last_error, sizeof last_error, "%s: the configuration is empty or not a JSON object", name);
        return 1;
    }
    snprintf(last_config[engine], sizeof last_config[engine], "%s", config);
    last_error[0] = '\0';
    up[engine] = 1;
    return 0;
}

static int stop(int engine) { up[engine] = 0; return 0; }

EXPORT int WgActivate(const char *config) { return start(WG, "WireGuard", config); }
EXPORT int WgDeactivate(void) { return stop(WG); }
EXPORT int WgIsUp(void) { return up[WG]; }
EXPORT int WgGetStats(long long *sent, long long *received)
{
    if (!up[WG]) { snprintf(last_error, sizeof last_error, "WireGuard: tunnel is down"); return 1; }
    *sent = 0;
    *received = 0;
    return 0;
}
EXPORT const char *WgGetLastError(void) { return last_error; }

EXPORT int HYStart(const char *config) { return start(HY, "Hysteria2", config); }
EXPORT int HYStop(void) { return stop(HY); }
EXPORT int HYIsUp(void) { return up[HY]; }

EXPORT int ACStart(const char *config) { return start(AC, "ApexCore", config); }
EXPORT int ACStop(void) { return stop(AC); }
EXPORT int ACIsUp(void) { return up[AC]; }

EXPORT int XRStart(const char *config) { return start(XR, "Xray", config); }
EXPORT int XRStop(void) { return stop(XR); }
EXPORT int XRIsUp(void) { return up[XR]; }

EXPORT int T2SStart(const char *config) { return start(T2S, "tun2socks", config); }
EXPORT int T2SStop(void) { return stop(T2S); }
EXPORT int T2SIsUp(void) { return up[T2S]; }
