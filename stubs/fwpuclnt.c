/*
 * Stand-in for Windows' fwpuclnt.dll (the Windows Filtering Platform management API), built off
 * Windows into fwpuclnt.dll.so, where the service's DllImport("fwpuclnt.dll") finds it. It has
 * exactly the functions WfpController calls:
 *   FwpmEngineOpen0, FwpmEngineClose0, FwpmTransactionBegin0, FwpmTransactionCommit0,
 *   FwpmTransactionAbort0, FwpmSubLayerAdd0, FwpmSubLayerGetByKey0, FwpmSubLayerDeleteByKey0,
 *   FwpmFilterAdd0, FwpmFilterGetByKey0, FwpmFilterDeleteByKey0, FwpmGetAppIdFromFileName0,
 *   FwpmFreeMemory0.
 * No packet is filtered here. The sublayers and filters it is given are kept in a store file, so
 * another process (the service's --cleanup-wfp) sees them and can remove them.
 *
 * Store: $BRIRELIO_DATA_ROOT/wfp-filters when that variable is set, else /var/lib/brirelio/wfp-filters.
 * A text file, one object a line:
 *   sublayer KEY flags=HEX weight=DEC name=TEXT
 *   filter KEY id=DEC layer=GUID sublayer=GUID flags=HEX action=HEX weight=VALUE conditions=LIST name=TEXT
 * VALUE is TYPE:HEX (FWP_DATA_TYPE in decimal; a number in hex, a byte blob as its bytes in hex).
 * LIST is "-" or FIELDGUID/MATCH/VALUE items joined by ",". TEXT is the display name with "\" as
 * "\\" and every UTF-16 unit outside printable ASCII as \uXXXX.
 * Writers hold an flock on wfp-filters.lock; inside a transaction the changes reach the file, by
 * an atomic rename, at commit. Sessions are never dynamic (a session argument is refused).
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <limits.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR16;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t size; uint8_t *data; } BLOB;
typedef struct { uint32_t type; union { uint8_t u8; uint16_t u16; uint32_t u32; uint64_t *u64; BLOB *blob; }; } VALUE;
typedef struct { GUID field; uint32_t match; VALUE value; } CONDITION;
typedef struct {
    GUID key; WCHAR16 *name, *description; uint32_t flags; GUID *provider; BLOB providerData;
    uint16_t weight;
} SUBLAYER;
typedef struct {
    GUID key; WCHAR16 *name, *description; uint32_t flags; GUID *provider; BLOB providerData;
    GUID layer, sublayer; VALUE weight; uint32_t conditionCount; CONDITION *conditions;
    uint32_t actionType; GUID actionKey; union { uint64_t rawContext; GUID contextKey; };
    GUID *reserved; uint64_t id; VALUE effectiveWeight;
} FILTER;
_Static_assert(sizeof(CONDITION) == 40 && sizeof(SUBLAYER) == 72, "FWPM layouts");
_Static_assert(sizeof(FILTER) == 200 && offsetof(FILTER, rawContext) == 152, "FWPM_FILTER0 layout");

#define E_FAIL 0x80004005u
#define E_INVALIDARG 0x80070057u
#define ERROR_FILE_NOT_FOUND 2u
#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_IN_USE 0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu
enum { FWP_EMPTY = 0, FWP_UINT8 = 1, FWP_UINT16 = 2, FWP_UINT32 = 3, FWP_UINT64 = 4, FWP_BYTE_BLOB_TYPE = 12 };

typedef struct { char **lines; size_t count; } STORE;
typedef struct { uint32_t magic; int transaction, lock; STORE store; } SESSION;
#define MAGIC 0x57465053u

static void path_of(char *out, const char *suffix)
{
    const char *root = getenv("BRIRELIO_DATA_ROOT");
    if (!root || !*root) {
        root = "/var/lib/brirelio";
        mkdir(root, 0755);
    }
    snprintf(out, PATH_MAX, "%s/wfp-filters%s", root, suffix);
}

static void clear(STORE *store)
{
    for (size_t i = 0; i < store->count; i++) free(store->lines[i]);
    free(store->lines);
    store->lines = NULL;
    store->count = 0;
}

static int append(STORE *store, char *line)
{
    char **grown = realloc(store->lines, (store->count + 1) * sizeof *grown);
    if (!grown) return -1;
    store->lines = grown;
    store->lines[store->count++] = line;
    return 0;
}

/* Takes the writers' lock and reads the store into memory. */
static uint32_t open_store(SESSION *s)
{
    char path[PATH_MAX];
    path_of(path, ".lock");
    s->lock = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    if (s->lock < 0 || flock(s->lock, LOCK_EX) != 0) goto fail;
    path_of(path, "");
    FILE *file = fopen(path, "r");
    if (file) {
        char *line = NULL;
        size_t size = 0;
        ssize_t length;
        while ((length = getline(&line, &size, file)) > 0) {
            if (line[length - 1] == '\n') line[--length] = 0;
            char *copy = length ? strdup(line) : NULL;
            if (length && (!copy || append(&s->store, copy))) { free(copy); free(line); fclose(file); goto fail; }
        }
        free(line);
        fclose(file);
    }
    return 0;
fail:
    clear(&s->store);
    if (s->lock >= 0) close(s->lock);
    s->lock = -1;
    return E_FAIL;
}

static void close_store(SESSION *s)
{
    clear(&s->store);
    close(s->lock);
    s->lock = -1;
}

static uint32_t save_store(SESSION *s)
{
    char path[PATH_MAX], temporary[PATH_MAX];
    path_of(path, "");
    path_of(temporary, ".new");
    FILE *file = fopen(temporary, "w");
    if (!file) return E_FAIL;
    for (size_t i = 0; i < s->store.count; i++) fprintf(file, "%s\n", s->store.lines[i]);
    int failed = fflush(file) != 0 || fsync(fileno(file)) != 0;
    failed |= fclose(file) != 0;
    if (failed || rename(temporary, path) != 0) { unlink(temporary); return E_FAIL; }
    return 0;
}

/* Every call works on the store: inside a transaction on the one read at its start, otherwise on a
   fresh read that is written back when the call changed it. */
static uint32_t enter(void *handle, SESSION **session)
{
    SESSION *s = handle;
    if (!s || s->magic != MAGIC) return E_INVALIDARG;
    *session = s;
    return s->transaction ? 0 : open_store(s);
}

static uint32_t leave(SESSION *s, uint32_t result, int changed)
{
    if (s->transaction) return result;
    if (result == 0 && changed) result = save_store(s);
    close_store(s);
    return result;
}

static void guid_text(char out[37], const GUID *g)
{
    snprintf(out, 37, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
        g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static int guid_parse(const char *text, GUID *g)
{
    unsigned int b[8];
    if (sscanf(text, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &g->d1, &g->d2, &g->d3,
            &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return -1;
    for (int i = 0; i < 8; i++) g->d4[i] = (uint8_t)b[i];
    return 0;
}

static int guid_zero(const GUID *g)
{
    static const GUID zero;
    return memcmp(g, &zero, sizeof zero) == 0;
}

/* Index of the line of that kind ("sublayer"/"filter") and key, or -1. */
static long find(const STORE *store, const char *kind, const GUID *key)
{
    char prefix[64], text[37];
    guid_text(text, key);
    snprintf(prefix, sizeof prefix, "%s %s ", kind, text);
    for (size_t i = 0; i < store->count; i++)
        if (strncmp(store->lines[i], prefix, strlen(prefix)) == 0) return (long)i;
    return -1;
}

static void remove_line(STORE *store, long index)
{
    free(store->lines[index]);
    memmove(store->lines + index, store->lines + index + 1, (store->count - index - 1) * sizeof *store->lines);
    store->count--;
}

static void put_name(FILE *out, const WCHAR16 *name)
{
    for (; name && *name; name++) {
        if (*name == '\\') fputs("\\\\", out);
        else if (*name >= 0x20 && *name < 0x7f) fputc(*name, out);
        else fprintf(out, "\\u%04x", *name);
    }
}

static int put_value(FILE *out, const VALUE *v)
{
    switch (v->type) {
    case FWP_EMPTY: fputs("0:0", out); return 0;
    case FWP_UINT8: fprintf(out, "1:%x", v->u8); return 0;
    case FWP_UINT16: fprintf(out, "2:%x", v->u16); return 0;
    case FWP_UINT32: fprintf(out, "3:%x", v->u32); return 0;
    case FWP_UINT64:
        if (!v->u64) return -1;
        fprintf(out, "4:%llx", (unsigned long long)*v->u64);
        return 0;
    case FWP_BYTE_BLOB_TYPE:
        if (!v->blob || (v->blob->size && !v->blob->data)) return -1;
        fputs("12:", out);
        for (uint32_t i = 0; i < v->blob->size; i++) fprintf(out, "%02x", v->blob->data[i]);
        return 0;
    default: return -1; /* WfpController uses no other type */
    }
}

/* Bump allocation inside the one block FwpmFreeMemory0 releases. */
static void *take(char **cursor, size_t size)
{
    uintptr_t at = ((uintptr_t)*cursor + 7) & ~(uintptr_t)7;
    *cursor = (char *)(at + size);
    return (void *)at;
}

static const char *get_value(const char *p, VALUE *v, char **cursor)
{
    char *end;
    v->type = (uint32_t)strtoul(p, &end, 10);
    if (*end != ':') return NULL;
    p = end + 1;
    if (v->type == FWP_BYTE_BLOB_TYPE) {
        v->blob = take(cursor, sizeof(BLOB));
        size_t digits = strspn(p, "0123456789abcdef") / 2;
        v->blob->data = take(cursor, digits + 1);
        unsigned int byte;
        for (v->blob->size = 0; v->blob->size < digits && sscanf(p, "%2x", &byte) == 1; p += 2)
            v->blob->data[v->blob->size++] = (uint8_t)byte;
        return p;
    }
    unsigned long long number = strtoull(p, &end, 16);
    if (v->type == FWP_UINT64) *(v->u64 = take(cursor, sizeof(uint64_t))) = number;
    else if (v->type == FWP_UINT8) v->u8 = (uint8_t)number;
    else if (v->type == FWP_UINT16) v->u16 = (uint16_t)number;
    else if (v->type == FWP_UINT32) v->u32 = (uint32_t)number;
    else if (v->type != FWP_EMPTY) return NULL;
    return end;
}

static WCHAR16 *get_name(const char *p, char **cursor)
{
    WCHAR16 *name = take(cursor, (strlen(p) + 1) * sizeof(WCHAR16)), *w = name;
    unsigned int unit;
    while (*p) {
        if (p[0] == '\\' && p[1] == 'u' && sscanf(p + 2, "%4x", &unit) == 1) { *w++ = (WCHAR16)unit; p += 6; }
        else if (p[0] == '\\' && p[1] == '\\') { *w++ = '\\'; p += 2; }
        else *w++ = (WCHAR16)*p++;
    }
    *w = 0;
    return name;
}

static int new_key(GUID *key)
{
    if (getrandom(key, sizeof *key, 0) != sizeof *key) return -1;
    key->d3 = (uint16_t)((key->d3 & 0x0fff) | 0x4000);
    key->d4[0] = (uint8_t)((key->d4[0] & 0x3f) | 0x80);
    return 0;
}

uint32_t FwpmEngineOpen0(const WCHAR16 *serverName, uint32_t authnService, void *authIdentity,
    const void *session, void **engineHandle)
{
    (void)authnService; (void)authIdentity;
    if (!engineHandle || serverName || session) return E_INVALIDARG;
    SESSION *s = calloc(1, sizeof *s);
    if (!s) return E_FAIL;
    s->magic = MAGIC;
    s->lock = -1;
    *engineHandle = s;
    return 0;
}

uint32_t FwpmEngineClose0(void *engineHandle)
{
    SESSION *s = engineHandle;
    if (!s || s->magic != MAGIC) return E_INVALIDARG;
    if (s->transaction) close_store(s);
    s->magic = 0;
    free(s);
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engineHandle, uint32_t flags)
{
    SESSION *s = engineHandle;
    (void)flags;
    if (!s || s->magic != MAGIC) return E_INVALIDARG;
    if (s->transaction) return FWP_E_TXN_IN_PROGRESS;
    uint32_t result = open_store(s);
    if (result == 0) s->transaction = 1;
    return result;
}

uint32_t FwpmTransactionCommit0(void *engineHandle)
{
    SESSION *s = engineHandle;
    if (!s || s->magic != MAGIC) return E_INVALIDARG;
    if (!s->transaction) return FWP_E_NO_TXN_IN_PROGRESS;
    s->transaction = 0;
    return leave(s, 0, 1);
}

uint32_t FwpmTransactionAbort0(void *engineHandle)
{
    SESSION *s = engineHandle;
    if (!s || s->magic != MAGIC) return E_INVALIDARG;
    if (!s->transaction) return FWP_E_NO_TXN_IN_PROGRESS;
    s->transaction = 0;
    close_store(s);
    return 0;
}

uint32_t FwpmSubLayerAdd0(void *engineHandle, const SUBLAYER *subLayer, void *securityDescriptor)
{
    SESSION *s;
    (void)securityDescriptor;
    if (!subLayer) return E_INVALIDARG;
    uint32_t result = enter(engineHandle, &s);
    if (result) return result;
    GUID key = subLayer->key;
    if (guid_zero(&key) && new_key(&key)) return leave(s, E_FAIL, 0);
    if (find(&s->store, "sublayer", &key) >= 0) return leave(s, FWP_E_ALREADY_EXISTS, 0);
    char *line = NULL, text[37];
    size_t size;
    FILE *out = open_memstream(&line, &size);
    if (!out) return leave(s, E_FAIL, 0);
    guid_text(text, &key);
    fprintf(out, "sublayer %s flags=%x weight=%u name=", text, subLayer->flags, subLayer->weight);
    put_name(out, subLayer->name);
    fclose(out);
    if (append(&s->store, line)) { free(line); return leave(s, E_FAIL, 0); }
    return leave(s, 0, 1);
}

uint32_t FwpmSubLayerGetByKey0(void *engineHandle, const GUID *key, SUBLAYER **subLayer)
{
    SESSION *s;
    if (!key || !subLayer) return E_INVALIDARG;
    uint32_t result = enter(engineHandle, &s);
    if (result) return result;
    long index = find(&s->store, "sublayer", key);
    if (index < 0) return leave(s, FWP_E_SUBLAYER_NOT_FOUND, 0);
    const char *line = s->store.lines[index], *name = strstr(line, " name=");
    char *block = calloc(1, sizeof(SUBLAYER) + 2 * strlen(line) + 16), *cursor = block;
    if (!block || !name) { free(block); return leave(s, E_FAIL, 0); }
    SUBLAYER *out = take(&cursor, sizeof *out);
    unsigned int weight;
    out->key = *key;
    if (sscanf(line, "sublayer %*36s flags=%x weight=%u", &out->flags, &weight) != 2) { free(block); return leave(s, E_FAIL, 0); }
    out->weight = (uint16_t)weight;
    out->name = get_name(name + 6, &cursor);
    *subLayer = out;
    return leave(s, 0, 0);
}

uint32_t FwpmSubLayerDeleteByKey0(void *engineHandle, const GUID *key)
{
    SESSION *s;
    if (!key) return E_INVALIDARG;
    uint32_t result = enter(engineHandle, &s);
    if (result) return result;
    long index = find(&s->store, "sublayer", key);
    if (index < 0) return leave(s, FWP_E_SUBLAYER_NOT_FOUND, 0);
    char reference[48], text[37];
    guid_text(text, key);
    snprintf(reference, sizeof reference, " sublayer=%s ", text);
    for (size_t i = 0; i < s->store.count; i++)
        if (strncmp(s->store.lines[i], "filter ", 7) == 0 && strstr(s->store.lines[i], reference))
            return leave(s, FWP_E_IN_USE, 0);
    remove_line(&s->store, index);
    return leave(s, 0, 1);
}

uint32_t FwpmFilterAdd0(void *engineHandle, const FILTER *filter, void *securityDescriptor, uint64_t *id)
{
    SESSION *s;
    (void)securityDescriptor;
    if (!filter || (filter->conditionCount && !filter->conditions)) return E_INVALIDARG;
    uint32_t result = enter(engineHandle, &s);
    if (result) return result;
    GUID key = filter->key;
    if (guid_zero(&key) && new_key(&key)) return leave(s, E_FAIL, 0);
    if (find(&s->store, "filter", &key) >= 0) return leave(s, FWP_E_ALREADY_EXISTS, 0);
    /* A zero sublayer key is the universal sublayer, which always exists. */
    if (!guid_zero(&filter->sublayer) && find(&s->store, "sublayer", &filter->sublayer) < 0)
        return leave(s, FWP_E_SUBLAYER_NOT_FOUND, 0);
    unsigned long long next = 1, seen;
    for (size_t i = 0; i < s->store.count; i++)
        if (sscanf(s->store.lines[i], "filter %*36s id=%llu", &seen) == 1 && seen >= next) next = seen + 1;
    char *line = NULL, text[37], layer[37], sublayer[37];
    size_t size;
    FILE *out = open_memstream(&line, &size);
    if (!out) return leave(s, E_FAIL, 0);
    guid_text(text, &key);
    guid_text(layer, &filter->layer);
    guid_text(sublayer, &filter->sublayer);
    fprintf(out, "filter %s id=%llu layer=%s sublayer=%s flags=%x action=%x weight=", text, next, layer,
        sublayer, filter->flags, filter->actionType);
    int invalid = put_value(out, &filter->weight);
    fputs(" conditions=", out);
    if (!filter->conditionCount) fputc('-', out);
    for (uint32_t i = 0; i < filter->conditionCount && !invalid; i++) {
        guid_text(text, &filter->conditions[i].field);
        fprintf(out, "%s%s/%u/", i ? "," : "", text, filter->conditions[i].match);
        invalid = put_value(out, &filter->conditions[i].value);
    }
    fputs(" name=", out);
    put_name(out, filter->name);
    fclose(out);
    if (invalid) { free(line); return leave(s, E_INVALIDARG, 0); }
    if (append(&s->store, line)) { free(line); return leave(s, E_FAIL, 0); }
    if (id) *id = next;
    return leave(s, 0, 1);
}

uint32_t FwpmFilterGetByKey0(void *engineHandle, const GUID *key, FILTER **filter)
{
    SESSION *s;
    if (!key || !filter) return E_INVALIDARG;
    uint32_t result = enter(engineHandle, &s);
    if (result) return result;
    long index = find(&s->store, "filter", key);
    if (index < 0) return leave(s, FWP_E_FILTER_NOT_FOUND, 0);
    const char *line = s->store.lines[index];
    const char *conditions = strstr(line, " conditions="), *name = strstr(line, " name=");
    size_t count = 0;
    for (const char *p = conditions; p && p < name && *p; p++) count += *p == '/';
    count /= 2;
    size_t size = sizeof(FILTER) + count * (sizeof(CONDITION) + sizeof(BLOB) + 32) + 3 * strlen(line) + 64;
    char *block = calloc(1, size), *cursor = block;
    FILTER *out = block ? take(&cursor, sizeof *out) : NULL;
    char layer[37], sublayer[37], weight[64];
    unsigned long long id;
    if (!block || !conditions || !name ||
        sscanf(line, "filter %*36s id=%llu layer=%36s sublayer=%36s flags=%x action=%x weight=%63s",
            &id, layer, sublayer, &out->flags, &out->actionType, weight) != 6 ||
        guid_parse(layer, &out->layer) || guid_parse(sublayer, &out->sublayer) ||
        !get_value(weight, &out->weight, &cursor)) {
        free(block);
        return leave(s, E_FAIL, 0);
    }
    out->key = *key;
    out->id = id;
    out->effectiveWeight = out->weight;
    out->conditionCount = (uint32_t)count;
    out->conditions = count ? take(&cursor, count * sizeof(CONDITION)) : NULL;
    const char *p = conditions + 12;
    for (size_t i = 0; i < count; i++, p++) {
        char *end;
        if (guid_parse(p, &out->conditions[i].field) || p[36] != '/') { free(block); return leave(s, E_FAIL, 0); }
        out->conditions[i].match = (uint32_t)strtoul(p + 37, &end, 10);
        if (*end != '/' || !(p = get_value(end + 1, &out->conditions[i].value, &cursor))) { free(block); return leave(s, E_FAIL, 0); }
    }
    out->name = get_name(name + 6, &cursor);
    *filter = out;
    return leave(s, 0, 0);
}

uint32_t FwpmFilterDeleteByKey0(void *engineHandle, const GUID *key)
{
    SESSION *s;
    if (!key) return E_INVALIDARG;
    uint32_t result = enter(engineHandle, &s);
    if (result) return result;
    long index = find(&s->store, "filter", key);
    if (index < 0) return leave(s, FWP_E_FILTER_NOT_FOUND, 0);
    remove_line(&s->store, index);
    return leave(s, 0, 1);
}

/* The application ID of an existing file: its full path, lower-cased, as UTF-16 with the NUL
   (Windows gives the lower-cased device path). */
uint32_t FwpmGetAppIdFromFileName0(const WCHAR16 *fileName, BLOB **appId)
{
    if (!fileName || !appId) return E_INVALIDARG;
    char utf8[PATH_MAX * 3], resolved[PATH_MAX];
    size_t n = 0;
    for (const WCHAR16 *w = fileName; *w && n + 4 < sizeof utf8; w++) {
        uint32_t c = *w;
        if (c >= 0xd800 && c < 0xdc00 && w[1] >= 0xdc00 && w[1] < 0xe000) c = 0x10000 + ((c - 0xd800) << 10) + (*++w - 0xdc00);
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xc0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3f)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xe0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3f)); utf8[n++] = (char)(0x80 | (c & 0x3f)); }
        else { utf8[n++] = (char)(0xf0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 0x3f)); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3f)); utf8[n++] = (char)(0x80 | (c & 0x3f)); }
    }
    utf8[n] = 0;
    if (!realpath(utf8, resolved)) return ERROR_FILE_NOT_FOUND;
    size_t length = strlen(resolved);
    char *block = calloc(1, sizeof(BLOB) + 8 + (length + 1) * sizeof(WCHAR16)), *cursor = block;
    if (!block) return E_FAIL;
    BLOB *blob = take(&cursor, sizeof *blob);
    WCHAR16 *out = take(&cursor, (length + 1) * sizeof(WCHAR16)), *w = out;
    for (const unsigned char *p = (const unsigned char *)resolved; *p; ) {
        uint32_t c = *p++;
        int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        c &= more ? 0x3f >> more : 0x7f;
        while (more-- && (*p & 0xc0) == 0x80) c = c << 6 | (*p++ & 0x3f);
        if (c >= 0x10000) { *w++ = (WCHAR16)(0xd800 + ((c - 0x10000) >> 10)); c = 0xdc00 + ((c - 0x10000) & 0x3ff); }
        *w++ = (WCHAR16)(c < 0x80 && c >= 'A' && c <= 'Z' ? c + 32 : c);
    }
    *w++ = 0;
    blob->size = (uint32_t)((char *)w - (char *)out);
    blob->data = (uint8_t *)out;
    *appId = blob;
    return 0;
}

void FwpmFreeMemory0(void **p)
{
    if (!p) return;
    free(*p);
    *p = NULL;
}
