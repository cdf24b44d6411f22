/* Stands in for wlanapi.dll (Windows' Native Wifi API) in the Linux configuration: the
 * calls, constants and structs of wlanapi.h that BrineZo's nearby-networks scan uses, listing
 * the networks of a JSON file named by BM_WLAN_FILE, read when a handle is opened:
 *
 *   {"interfaces": [{"denied": false, "networks": [
 *       {"ssid": "Home", "signal": 80, "secured": true, "connected": true, "mhz": [2437, 5180]}]}]}
 *
 * Each network is one WLAN_AVAILABLE_NETWORK and one WLAN_BSS_ENTRY per frequency in "mhz".
 * An interface with "denied": true answers ERROR_ACCESS_DENIED, as Windows does when location
 * access is off. No file, or one that isn't such JSON: ERROR_SERVICE_NOT_ACTIVE, as with the
 * WLAN service stopped. Built by build.sh into libwlanapi.so, which DllImport("wlanapi") finds. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0u
#define ERROR_ACCESS_DENIED 5u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_SERVICE_NOT_ACTIVE 1062u
#define WLAN_AVAILABLE_NETWORK_CONNECTED 1u
#define WLAN_AVAILABLE_NETWORK_HAS_PROFILE 2u

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t uSSIDLength; uint8_t ucSSID[32]; } DOT11_SSID;
typedef struct { GUID InterfaceGuid; uint16_t strInterfaceDescription[256]; uint32_t isState; } WLAN_INTERFACE_INFO;
typedef struct {
    uint16_t strProfileName[256]; DOT11_SSID dot11Ssid; uint32_t dot11BssType, uNumberOfBssids;
    int32_t bNetworkConnectable; uint32_t wlanNotConnectableReason, uNumberOfPhyTypes, dot11PhyTypes[8];
    int32_t bMorePhyTypes; uint32_t wlanSignalQuality; int32_t bSecurityEnabled;
    uint32_t dot11DefaultAuthAlgorithm, dot11DefaultCipherAlgorithm, dwFlags, dwReserved;
} WLAN_AVAILABLE_NETWORK;
typedef struct {
    DOT11_SSID dot11Ssid; uint32_t uPhyId; uint8_t dot11Bssid[6]; uint32_t dot11BssType, dot11BssPhyType;
    int32_t lRssi; uint32_t uLinkQuality; uint8_t bInRegDomain; uint16_t usBeaconPeriod;
    uint64_t ullTimestamp, ullHostTimestamp; uint16_t usCapabilityInformation; uint32_t ulChCenterFrequency;
    struct { uint32_t uRateSetLength; uint16_t usRateSet[126]; } wlanRateSet; uint32_t ulIeOffset, ulIeSize;
} WLAN_BSS_ENTRY;
_Static_assert(sizeof(WLAN_INTERFACE_INFO) == 532, "WLAN_INTERFACE_INFO");
_Static_assert(sizeof(WLAN_AVAILABLE_NETWORK) == 628, "WLAN_AVAILABLE_NETWORK");
_Static_assert(sizeof(WLAN_BSS_ENTRY) == 360, "WLAN_BSS_ENTRY");

/* A JSON value, as much of JSON as the file needs. */
enum { J_NULL, J_BOOL, J_NUM, J_STR, J_ARR, J_OBJ };
typedef struct J { int type; double num; char *str; int n; char **keys; struct J *items; } J;

static const char *skip(const char *p) { while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r') p++; return p; }

static const char *parse(const char *p, J *out);

static const char *parse_string(const char *p, char **out) {
    size_t cap = 16, len = 0; char *s = malloc(cap);
    for (p++; *p != '"'; p++) {
        unsigned c = (unsigned char)*p;
        if (!c) { free(s); return NULL; }
        if (c == '\\') {
            c = (unsigned char)*++p;
            if (c == 'n') c = '\n'; else if (c == 't') c = '\t'; else if (c == 'r') c = '\r';
            else if (c == 'b') c = '\b'; else if (c == 'f') c = '\f';
            else if (c == 'u') {
                if (strspn(p + 1, "0123456789abcdefABCDEF") < 4 || sscanf(p + 1, "%4x", &c) != 1) { free(s); return NULL; }
                p += 4;
            }
            else if (!c) { free(s); return NULL; }
        }
        if (len + 4 >= cap) s = realloc(s, cap *= 2);
        if (c < 0x80) s[len++] = (char)c;   /* UTF-8 out, BMP only */
        else if (c < 0x800) { s[len++] = (char)(0xC0 | c >> 6); s[len++] = (char)(0x80 | (c & 0x3F)); }
        else { s[len++] = (char)(0xE0 | c >> 12); s[len++] = (char)(0x80 | (c >> 6 & 0x3F)); s[len++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[len] = 0; *out = s; return p + 1;
}

static const char *parse_list(const char *p, J *out, char close) {
    p = skip(p + 1);
    if (*p == close) return p + 1;
    for (;;) {
        out->items = realloc(out->items, sizeof(J) * (out->n + 1));
        out->keys = realloc(out->keys, sizeof(char *) * (out->n + 1));
        out->keys[out->n] = NULL;
        if (close == '}') {
            if (*p != '"' || !(p = parse_string(p, &out->keys[out->n]))) return NULL;
            if (*(p = skip(p)) != ':') return NULL;
            p = skip(p + 1);
        }
        if (!(p = parse(p, &out->items[out->n++]))) return NULL;
        p = skip(p);
        if (*p == close) return p + 1;
        if (*p != ',') return NULL;
        p = skip(p + 1);
    }
}

static const char *parse(const char *p, J *out) {
    memset(out, 0, sizeof *out);
    p = skip(p);
    if (*p == '{') { out->type = J_OBJ; return parse_list(p, out, '}'); }
    if (*p == '[') { out->type = J_ARR; return parse_list(p, out, ']'); }
    if (*p == '"') { out->type = J_STR; return parse_string(p, &out->str); }
    if (!strncmp(p, "true", 4)) { out->type = J_BOOL; out->num = 1; return p + 4; }
    if (!strncmp(p, "false", 5)) { out->type = J_BOOL; return p + 5; }
    if (!strncmp(p, "null", 4)) return p + 4;
    char *end; out->num = strtod(p, &end); out->type = J_NUM;
    return end == p ? NULL : end;
}

static J *get(J *obj, const char *key) {
    for (int i = 0; obj && obj->type == J_OBJ && i < obj->n; i++)
        if (!strcmp(obj->keys[i], key)) return &obj->items[i];
    return NULL;
}
static int count(J *arr) { return arr && arr->type == J_ARR ? arr->n : 0; }
static double num(J *v) { return v && (v->type == J_NUM || v->type == J_BOOL) ? v->num : 0; }
static const char *str(J *v) { return v && v->type == J_STR ? v->str : ""; }

/* A client handle holds the file as read when it was opened. */
typedef struct { J root; char *text; } Handle;

static J *interfaces(Handle *h) { return get(&h->root, "interfaces"); }

static GUID guid_of(int i) { GUID g = { (uint32_t)i + 1, 0x574C, 0x414E, { 'B', 'r', 'i', 'n', 'e', 'Z', 'o', 0 } }; return g; }

/* The interface a GUID names, or NULL. */
static J *find(Handle *h, const GUID *g) {
    for (int i = 0; h && g && i < count(interfaces(h)); i++) {
        GUID mine = guid_of(i);
        if (!memcmp(&mine, g, sizeof mine)) return &interfaces(h)->items[i];
    }
    return NULL;
}

static void ssid_of(J *net, DOT11_SSID *out) {
    size_t len = strlen(str(get(net, "ssid")));
    out->uSSIDLength = (uint32_t)(len > 32 ? 32 : len);
    memcpy(out->ucSSID, str(get(net, "ssid")), out->uSSIDLength);
}

static void wide(uint16_t *to, const char *from) { while (*from) *to++ = (unsigned char)*from++; }

uint32_t WlanCloseHandle(void *handle, void *reserved);

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle) {
    if ((version != 1 && version != 2) || reserved || !negotiated || !handle) return ERROR_INVALID_PARAMETER;
    const char *path = getenv("BM_WLAN_FILE");
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return ERROR_SERVICE_NOT_ACTIVE;
    Handle *h = calloc(1, sizeof *h);
    fseek(f, 0, SEEK_END); long size = ftell(f); fseek(f, 0, SEEK_SET);
    h->text = calloc(1, (size_t)size + 1);
    size_t got = fread(h->text, 1, (size_t)size, f);
    fclose(f);
    const char *end = got == (size_t)size ? parse(h->text, &h->root) : NULL;
    if (!end || *skip(end) || h->root.type != J_OBJ) { WlanCloseHandle(h, NULL); return ERROR_SERVICE_NOT_ACTIVE; }
    *negotiated = 2; *handle = h;
    return ERROR_SUCCESS;
}

static void release(J *v) {
    for (int i = 0; i < v->n; i++) { release(&v->items[i]); free(v->keys[i]); }
    free(v->items); free(v->keys); free(v->str);
}

uint32_t WlanCloseHandle(void *handle, void *reserved) {
    if (!handle || reserved) return ERROR_INVALID_PARAMETER;
    release(&((Handle *)handle)->root); free(((Handle *)handle)->text); free(handle);
    return ERROR_SUCCESS;
}

void WlanFreeMemory(void *memory) { free(memory); }

uint32_t WlanEnumInterfaces(void *handle, void *reserved, void **list) {
    if (!handle || reserved || !list) return ERROR_INVALID_PARAMETER;
    Handle *h = handle; int n = count(interfaces(h));
    uint8_t *mem = calloc(1, 8 + sizeof(WLAN_INTERFACE_INFO) * (n ? n : 1));
    ((uint32_t *)mem)[0] = (uint32_t)n;
    WLAN_INTERFACE_INFO *info = (WLAN_INTERFACE_INFO *)(mem + 8);
    for (int i = 0; i < n; i++) {
        info[i].InterfaceGuid = guid_of(i);
        wide(info[i].strInterfaceDescription, "BrineZo stand-in Wi-Fi");
        J *nets = get(&interfaces(h)->items[i], "networks");
        info[i].isState = 4; /* disconnected, unless a network says connected */
        for (int k = 0; k < count(nets); k++) if (num(get(&nets->items[k], "connected"))) info[i].isState = 1;
    }
    *list = mem;
    return ERROR_SUCCESS;
}

uint32_t WlanScan(void *handle, const GUID *iface, const DOT11_SSID *ssid, const void *ie, void *reserved) {
    J *at = find(handle, iface);
    if (!at || reserved) return ERROR_INVALID_PARAMETER;
    return num(get(at, "denied")) ? ERROR_ACCESS_DENIED : ERROR_SUCCESS;
}

uint32_t WlanGetAvailableNetworkList(void *handle, const GUID *iface, uint32_t flags, void *reserved, void **list) {
    J *at = find(handle, iface);
    if (!at || reserved || !list) return ERROR_INVALID_PARAMETER;
    if (num(get(at, "denied"))) return ERROR_ACCESS_DENIED;
    J *nets = get(at, "networks"); int n = count(nets);
    uint8_t *mem = calloc(1, 8 + sizeof(WLAN_AVAILABLE_NETWORK) * (n ? n : 1));
    ((uint32_t *)mem)[0] = (uint32_t)n;
    WLAN_AVAILABLE_NETWORK *out = (WLAN_AVAILABLE_NETWORK *)(mem + 8);
    for (int i = 0; i < n; i++) {
        J *net = &nets->items[i];
        ssid_of(net, &out[i].dot11Ssid);
        out[i].dot11BssType = 1; /* infrastructure */
        out[i].uNumberOfBssids = (uint32_t)count(get(net, "mhz"));
        out[i].bNetworkConnectable = 1;
        out[i].wlanSignalQuality = (uint32_t)num(get(net, "signal"));
        out[i].bSecurityEnabled = num(get(net, "secured")) != 0;
        if (num(get(net, "connected"))) {
            out[i].dwFlags = WLAN_AVAILABLE_NETWORK_CONNECTED | WLAN_AVAILABLE_NETWORK_HAS_PROFILE;
            wide(out[i].strProfileName, str(get(net, "ssid")));
        }
    }
    *list = mem;
    return ERROR_SUCCESS;
}

uint32_t WlanGetNetworkBssList(void *handle, const GUID *iface, const DOT11_SSID *ssid, uint32_t type,
                               int32_t security, void *reserved, void **list) {
    J *at = find(handle, iface);
    if (!at || reserved || !list) return ERROR_INVALID_PARAMETER;
    if (num(get(at, "denied"))) return ERROR_ACCESS_DENIED;
    J *nets = get(at, "networks"); int n = 0;
    for (int i = 0; i < count(nets); i++) n += count(get(&nets->items[i], "mhz"));
    size_t total = 8 + sizeof(WLAN_BSS_ENTRY) * (n ? n : 1);
    uint8_t *mem = calloc(1, total);
    ((uint32_t *)mem)[0] = (uint32_t)total;
    ((uint32_t *)mem)[1] = (uint32_t)n;
    WLAN_BSS_ENTRY *out = (WLAN_BSS_ENTRY *)(mem + 8);
    for (int i = 0, e = 0; i < count(nets); i++) {
        J *net = &nets->items[i], *mhz = get(net, "mhz");
        for (int k = 0; k < count(mhz); k++, e++) {
            ssid_of(net, &out[e].dot11Ssid);
            out[e].dot11Bssid[0] = 0x02; out[e].dot11Bssid[4] = (uint8_t)i; out[e].dot11Bssid[5] = (uint8_t)k;
            out[e].dot11BssType = 1;
            out[e].uLinkQuality = (uint32_t)num(get(net, "signal"));
            out[e].lRssi = -100 + (int32_t)out[e].uLinkQuality / 2;
            out[e].ulChCenterFrequency = (uint32_t)(num(&mhz->items[k]) * 1000); /* kHz */
        }
    }
    *list = mem;
    return ERROR_SUCCESS;
}
