/*
 * Stand-in for the navigation application's native ApplicationAPI.dll, which these machines lack.
 * It is not the application: it keeps a plain model of the application's state in memory, answers
 * the calls of 001_ApplicationAPI/src/ApplicationAPI/CApplicationAPI.cs, raises its events, and
 * prints one line for what the application would only show on its screen. Built with gcc into
 * libApplicationAPI.dll.so (ApplicationAPI.targets), where [DllImport("ApplicationAPI.dll")] finds it.
 *
 * Conventions: records are the wrapper's byte layouts; strings are zero-terminated UTF-16; every call
 * returns 1 on success and 0 on failure, and fills the SError it is given; all memory handed to the
 * wrapper lies below 2 GiB, since the wrapper passes addresses through IntPtr.ToInt32.
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef uint16_t u16;

typedef struct { int32_t lX, lY; } LONGPOSITION;
typedef struct { int32_t lLeft, lTop, lRight, lBottom; } LONGRECT;
typedef struct { int32_t nCode; u16 strDescription[120]; } SError;
typedef struct { LONGPOSITION Location; u16 strAddress[120]; } SWayPoint;
typedef struct { LONGPOSITION Location; int32_t nAltitude, nSpeed, nCourse, nSatellites; uint8_t reserved[280]; } SGpsPosition;
typedef struct { int32_t bAvoidMotorways, bAvoidTollRoads, bAvoidFerries; u16 strLanguage[86]; } SChangeOption;
typedef struct { LONGPOSITION Location; int32_t nCategory; u16 strCategory[60], strName[120], strAddress[120]; } SPoi;
typedef struct { LONGPOSITION Location; u16 strName[120], strAddress[120]; int32_t reserved; } SHistoryRecord;
typedef struct { LONGPOSITION Location; u16 strName[120], strAddress[120]; int32_t nPointType, reserved[2]; } SStopOffPoint;
typedef struct { int32_t nDistance, nTime; LONGPOSITION Start, Finish; int32_t reserved[4]; } SRouteInfo;

_Static_assert(sizeof(SError) == 244 && sizeof(SWayPoint) == 248 && sizeof(SGpsPosition) == 304, "record size");
_Static_assert(sizeof(SChangeOption) == 184 && sizeof(SPoi) == 612 && sizeof(SHistoryRecord) == 492, "record size");
_Static_assert(sizeof(SStopOffPoint) == 500 && sizeof(SRouteInfo) == 40, "record size");

enum { E_NOT_RUNNING = 1, E_ARGUMENT = 2, E_NOT_FOUND = 3, E_STATE = 4 };

enum { EVENT_EXIT = 1100, EVENT_ROUTE_USERCANCEL = 1101, EVENT_ROUTE_COMPUTED = 1105, EVENT_CHANGE_LANGUAGE = 1160 };

/* Memory: one region mapped below 2 GiB; each block has a 16-byte header, and freed blocks are
 * reused (first fit, joined with free neighbours). */

typedef struct { uint32_t size, used; uint64_t reserved; } block;

#define HEAP_SIZE (256u << 20)

static pthread_mutex_t heap_lock = PTHREAD_MUTEX_INITIALIZER;
static char *heap, *heap_top, *heap_end;

static int heap_map(void)
{
	for (uintptr_t at = 0x10000000; at + HEAP_SIZE <= 0x80000000u; at += HEAP_SIZE)
	{
		void *p = mmap((void *)at, HEAP_SIZE, PROT_READ | PROT_WRITE,
			MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_FIXED_NOREPLACE, -1, 0);
		if (p == (void *)at)
		{
			heap = heap_top = p;
			heap_end = heap + HEAP_SIZE;
			return 1;
		}
		if (p != MAP_FAILED)
			munmap(p, HEAP_SIZE);
	}
	return 0;
}

static block *heap_fit(uint32_t need)
{
	for (char *p = heap; p < heap_top; p += sizeof(block) + ((block *)p)->size)
	{
		block *b = (block *)p;
		char *next;
		if (b->used)
			continue;
		while ((next = p + sizeof(block) + b->size) < heap_top && !((block *)next)->used)
			b->size += sizeof(block) + ((block *)next)->size;
		if (b->size < need)
			continue;
		if (b->size >= need + 2 * sizeof(block))
		{
			block *rest = (block *)(p + sizeof(block) + need);
			rest->size = b->size - need - sizeof(block);
			rest->used = 0;
			b->size = need;
		}
		return b;
	}
	if ((size_t)(heap_end - heap_top) < sizeof(block) + need)
		return NULL;
	block *b = (block *)heap_top;
	b->size = need;
	heap_top += sizeof(block) + need;
	return b;
}

void *AllocMemory(int nSize)
{
	uint32_t need = nSize > 0 ? ((uint32_t)nSize + 15) & ~15u : 16;
	block *b = NULL;

	pthread_mutex_lock(&heap_lock);
	if (heap || heap_map())
		b = heap_fit(need);
	if (b)
		b->used = 1;
	pthread_mutex_unlock(&heap_lock);
	if (!b)
		return NULL;
	memset(b + 1, 0, need);
	return b + 1;
}

void FreeMemory(void *ptr)
{
	if (!ptr)
		return;
	pthread_mutex_lock(&heap_lock);
	((block *)ptr - 1)->used = 0;
	pthread_mutex_unlock(&heap_lock);
}

/* UTF-16 strings */

static int u16eq(const u16 *a, const u16 *b)
{
	while (*a && *a == *b)
		a++, b++;
	return *a == *b;
}

/* Copies src into a buffer of cap chars, cut to cap - 1 and zero-terminated. */
static void u16set(u16 *dst, size_t cap, const u16 *src)
{
	size_t n = 0;
	for (; n + 1 < cap && src[n]; n++)
		dst[n] = src[n];
	dst[n] = 0;
}

static void u16setc(u16 *dst, size_t cap, const char *src)
{
	size_t n = 0;
	for (; n + 1 < cap && src[n]; n++)
		dst[n] = (unsigned char)src[n];
	dst[n] = 0;
}

static const char *utf8(const u16 *s, char *out, size_t cap)
{
	size_t n = 0;
	for (; *s && n + 5 < cap; s++)
	{
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
		if (c < 0x80)
			out[n++] = (char)c;
		else
		{
			int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			out[n++] = (char)(((0xFF00 >> (extra + 1)) & 0xFF) | (c >> (6 * extra)));
			while (extra--)
				out[n++] = (char)(0x80 | ((c >> (6 * extra)) & 0x3F));
		}
	}
	out[n] = 0;
	return out;
}

static void say(const char *format, ...)
{
	va_list args;
	va_start(args, format);
	fputs("ApplicationAPI stand-in: ", stdout);
	vprintf(format, args);
	putchar('\n');
	fflush(stdout);
	va_end(args);
}

/* SError */

static int fail(SError **err, int code, const char *text)
{
	(*err)->nCode = code;
	u16setc((*err)->strDescription, 120, text);
	return 0;
}

static int ok(SError **err)
{
	memset(*err, 0, sizeof(SError));
	return 1;
}

/* Events: a queue, read by the wrapper's polling thread. */

typedef struct event { int id; u16 text[1024]; struct event *next; } event;

static pthread_mutex_t events_lock = PTHREAD_MUTEX_INITIALIZER;
static event *events_head, *events_tail;

static void raise_event(int id, const u16 *text)
{
	event *e = calloc(1, sizeof *e);
	e->id = id;
	u16set(e->text, 1024, text);
	pthread_mutex_lock(&events_lock);
	if (events_tail)
		events_tail->next = e;
	else
		events_head = e;
	events_tail = e;
	pthread_mutex_unlock(&events_lock);
}

static int drop_event(void)
{
	event *e = events_head;
	if (e)
	{
		events_head = e->next;
		if (!events_head)
			events_tail = NULL;
		free(e);
	}
	return e != NULL;
}

int get_event2(u16 **data)
{
	int id = 0;
	pthread_mutex_lock(&events_lock);
	if (events_head)
	{
		id = events_head->id;
		u16set(*data, 1024, events_head->text);
	}
	pthread_mutex_unlock(&events_lock);
	return id;
}

void reset_event2(void)
{
	pthread_mutex_lock(&events_lock);
	drop_event();
	pthread_mutex_unlock(&events_lock);
}

/* The application's state, from its start to its end. */

static int connected;

/* A list of fixed-size items: raw records as received, names, ids or positions. */
typedef struct { char *data; int count; size_t size; } list;

typedef struct { u16 name[120]; list points; } itinerary;

static struct
{
	SChangeOption options;
	int external_gps, has_fix;
	SGpsPosition fix;
	list favorites, history, pois, categories, itineraries, bitmaps, route;
	int last_bitmap;
} app;

#define REQUIRE_RUNNING(err) if (!connected) return fail(err, E_NOT_RUNNING, "application is not running")

static const u16 no_text[1] = { 0 };

static void set_default_options(void)
{
	memset(&app.options, 0, sizeof app.options);
	u16setc(app.options.strLanguage, 86, "English");
}

static void *at(list *l, int i)
{
	return l->data + (size_t)i * l->size;
}

static void insert(list *l, int i, const void *item)
{
	l->data = realloc(l->data, (l->count + 1) * l->size);
	memmove(at(l, i + 1), at(l, i), (l->count - i) * l->size);
	memcpy(at(l, i), item, l->size);
	l->count++;
}

static void erase(list *l, int i)
{
	memmove(at(l, i), at(l, i + 1), (l->count - i - 1) * l->size);
	l->count--;
}

static void clear(list *l)
{
	free(l->data);
	l->data = NULL;
	l->count = 0;
}

static void forget_places(void)
{
	for (int i = 0; i < app.itineraries.count; i++)
		clear(&((itinerary *)at(&app.itineraries, i))->points);
	list *lists[] = { &app.favorites, &app.history, &app.pois, &app.categories, &app.itineraries, &app.bitmaps, &app.route };
	for (size_t i = 0; i < sizeof lists / sizeof *lists; i++)
		clear(lists[i]);
}

/* Starts the application afresh: no pending events, the default state. */
static int start(u16 **path)
{
	if (!(*path)[0])
		return 0;
	pthread_mutex_lock(&events_lock);
	while (drop_event())
		;
	pthread_mutex_unlock(&events_lock);
	forget_places();
	memset(&app, 0, sizeof app);
	app.favorites.size = app.pois.size = sizeof(SPoi);
	app.history.size = sizeof(SHistoryRecord);
	app.categories.size = sizeof(u16[60]);
	app.itineraries.size = sizeof(itinerary);
	app.bitmaps.size = sizeof(int);
	app.route.size = sizeof(LONGPOSITION);
	set_default_options();
	connected = 1;
	return 1;
}

int init_api2(u16 **strPath, void **pfnHandler, int nLeft, int nTop, int nWidth, int nHeight)
{
	return start(strPath);
}

int run_drive2(u16 **strPath, int nLeft, int nTop, int nWidth, int nHeight)
{
	return start(strPath);
}

int close_api2(void)
{
	connected = 0;
	return 1;
}

int IsApplicationRunning2(int MaxTime)
{
	return connected;
}

int EndApplication2(SError **err, int MaxTime)
{
	REQUIRE_RUNNING(err);
	connected = 0;
	raise_event(EVENT_EXIT, no_text);
	return ok(err);
}

int BringDriveToForeground2(SError **err, int MaxTime)
{
	REQUIRE_RUNNING(err);
	say("brings its window to the foreground");
	return ok(err);
}

int BringDriveToBackground2(SError **err, int MaxTime)
{
	REQUIRE_RUNNING(err);
	say("sends its window to the background");
	return ok(err);
}

int ChangeAppRectangle2(SError **err, int nLeft, int nTop, int nWidth, int nHeight, int MaxTime)
{
	REQUIRE_RUNNING(err);
	say("moves its window to (%d, %d), %d x %d", nLeft, nTop, nWidth, nHeight);
	return ok(err);
}

/* GPS */

int GpsSwitchOn2(SError **err, u16 **lpszPort, int dwBaudRate, int bSwitchOn, int dwMaxTime)
{
	char port[256];
	REQUIRE_RUNNING(err);
	if (bSwitchOn && !(*lpszPort)[0])
		return fail(err, E_ARGUMENT, "empty GPS port");
	say("switches its GPS receiver %s (port \"%s\", %d baud)", bSwitchOn ? "on" : "off",
		utf8(*lpszPort, port, sizeof port), dwBaudRate);
	return ok(err);
}

static int set_external_gps(SError **err, int on)
{
	REQUIRE_RUNNING(err);
	app.external_gps = on;
	return ok(err);
}

int EnableExternalGpsInput2(SError **err, int MaxTime)
{
	return set_external_gps(err, 1);
}

int DisableExternalGpsInput2(SError **err, int MaxTime)
{
	return set_external_gps(err, 0);
}

/* An NMEA latitude or longitude, (d)ddmm.mmmm with its hemisphere, in degrees x 100000. */
static int32_t nmea_degrees(const char *value, const char *hemisphere)
{
	double v = atof(value), degrees = floor(v / 100);
	degrees += (v - degrees * 100) / 60;
	return (int32_t)lround((*hemisphere == 'S' || *hemisphere == 'W' ? -degrees : degrees) * 100000);
}

/* Takes a $..GGA (position, satellites, altitude) or $..RMC (position, speed in knots, course)
 * sentence into the current fix. */
static int take_nmea(char *s)
{
	char *field[32], *p = s;
	int n = 0;

	p[strcspn(p, "*\r\n")] = 0;
	while (n < 32)
	{
		field[n++] = p;
		if (!(p = strchr(p, ',')))
			break;
		*p++ = 0;
	}
	int gga = s[0] == '$' && strlen(field[0]) == 6 && !strcmp(field[0] + 3, "GGA");
	int rmc = s[0] == '$' && strlen(field[0]) == 6 && !strcmp(field[0] + 3, "RMC");
	int lat = rmc ? 3 : 2;
	if (!(gga || rmc) || n <= (gga ? 9 : 8) || !*field[lat] || !*field[lat + 2])
		return 0;
	app.fix.Location.lY = nmea_degrees(field[lat], field[lat + 1]);
	app.fix.Location.lX = nmea_degrees(field[lat + 2], field[lat + 3]);
	if (gga)
	{
		app.fix.nSatellites = atoi(field[7]);
		app.fix.nAltitude = (int32_t)lround(atof(field[9]));
	}
	else
	{
		app.fix.nSpeed = (int32_t)lround(atof(field[7]) * 1.852);
		app.fix.nCourse = (int32_t)lround(atof(field[8]));
	}
	app.has_fix = 1;
	return 1;
}

int SendGpsData2(u16 **lpszData, int nSize)
{
	char sentence[256];
	int n = 0;

	if (!app.external_gps)
		return 0;
	for (; n < nSize && n + 1 < (int)sizeof sentence && (*lpszData)[n]; n++)
		sentence[n] = (*lpszData)[n] < 0x80 ? (char)(*lpszData)[n] : '?';
	sentence[n] = 0;
	return take_nmea(sentence);
}

int GetActualGpsPosition2(SError **err, SGpsPosition **GpsPosition, int bSatellitesInfo, int MaxTime)
{
	REQUIRE_RUNNING(err);
	if (!app.has_fix)
		return fail(err, E_STATE, "no GPS fix");
	**GpsPosition = app.fix;
	if (!bSatellitesInfo)
		(*GpsPosition)->nSatellites = 0;
	return ok(err);
}

int GetCurrentSpeedLimit2(SError **err, int *nSpeedLimit, int dwMaxTime)
{
	REQUIRE_RUNNING(err);
	if (!app.has_fix)
		return fail(err, E_STATE, "no GPS fix");
	*nSpeedLimit = 50;
	return ok(err);
}

/* Options */

int ChangeApplicationOptions2(SError **err, SChangeOption **ChangeOption, int MaxTime)
{
	SChangeOption *o = *ChangeOption;
	REQUIRE_RUNNING(err);
	app.options.bAvoidMotorways = o->bAvoidMotorways != 0;
	app.options.bAvoidTollRoads = o->bAvoidTollRoads != 0;
	app.options.bAvoidFerries = o->bAvoidFerries != 0;
	if (o->strLanguage[0] && !u16eq(o->strLanguage, app.options.strLanguage))
	{
		u16set(app.options.strLanguage, 86, o->strLanguage);
		raise_event(EVENT_CHANGE_LANGUAGE, app.options.strLanguage);
	}
	*o = app.options;
	return ok(err);
}

int SetDefaultValues2(SError **err, int MaxTime)
{
	REQUIRE_RUNNING(err);
	set_default_options();
	return ok(err);
}

int SwitchMap2(SError **err, u16 **strLoadPath, int MaxTime)
{
	char path[1024];
	REQUIRE_RUNNING(err);
	if (!(*strLoadPath)[0])
		return fail(err, E_ARGUMENT, "empty map path");
	say("switches to the map \"%s\"", utf8(*strLoadPath, path, sizeof path));
	return ok(err);
}

/* Messages and menu */

int ShowMessage2(SError **err, u16 **strMessage, int nButtons, int bWaitForFeedback, int bShowApplication,
	int *nUserFeedback, int MaxTime)
{
	char text[2048];
	REQUIRE_RUNNING(err);
	say("shows the message \"%s\" (buttons %d, wait %d, show %d)", utf8(*strMessage, text, sizeof text),
		nButtons, bWaitForFeedback, bShowApplication);
	if (bWaitForFeedback)
		*nUserFeedback = 1;
	return ok(err);
}

int FlashMessage2(SError **err, u16 **strMessage, int bShowApplication, int MaxTime)
{
	char text[2048];
	REQUIRE_RUNNING(err);
	say("flashes the message \"%s\" (show %d)", utf8(*strMessage, text, sizeof text), bShowApplication);
	return ok(err);
}

int OnMenuCommand2(SError **err, int nID, int nSubID, int bShowApplication, int MaxTime)
{
	REQUIRE_RUNNING(err);
	say("runs the menu command %d/%d (show %d)", nID, nSubID, bShowApplication);
	return ok(err);
}

/* Device id */

int GetUniqueDeviceId2(SError **err, u16 *strDeviceID, int MaxTime)
{
	char id[1024] = "";
	FILE *f;
	REQUIRE_RUNNING(err);
	f = fopen("/etc/machine-id", "r");
	if (f)
	{
		if (!fgets(id, sizeof id, f))
			id[0] = 0;
		fclose(f);
	}
	id[strcspn(id, "\r\n")] = 0;
	if (!id[0])
	{
		gethostname(id, sizeof id - 1);
		id[sizeof id - 1] = 0;
	}
	u16setc(strDeviceID, 1024, id);
	return ok(err);
}

/* Coordinates: spherical Mercator */

#define MERCATOR_RADIUS 6378137.0
#define RADIANS (M_PI / 180 / 100000)

void WorldDegreeToMeters2(LONGPOSITION *DegreeCoord)
{
	double lon = DegreeCoord->lX * RADIANS, lat = DegreeCoord->lY * RADIANS;
	DegreeCoord->lX = (int32_t)lround(MERCATOR_RADIUS * lon);
	DegreeCoord->lY = (int32_t)lround(MERCATOR_RADIUS * log(tan(M_PI / 4 + lat / 2)));
}

void MetersToWorldDegree2(LONGPOSITION *MetersCoord)
{
	double lon = MetersCoord->lX / MERCATOR_RADIUS, lat = 2 * atan(exp(MetersCoord->lY / MERCATOR_RADIUS)) - M_PI / 2;
	MetersCoord->lX = (int32_t)lround(lon / RADIANS);
	MetersCoord->lY = (int32_t)lround(lat / RADIANS);
}

/* Places: favorites, POIs, history and itinerary points, kept as the raw records received. */

typedef struct { const LONGPOSITION *pos; const u16 *name, *address; } place;

static void add_places(place *p, int *n, list *l, size_t name, size_t address)
{
	for (int i = 0; i < l->count; i++)
	{
		char *r = at(l, i);
		p[(*n)++] = (place){ (LONGPOSITION *)r, (u16 *)(r + name), (u16 *)(r + address) };
	}
}

static place *known_places(int *n)
{
	int total = app.favorites.count + app.pois.count + app.history.count;
	for (int i = 0; i < app.itineraries.count; i++)
		total += ((itinerary *)at(&app.itineraries, i))->points.count;
	place *p = malloc((total + 1) * sizeof *p);
	*n = 0;
	add_places(p, n, &app.favorites, offsetof(SPoi, strName), offsetof(SPoi, strAddress));
	add_places(p, n, &app.pois, offsetof(SPoi, strName), offsetof(SPoi, strAddress));
	add_places(p, n, &app.history, offsetof(SHistoryRecord, strName), offsetof(SHistoryRecord, strAddress));
	for (int i = 0; i < app.itineraries.count; i++)
		add_places(p, n, &((itinerary *)at(&app.itineraries, i))->points, offsetof(SStopOffPoint, strName),
			offsetof(SStopOffPoint, strAddress));
	return p;
}

static const u16 *label(const u16 *name, const u16 *address)
{
	return address[0] ? address : name;
}

/* The great-circle distance in metres. */
static double distance(LONGPOSITION a, LONGPOSITION b)
{
	double dlat = (b.lY - a.lY) * RADIANS, dlon = (b.lX - a.lX) * RADIANS;
	double h = pow(sin(dlat / 2), 2) + cos(a.lY * RADIANS) * cos(b.lY * RADIANS) * pow(sin(dlon / 2), 2);
	return 2 * 6371000.0 * asin(sqrt(h));
}

/* A position written as 48.14816 N, 17.10674 E. */
static void format_position(LONGPOSITION p, u16 *out, size_t cap)
{
	char s[64];
	snprintf(s, sizeof s, "%d.%05d %c, %d.%05d %c", abs(p.lY) / 100000, abs(p.lY) % 100000, p.lY < 0 ? 'S' : 'N',
		abs(p.lX) / 100000, abs(p.lX) % 100000, p.lX < 0 ? 'W' : 'E');
	u16setc(out, cap, s);
}

static int parse_position(const u16 *text, LONGPOSITION *pos)
{
	char s[128], ns, ew;
	double lat, lon;
	int end = 0;
	utf8(text, s, sizeof s);
	if (sscanf(s, "%lf %c, %lf %c%n", &lat, &ns, &lon, &ew, &end) != 4 || s[end] || (ns != 'N' && ns != 'S')
		|| (ew != 'E' && ew != 'W'))
		return 0;
	pos->lY = (int32_t)lround((ns == 'S' ? -lat : lat) * 100000);
	pos->lX = (int32_t)lround((ew == 'W' ? -lon : lon) * 100000);
	return 1;
}

/* The address, else the name, of the nearest known place within 50 m, else the position itself. */
static void address_at(LONGPOSITION pos, u16 *out, size_t cap)
{
	int n;
	place *p = known_places(&n);
	const place *best = NULL;
	double nearest = 50;
	for (int i = 0; i < n; i++)
	{
		double d = distance(pos, *p[i].pos);
		if (label(p[i].name, p[i].address)[0] && d <= nearest)
			best = &p[i], nearest = d;
	}
	if (best)
		u16set(out, cap, label(best->name, best->address));
	else
		format_position(pos, out, cap);
	free(p);
}

/* Fills a record's empty address; the record starts with its LONGPOSITION. */
static void fill_address(void *record, u16 *address)
{
	if (!address[0])
		address_at(*(LONGPOSITION *)record, address, 120);
}

static u16 lower(u16 c)
{
	return c >= 'A' && c <= 'Z' ? c + ('a' - 'A') : c;
}

static int matches(const u16 *value, const u16 *text, int whole)
{
	if (!text[0])
		return 0;
	for (; *text; value++, text++)
		if (!*value || lower(*value) != lower(*text))
			return 0;
	return !whole || !*value;
}

/* Known places whose name or address matches the text, case-insensitively, whole or as a prefix,
 * as way points holding their address, else their name; the coordinate form matches its position. */
static SWayPoint *find_places(const u16 *text, int whole, int *count)
{
	int n;
	place *p = known_places(&n);
	SWayPoint *found = calloc(n + 1, sizeof *found);
	*count = 0;
	if (parse_position(text, &found[0].Location))
	{
		format_position(found[0].Location, found[0].strAddress, 120);
		*count = 1;
	}
	for (int i = 0; i < n; i++)
		if (matches(p[i].name, text, whole) || matches(p[i].address, text, whole))
		{
			found[*count].Location = *p[i].pos;
			u16set(found[(*count)++].strAddress, 120, label(p[i].name, p[i].address));
		}
	free(p);
	return found;
}

static int find_first(SError **err, const u16 *text, int whole, SWayPoint *first)
{
	int n;
	SWayPoint *found = find_places(text, whole, &n);
	if (n)
		*first = found[0];
	free(found);
	return n ? ok(err) : fail(err, E_NOT_FOUND, "address not found");
}

/* Hands records out in memory from AllocMemory, which the wrapper frees; fills empty addresses when
 * asked. */
static int hand_out(SError **err, const void *items, int count, size_t size, size_t address, int search,
	void **out, int *n)
{
	char *records = count > 0 ? AllocMemory((int)(count * size)) : NULL;
	if (records)
		memcpy(records, items, count * size);
	for (int i = 0; search && i < count; i++)
		fill_address(records + i * size, (u16 *)(records + i * size + address));
	*out = records;
	*n = count;
	return ok(err);
}

/* Favorites */

int AddStopOffPointsToFavorites2(SError **err, SPoi **StopOffPoint, int MaxTime)
{
	SPoi *poi = *StopOffPoint;
	REQUIRE_RUNNING(err);
	if (!poi->strName[0])
		return fail(err, E_ARGUMENT, "empty name");
	fill_address(poi, poi->strAddress);
	insert(&app.favorites, app.favorites.count, poi);
	return ok(err);
}

int GetFavoritesList2(SError **err, void **FavoriteArr, int *nSize, int bSearchAddress, int MaxTime)
{
	REQUIRE_RUNNING(err);
	return hand_out(err, app.favorites.data, app.favorites.count, sizeof(SPoi), offsetof(SPoi, strAddress),
		bSearchAddress, FavoriteArr, nSize);
}

int RemoveFavoriteFromList2(SError **err, SPoi **Favorite, int MaxTime)
{
	REQUIRE_RUNNING(err);
	for (int i = 0; i < app.favorites.count; i++)
		if (u16eq(((SPoi *)at(&app.favorites, i))->strName, (*Favorite)->strName))
		{
			erase(&app.favorites, i);
			return ok(err);
		}
	return fail(err, E_NOT_FOUND, "unknown favorite");
}

/* History, newest first */

int AddStopOffPointToHistory2(SError **err, SHistoryRecord **StopOffPoint, int MaxTime)
{
	REQUIRE_RUNNING(err);
	insert(&app.history, 0, *StopOffPoint);
	return ok(err);
}

int GetHistoryList2(SError **err, void **HistoryArr, int *nSize, int bSearchAddress, int MaxTime)
{
	REQUIRE_RUNNING(err);
	return hand_out(err, app.history.data, app.history.count, sizeof(SHistoryRecord),
		offsetof(SHistoryRecord, strAddress), bSearchAddress, HistoryArr, nSize);
}

/* POIs in user categories */

static int find_category(const u16 *name)
{
	u16 key[60];
	u16set(key, 60, name);
	for (int i = 0; i < app.categories.count; i++)
		if (u16eq(at(&app.categories, i), key))
			return i;
	return -1;
}

int AddPoiCategory2(SError **err, u16 **strCategory, u16 **strBitmapPath, u16 **strIsoCode, int MaxTime)
{
	u16 name[60];
	REQUIRE_RUNNING(err);
	if (!(*strCategory)[0] || find_category(*strCategory) >= 0)
		return fail(err, E_ARGUMENT, "empty or existing category");
	u16set(name, 60, *strCategory);
	insert(&app.categories, app.categories.count, name);
	return ok(err);
}

int DeletePoiCategory2(SError **err, u16 **strCategory, u16 **strIso, int MaxTime)
{
	int i = find_category(*strCategory);
	REQUIRE_RUNNING(err);
	if (i < 0)
		return fail(err, E_NOT_FOUND, "unknown category");
	for (int j = app.pois.count - 1; j >= 0; j--)
		if (u16eq(((SPoi *)at(&app.pois, j))->strCategory, at(&app.categories, i)))
			erase(&app.pois, j);
	erase(&app.categories, i);
	return ok(err);
}

int AddPoi2(SError **err, SPoi **Poi, int MaxTime)
{
	SPoi *poi = *Poi;
	REQUIRE_RUNNING(err);
	if (find_category(poi->strCategory) < 0)
		return fail(err, E_NOT_FOUND, "unknown category");
	fill_address(poi, poi->strAddress);
	insert(&app.pois, app.pois.count, poi);
	return ok(err);
}

int DeletePoi2(SError **err, SPoi **Poi, int MaxTime)
{
	REQUIRE_RUNNING(err);
	for (int i = 0; i < app.pois.count; i++)
	{
		SPoi *poi = at(&app.pois, i);
		if (u16eq(poi->strName, (*Poi)->strName) && u16eq(poi->strCategory, (*Poi)->strCategory))
		{
			erase(&app.pois, i);
			return ok(err);
		}
	}
	return fail(err, E_NOT_FOUND, "unknown POI");
}

int MakeUserPoiVisible2(SError **err, int dwCategory, u16 **strCategory, int bShow, int MaxTime)
{
	char name[256];
	REQUIRE_RUNNING(err);
	if (find_category(*strCategory) < 0)
		return fail(err, E_NOT_FOUND, "unknown category");
	say("%s the POI category \"%s\" (%d)", bShow ? "shows" : "hides", utf8(*strCategory, name, sizeof name), dwCategory);
	return ok(err);
}

int GetPoiList2(SError **err, void **PoiArr, int *nSize, u16 **strCategory, int bSearchAddress, int MaxTime)
{
	u16 key[60];
	int n = 0;
	REQUIRE_RUNNING(err);
	u16set(key, 60, *strCategory);
	SPoi *pois = malloc((app.pois.count + 1) * sizeof *pois);
	for (int i = 0; i < app.pois.count; i++)
		if (!key[0] || u16eq(((SPoi *)at(&app.pois, i))->strCategory, key))
			pois[n++] = *(SPoi *)at(&app.pois, i);
	int res = hand_out(err, pois, n, sizeof(SPoi), offsetof(SPoi, strAddress), bSearchAddress, PoiArr, nSize);
	free(pois);
	return res;
}

int FindNearbyPoi2(SError **err, SPoi **Poi, int CategoryNumber, u16 **strCategoryName, int lX, int lY, int MaxTime)
{
	LONGPOSITION from = { lX, lY };
	SPoi *best = NULL;
	double nearest = INFINITY;
	u16 key[60];
	REQUIRE_RUNNING(err);
	u16set(key, 60, *strCategoryName);
	for (int i = 0; i < app.pois.count; i++)
	{
		SPoi *poi = at(&app.pois, i);
		double d = distance(from, poi->Location);
		if ((key[0] ? u16eq(poi->strCategory, key) : poi->nCategory == CategoryNumber) && d < nearest)
			best = poi, nearest = d;
	}
	if (!best)
		return fail(err, E_NOT_FOUND, "no POI found");
	**Poi = *best;
	return ok(err);
}

/* Addresses: the stand-in has no map, only the places above. */

int GetLocationInfo2(SError **err, LONGPOSITION Location, u16 **strAddress, int MaxTime)
{
	REQUIRE_RUNNING(err);
	address_at(Location, *strAddress, 1024);
	return ok(err);
}

int LocationFromAddress2(SError **err, LONGPOSITION *Location, u16 **strAddress, int bPostal, int bValueMatch, int MaxTime)
{
	SWayPoint first;
	REQUIRE_RUNNING(err);
	if (!find_first(err, *strAddress, bValueMatch, &first))
		return 0;
	*Location = first.Location;
	return 1;
}

static int address_list(SError **err, const u16 *text, int max, void **out, int *n)
{
	int count;
	SWayPoint *found = find_places(text, 0, &count);
	int res = count ? hand_out(err, found, count < max ? count : max, sizeof(SWayPoint), 0, 0, out, n)
		: fail(err, E_NOT_FOUND, "address not found");
	free(found);
	return res;
}

int LocationFromAddressEx2(SError **err, u16 **Address, int bPostal, void **lpPositions, int *nCount, int dwMaxTime)
{
	REQUIRE_RUNNING(err);
	return address_list(err, *Address, INT32_MAX, lpPositions, nCount);
}

int GetAddressList2(SError **err, u16 **lpszAddress, int bPostal, int nMaxCount, void **lpList, int *nCount, int dwMaxTime)
{
	REQUIRE_RUNNING(err);
	return address_list(err, *lpszAddress, nMaxCount, lpList, nCount);
}

int ShowHierarchyDialog2(SError **err, u16 **Iso, u16 **City, u16 **Street, int bPostal, SWayPoint **Position, int MaxTime)
{
	REQUIRE_RUNNING(err);
	return find_first(err, (*Street)[0] ? *Street : *City, 0, *Position);
}

/* Map view and bitmaps */

int ShowCoordinatesOnMap2(SError **err, LONGPOSITION Location, int Zoom, int bShowApplication, int MaxTime)
{
	u16 where[64];
	char text[64];
	REQUIRE_RUNNING(err);
	format_position(Location, where, 64);
	say("shows %s on the map at zoom %d (show %d)", utf8(where, text, sizeof text), Zoom, bShowApplication);
	return ok(err);
}

int ShowRectangleOnMap2(SError **err, LONGRECT rect, int bShowApplication, int MaxTime)
{
	REQUIRE_RUNNING(err);
	if (rect.lLeft == rect.lRight || rect.lTop == rect.lBottom)
		return fail(err, E_ARGUMENT, "rectangle has no area");
	say("shows the rectangle (%d, %d) - (%d, %d) on the map (show %d)", rect.lLeft, rect.lTop, rect.lRight,
		rect.lBottom, bShowApplication);
	return ok(err);
}

static int find_bitmap(int id)
{
	for (int i = 0; i < app.bitmaps.count; i++)
		if (*(int *)at(&app.bitmaps, i) == id)
			return i;
	return -1;
}

int AddBitmapToMap2(SError **err, u16 **strBitmapPath, int lX, int lY, int *nBitmapID, int MaxTime)
{
	char path[1024];
	REQUIRE_RUNNING(err);
	if (!(*strBitmapPath)[0])
		return fail(err, E_ARGUMENT, "empty bitmap path");
	*nBitmapID = ++app.last_bitmap;
	insert(&app.bitmaps, app.bitmaps.count, nBitmapID);
	say("places the bitmap %d \"%s\" at (%d, %d)", *nBitmapID, utf8(*strBitmapPath, path, sizeof path), lX, lY);
	return ok(err);
}

int ShowBitmap2(SError **err, int nBitmapID, int bShow, int MaxTime)
{
	REQUIRE_RUNNING(err);
	if (find_bitmap(nBitmapID) < 0)
		return fail(err, E_NOT_FOUND, "unknown bitmap");
	say("%s the bitmap %d", bShow ? "shows" : "hides", nBitmapID);
	return ok(err);
}

int MoveBitmap2(SError **err, int nBitmapID, int lX, int lY, int MaxTime)
{
	REQUIRE_RUNNING(err);
	if (find_bitmap(nBitmapID) < 0)
		return fail(err, E_NOT_FOUND, "unknown bitmap");
	say("moves the bitmap %d to (%d, %d)", nBitmapID, lX, lY);
	return ok(err);
}

int RemoveBitmap2(SError **err, int nBitmapID, int MaxTime)
{
	int i = find_bitmap(nBitmapID);
	REQUIRE_RUNNING(err);
	if (i < 0)
		return fail(err, E_NOT_FOUND, "unknown bitmap");
	erase(&app.bitmaps, i);
	say("removes the bitmap %d", nBitmapID);
	return ok(err);
}

/* Navigation: a route is a list of points. */

static int set_route(SError **err, const LONGPOSITION *points, int count, const u16 *finish, int Flags)
{
	char text[256];
	clear(&app.route);
	for (int i = 0; i < count; i++)
		insert(&app.route, i, &points[i]);
	raise_event(EVENT_ROUTE_COMPUTED, finish);
	say("computes a route through %d points to \"%s\" (flags 0x%x)", count, utf8(finish, text, sizeof text), Flags);
	return ok(err);
}

/* From the current fix, or without one from the destination itself, to the destination. */
static int route_to(SError **err, LONGPOSITION destination, const u16 *finish, int Flags)
{
	LONGPOSITION points[2] = { app.has_fix ? app.fix.Location : destination, destination };
	return set_route(err, points, 2, finish, Flags);
}

int StartNavigation2(SError **err, SWayPoint **Location, int Flags, int bShowApplication, int bSearchAddress, int MaxTime)
{
	SWayPoint *to = *Location;
	REQUIRE_RUNNING(err);
	fill_address(to, to->strAddress);
	return route_to(err, to->Location, to->strAddress, Flags);
}

int NavigateToAddress2(SError **err, u16 **Address, int bPostal, int Flags, int bShowApplication, int MaxTime)
{
	SWayPoint to;
	REQUIRE_RUNNING(err);
	if (!find_first(err, *Address, 0, &to))
		return 0;
	return route_to(err, to.Location, to.strAddress, Flags);
}

int StopNavigation2(SError **err, int MaxTime)
{
	REQUIRE_RUNNING(err);
	if (!app.route.count)
		return fail(err, E_STATE, "no route");
	clear(&app.route);
	raise_event(EVENT_ROUTE_USERCANCEL, no_text);
	return ok(err);
}

int GetRouteInfo2(SError **err, SRouteInfo **RouteInfo, int MaxTime)
{
	SRouteInfo *info = *RouteInfo;
	LONGPOSITION *points = (LONGPOSITION *)app.route.data;
	double metres = 0;
	REQUIRE_RUNNING(err);
	if (!app.route.count)
		return fail(err, E_STATE, "no route");
	for (int i = 1; i < app.route.count; i++)
		metres += distance(points[i - 1], points[i]);
	info->nDistance = (int32_t)lround(metres);
	info->nTime = (int32_t)lround(metres / (50 / 3.6));
	info->Start = points[0];
	info->Finish = points[app.route.count - 1];
	return ok(err);
}

/* Itineraries */

static itinerary *find_itinerary(SError **err, const u16 *name)
{
	u16 key[120];
	u16set(key, 120, name);
	for (int i = 0; i < app.itineraries.count; i++)
		if (u16eq(((itinerary *)at(&app.itineraries, i))->name, key))
			return at(&app.itineraries, i);
	fail(err, E_NOT_FOUND, "unknown itinerary");
	return NULL;
}

int AddItinerary2(SError **err, SStopOffPoint **PointArr, int nSize, u16 **strItineraryName, int MaxTime)
{
	itinerary *it;
	REQUIRE_RUNNING(err);
	if (!(*strItineraryName)[0])
		return fail(err, E_ARGUMENT, "empty itinerary name");
	if (!(it = find_itinerary(err, *strItineraryName)))
	{
		itinerary added = { .points.size = sizeof(SStopOffPoint) };
		u16set(added.name, 120, *strItineraryName);
		insert(&app.itineraries, app.itineraries.count, &added);
		it = at(&app.itineraries, app.itineraries.count - 1);
	}
	clear(&it->points);
	for (int i = 0; i < nSize; i++)
		insert(&it->points, i, &(*PointArr)[i]);
	return ok(err);
}

int AddEntryToItinerary2(SError **err, u16 **strItineraryName, SStopOffPoint **StopOffPoint, int nIndex, int MaxTime)
{
	itinerary *it;
	REQUIRE_RUNNING(err);
	if (!(it = find_itinerary(err, *strItineraryName)))
		return 0;
	if (nIndex < 0 || nIndex > it->points.count)
		return fail(err, E_ARGUMENT, "entry index out of range");
	fill_address(*StopOffPoint, (*StopOffPoint)->strAddress);
	insert(&it->points, nIndex, *StopOffPoint);
	return ok(err);
}

int DeleteEntryInItinerary2(SError **err, u16 **strItineraryName, int nIndex, int MaxTime)
{
	itinerary *it;
	REQUIRE_RUNNING(err);
	if (!(it = find_itinerary(err, *strItineraryName)))
		return 0;
	if (nIndex < 0 || nIndex >= it->points.count)
		return fail(err, E_ARGUMENT, "entry index out of range");
	erase(&it->points, nIndex);
	return ok(err);
}

int DeleteItinerary2(SError **err, u16 **strItineraryName, int MaxTime)
{
	itinerary *it;
	REQUIRE_RUNNING(err);
	if (!(it = find_itinerary(err, *strItineraryName)))
		return 0;
	clear(&it->points);
	erase(&app.itineraries, (int)(it - (itinerary *)app.itineraries.data));
	return ok(err);
}

int GetItineraryList2(SError **err, u16 **strItineraryName, void **PointsArr, int *nWayPointsCount, int MaxTime)
{
	itinerary *it;
	REQUIRE_RUNNING(err);
	if (!(it = find_itinerary(err, *strItineraryName)))
		return 0;
	hand_out(err, it->points.data, it->points.count, sizeof(SStopOffPoint), 0, 0, PointsArr, nWayPointsCount);
	SStopOffPoint *points = *PointsArr;
	for (int i = 0; i < *nWayPointsCount; i++)
		points[i].nPointType = i == 0 ? 0 : i == *nWayPointsCount - 1 ? 2 : 1;
	return 1;
}

int SetRoute2(SError **err, u16 **strItineraryName, int Flags, int bShowApplication, int MaxTime)
{
	itinerary *it;
	REQUIRE_RUNNING(err);
	if (!(it = find_itinerary(err, *strItineraryName)))
		return 0;
	if (!it->points.count)
		return fail(err, E_STATE, "itinerary is empty");
	SStopOffPoint *stops = (SStopOffPoint *)it->points.data, *finish = &stops[it->points.count - 1];
	LONGPOSITION *points = malloc(it->points.count * sizeof *points);
	for (int i = 0; i < it->points.count; i++)
		points[i] = stops[i].Location;
	int res = set_route(err, points, it->points.count, label(finish->strName, finish->strAddress), Flags);
	free(points);
	return res;
}
