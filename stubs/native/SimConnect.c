/*
 * Stand-in for the simulator: the native SimConnect.dll belongs to the simulator's SDK, is on no
 * registry and does not exist for this machine. It plays the simulator's side of the connector's
 * facility connection (FacilityNative in src/NativeStructs.cs) with exactly the six functions that
 * FacilityNative declares, reading its data from facilities.txt in the folder that
 * SIMCONNECT_STANDIN_DIR names. It is no simulator: values are whatever the file says.
 *
 * facilities.txt, one item a line, fields separated by blanks, '#' starts a comment:
 *   simulator NAME APP_MAJOR SIMCONNECT_MAJOR
 *   airport ICAO
 *   runway LAT LON ELEVATION_M HEADING LENGTH_M WIDTH_M SURFACE
 *          PRIMARY_ILS PRIMARY_NUMBER PRIMARY_DESIGNATOR SECONDARY_ILS SECONDARY_NUMBER SECONDARY_DESIGNATOR
 *          PRIMARY_CLOSED SECONDARY_CLOSED PRIMARY_LANDING SECONDARY_LANDING      (all on one line)
 *   threshold primary|secondary LENGTH_M WIDTH_M ENABLE
 *   start LAT LON ALTITUDE_M HEADING NUMBER DESIGNATOR TYPE
 * A runway, threshold or start belongs to the airport above it, a threshold to the runway above
 * it; an ILS ident of '-' means none. The name and majors go into the OPEN message.
 */
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define RECV_ID_EXCEPTION 1
#define RECV_ID_OPEN 2
#define RECV_ID_FACILITY_DATA 28
#define RECV_ID_FACILITY_DATA_END 29
/* dwException of a request for an airport the file lacks. */
#define EXCEPTION_UNKNOWN_FACILITY 1
#define MAX_AIRPORTS 32
#define MAX_ITEMS 64
#define MAX_DEFINITIONS 8
#define MAX_FIELDS 256

typedef void (*DispatchProc)(void *data, uint32_t cbData, void *context);

enum { K_AIRPORT, K_RUNWAY, K_PRIMARY_THRESHOLD, K_SECONDARY_THRESHOLD, K_START, K_COUNT };
enum { T_DOUBLE, T_FLOAT, T_INT, T_TEXT8, T_BYTE };
static const char *kind_names[K_COUNT] = { "AIRPORT", "RUNWAY", "PRIMARY_THRESHOLD", "SECONDARY_THRESHOLD", "START" };
static const int kind_parents[K_COUNT] = { -1, K_AIRPORT, K_RUNWAY, K_RUNWAY, K_AIRPORT };
/* Record type at header offset 24; thresholds travel as pavement records. */
static const int kind_types[K_COUNT] = { 0, 1, 23, 23, 2 };

/* Every entity keeps its values in slots by type; a field names its slot. */
struct entity { double d[3]; float f[3]; int32_t i[5]; char t[2][9]; unsigned char b[4]; };
struct field_spec { int kind; const char *name; int type; int slot; };
static const struct field_spec specs[] = {
    { K_AIRPORT, "ICAO", T_TEXT8, 0 }, { K_AIRPORT, "N_RUNWAYS", T_INT, 0 },
    { K_RUNWAY, "LATITUDE", T_DOUBLE, 0 }, { K_RUNWAY, "LONGITUDE", T_DOUBLE, 1 }, { K_RUNWAY, "ALTITUDE", T_DOUBLE, 2 },
    { K_RUNWAY, "HEADING", T_FLOAT, 0 }, { K_RUNWAY, "LENGTH", T_FLOAT, 1 }, { K_RUNWAY, "WIDTH", T_FLOAT, 2 },
    { K_RUNWAY, "SURFACE", T_INT, 0 }, { K_RUNWAY, "PRIMARY_ILS_ICAO", T_TEXT8, 0 },
    { K_RUNWAY, "PRIMARY_NUMBER", T_INT, 1 }, { K_RUNWAY, "PRIMARY_DESIGNATOR", T_INT, 2 },
    { K_RUNWAY, "SECONDARY_ILS_ICAO", T_TEXT8, 1 }, { K_RUNWAY, "SECONDARY_NUMBER", T_INT, 3 },
    { K_RUNWAY, "SECONDARY_DESIGNATOR", T_INT, 4 }, { K_RUNWAY, "PRIMARY_CLOSED", T_BYTE, 0 },
    { K_RUNWAY, "SECONDARY_CLOSED", T_BYTE, 1 }, { K_RUNWAY, "PRIMARY_LANDING", T_BYTE, 2 },
    { K_RUNWAY, "SECONDARY_LANDING", T_BYTE, 3 },
    { K_PRIMARY_THRESHOLD, "LENGTH", T_FLOAT, 0 }, { K_PRIMARY_THRESHOLD, "WIDTH", T_FLOAT, 1 },
    { K_PRIMARY_THRESHOLD, "ENABLE", T_INT, 0 },
    { K_SECONDARY_THRESHOLD, "LENGTH", T_FLOAT, 0 }, { K_SECONDARY_THRESHOLD, "WIDTH", T_FLOAT, 1 },
    { K_SECONDARY_THRESHOLD, "ENABLE", T_INT, 0 },
    { K_START, "LATITUDE", T_DOUBLE, 0 }, { K_START, "LONGITUDE", T_DOUBLE, 1 }, { K_START, "ALTITUDE", T_DOUBLE, 2 },
    { K_START, "HEADING", T_FLOAT, 0 }, { K_START, "NUMBER", T_INT, 0 }, { K_START, "DESIGNATOR", T_INT, 1 },
    { K_START, "TYPE", T_INT, 2 },
};
#define SPEC_COUNT ((int)(sizeof specs / sizeof specs[0]))

struct runway { struct entity values, thresholds[2]; int has_threshold[2]; };
struct airport { struct entity values; struct runway runways[MAX_ITEMS]; int runway_count; struct entity starts[MAX_ITEMS]; int start_count; };
/* A definition keeps its fields in registration order; opened marks the blocks it opens. */
struct definition { uint32_t id; int count, depth, stack[K_COUNT], opened[K_COUNT]; const struct field_spec *fields[MAX_FIELDS]; };
struct message { struct message *next; uint32_t size; unsigned char data[]; };
struct connection {
    char name[256]; uint32_t app_major, sdk_major, last_packet;
    struct airport airports[MAX_AIRPORTS]; int airport_count;
    struct definition definitions[MAX_DEFINITIONS]; int definition_count;
    struct message *head, *tail;
};

static unsigned char *queue(struct connection *c, uint32_t size, uint32_t id)
{
    struct message *m = calloc(1, sizeof *m + size);
    if (!m) return NULL;
    m->size = size;
    memcpy(m->data, &size, 4);
    memcpy(m->data + 8, &id, 4);
    if (c->tail) c->tail->next = m; else c->head = m;
    c->tail = m;
    return m->data;
}

static void text8(char *target, const char *value) { snprintf(target, 9, "%.8s", strcmp(value, "-") ? value : ""); }

static int load(struct connection *c, FILE *file)
{
    char line[1024], a[256], b[16], d[16];
    struct airport *airport = NULL;
    struct runway *runway = NULL;
    while (fgets(line, sizeof line, file)) {
        char *hash = strchr(line, '#');
        if (hash) *hash = 0;
        struct entity *e;
        unsigned char flags[4];
        if (sscanf(line, " simulator %255s %u %u", c->name, &c->app_major, &c->sdk_major) == 3) continue;
        if (sscanf(line, " airport %255s", a) == 1 && c->airport_count < MAX_AIRPORTS) {
            airport = &c->airports[c->airport_count++];
            text8(airport->values.t[0], a);
            runway = NULL;
        } else if (airport && airport->runway_count < MAX_ITEMS && !strncmp(line + strspn(line, " \t"), "runway", 6)) {
            runway = &airport->runways[airport->runway_count];
            e = &runway->values;
            if (sscanf(line, " runway %lf %lf %lf %f %f %f %d %15s %d %d %15s %d %d %hhu %hhu %hhu %hhu",
                    &e->d[0], &e->d[1], &e->d[2], &e->f[0], &e->f[1], &e->f[2], &e->i[0], b, &e->i[1], &e->i[2],
                    d, &e->i[3], &e->i[4], &flags[0], &flags[1], &flags[2], &flags[3]) != 17) return -1;
            text8(e->t[0], b);
            text8(e->t[1], d);
            memcpy(e->b, flags, 4);
            airport->values.i[0] = ++airport->runway_count;
        } else if (runway && sscanf(line, " threshold %15s", b) == 1) {
            int side = !strcmp(b, "secondary");
            e = &runway->thresholds[side];
            if (sscanf(line, " threshold %*s %f %f %d", &e->f[0], &e->f[1], &e->i[0]) != 3) return -1;
            runway->has_threshold[side] = 1;
        } else if (airport && airport->start_count < MAX_ITEMS && !strncmp(line + strspn(line, " \t"), "start", 5)) {
            e = &airport->starts[airport->start_count++];
            if (sscanf(line, " start %lf %lf %lf %f %d %d %d",
                    &e->d[0], &e->d[1], &e->d[2], &e->f[0], &e->i[0], &e->i[1], &e->i[2]) != 7) return -1;
        } else if (strspn(line, " \t\r\n") != strlen(line)) return -1;
    }
    return c->name[0] ? 0 : -1;
}

int32_t SimConnect_Open(void **handle, const char *name, void *window, uint32_t eventId, void *eventHandle, uint32_t configIndex)
{
    (void)name; (void)window; (void)eventId; (void)eventHandle; (void)configIndex;
    if (!handle) return E_INVALIDARG;
    *handle = NULL;
    const char *folder = getenv("SIMCONNECT_STANDIN_DIR");
    char path[4096];
    snprintf(path, sizeof path, "%s/facilities.txt", folder && *folder ? folder : ".");
    FILE *file = fopen(path, "r");
    if (!file) return E_FAIL;
    struct connection *c = calloc(1, sizeof *c);
    /* Numbers are read in the C locale whatever the process locale is. */
    locale_t numbers = newlocale(LC_ALL_MASK, "C", (locale_t)0), previous = uselocale(numbers);
    int loaded = c ? load(c, file) : -1;
    uselocale(previous);
    freelocale(numbers);
    fclose(file);
    unsigned char *open = loaded == 0 ? queue(c, 308, RECV_ID_OPEN) : NULL;
    if (!open) { free(c); return E_FAIL; }
    memcpy(open + 12, c->name, strlen(c->name) < 255 ? strlen(c->name) : 255);
    memcpy(open + 268, &c->app_major, 4);
    memcpy(open + 284, &c->sdk_major, 4);
    *handle = c;
    return S_OK;
}

int32_t SimConnect_Close(void *handle)
{
    struct connection *c = handle;
    if (!c) return E_INVALIDARG;
    while (c->head) { struct message *next = c->head->next; free(c->head); c->head = next; }
    free(c);
    return S_OK;
}

static struct definition *find_definition(struct connection *c, uint32_t id, int create)
{
    for (int n = 0; n < c->definition_count; n++)
        if (c->definitions[n].id == id) return &c->definitions[n];
    if (!create || c->definition_count == MAX_DEFINITIONS) return NULL;
    struct definition *d = &c->definitions[c->definition_count++];
    d->id = id;
    return d;
}

/* OPEN and CLOSE nest the blocks; any other name must be a field of the innermost open block. */
int32_t SimConnect_AddToFacilityDefinition(void *handle, uint32_t defineId, const char *fieldName)
{
    struct connection *c = handle;
    struct definition *d = c && fieldName ? find_definition(c, defineId, 1) : NULL;
    if (!d || d->count == MAX_FIELDS) return E_INVALIDARG;
    int top = d->depth ? d->stack[d->depth - 1] : -1;
    if (!strncmp(fieldName, "OPEN ", 5) || !strncmp(fieldName, "CLOSE ", 6)) {
        int opening = fieldName[0] == 'O', kind = 0;
        while (kind < K_COUNT && strcmp(fieldName + (opening ? 5 : 6), kind_names[kind])) kind++;
        if (kind == K_COUNT || (opening ? kind_parents[kind] != top : kind != top)) return E_INVALIDARG;
        if (opening) { d->stack[d->depth++] = kind; d->opened[kind] = 1; } else d->depth--;
    } else {
        int n = 0;
        while (n < SPEC_COUNT && (specs[n].kind != top || strcmp(specs[n].name, fieldName))) n++;
        if (n == SPEC_COUNT) return E_INVALIDARG;
        d->fields[d->count++] = &specs[n];
    }
    c->last_packet++;
    return S_OK;
}

/* One record: the 40-byte header, then the block's registered fields in registration order. */
static void record(struct connection *c, struct definition *d, uint32_t request, int kind, const struct entity *e,
    uint32_t unique, uint32_t parent, uint32_t index, uint32_t count)
{
    static const int widths[] = { 8, 4, 4, 8, 1 };
    uint32_t size = 40, type = kind_types[kind], list = kind == K_RUNWAY || kind == K_START;
    for (int n = 0; n < d->count; n++) if (d->fields[n]->kind == kind) size += widths[d->fields[n]->type];
    unsigned char *data = queue(c, size, RECV_ID_FACILITY_DATA), *p = data + 40;
    if (!data) return;
    memcpy(data + 12, &request, 4); memcpy(data + 16, &unique, 4); memcpy(data + 20, &parent, 4);
    memcpy(data + 24, &type, 4); memcpy(data + 28, &list, 4); memcpy(data + 32, &index, 4); memcpy(data + 36, &count, 4);
    for (int n = 0; n < d->count; n++) {
        const struct field_spec *f = d->fields[n];
        if (f->kind != kind) continue;
        const void *value = f->type == T_DOUBLE ? (const void *)&e->d[f->slot] : f->type == T_FLOAT ? (const void *)&e->f[f->slot]
            : f->type == T_INT ? (const void *)&e->i[f->slot] : f->type == T_TEXT8 ? (const void *)e->t[f->slot] : (const void *)&e->b[f->slot];
        memcpy(p, value, widths[f->type]);
        p += widths[f->type];
    }
}

int32_t SimConnect_RequestFacilityData(void *handle, uint32_t defineId, uint32_t requestId, const char *icao, const char *region)
{
    (void)region;
    struct connection *c = handle;
    struct definition *d = c && icao ? find_definition(c, defineId, 0) : NULL;
    if (!d || d->depth) return E_INVALIDARG;
    c->last_packet++;
    struct airport *a = NULL;
    for (int n = 0; n < c->airport_count; n++)
        if (!strcasecmp(c->airports[n].values.t[0], icao)) a = &c->airports[n];
    if (!a) {
        unsigned char *exception = queue(c, 24, RECV_ID_EXCEPTION);
        uint32_t code = EXCEPTION_UNKNOWN_FACILITY;
        if (exception) { memcpy(exception + 12, &code, 4); memcpy(exception + 16, &c->last_packet, 4); }
        return S_OK;
    }
    uint32_t unique = 1, airport_id = unique;
    if (d->opened[K_AIRPORT]) record(c, d, requestId, K_AIRPORT, &a->values, unique++, 0, 0, 1);
    for (int n = 0; d->opened[K_RUNWAY] && n < a->runway_count; n++) {
        uint32_t runway_id = unique;
        record(c, d, requestId, K_RUNWAY, &a->runways[n].values, unique++, airport_id, n, a->runway_count);
        for (int side = 0; side < 2; side++)
            if (d->opened[K_PRIMARY_THRESHOLD + side] && a->runways[n].has_threshold[side])
                record(c, d, requestId, K_PRIMARY_THRESHOLD + side, &a->runways[n].thresholds[side], unique++, runway_id, 0, 1);
    }
    for (int n = 0; d->opened[K_START] && n < a->start_count; n++)
        record(c, d, requestId, K_START, &a->starts[n], unique++, airport_id, n, a->start_count);
    unsigned char *end = queue(c, 16, RECV_ID_FACILITY_DATA_END);
    if (end) memcpy(end + 12, &requestId, 4);
    return S_OK;
}

int32_t SimConnect_GetLastSentPacketID(void *handle, uint32_t *packetId)
{
    struct connection *c = handle;
    if (!c || !packetId) return E_INVALIDARG;
    *packetId = c->last_packet;
    return S_OK;
}

/* Hands every queued message to the callback in order, then frees it. */
int32_t SimConnect_CallDispatch(void *handle, DispatchProc callback, void *context)
{
    struct connection *c = handle;
    if (!c || !callback) return E_INVALIDARG;
    while (c->head) {
        struct message *m = c->head;
        c->head = m->next;
        if (!c->head) c->tail = NULL;
        callback(m->data, m->size, context);
        free(m);
    }
    return S_OK;
}
