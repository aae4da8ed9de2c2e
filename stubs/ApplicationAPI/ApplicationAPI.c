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

static struct
{
	SChangeOption options;
	int external_gps, has_fix;
	SGpsPosition fix;
} app;

#define REQUIRE_RUNNING(err) if (!connected) return fail(err, E_NOT_RUNNING, "application is not running")

static const u16 no_text[1] = { 0 };

static void set_default_options(void)
{
	memset(&app.options, 0, sizeof app.options);
	u16setc(app.options.strLanguage, 86, "English");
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
	memset(&app, 0, sizeof app);
	set_default_options();
	connected = 1;
	return 1;
}

int init_api2(u16 **strPath, void **pfnHandler, int nLeft, int nTop, int nWidth, int nHeight)
{
	(void)pfnHandler, (void)nLeft, (void)nTop, (void)nWidth, (void)nHeight;
	return start(strPath);
}

int run_drive2(u16 **strPath, int nLeft, int nTop, int nWidth, int nHeight)
{
	(void)nLeft, (void)nTop, (void)nWidth, (void)nHeight;
	return start(strPath);
}

int close_api2(void)
{
	connected = 0;
	return 1;
}

int IsApplicationRunning2(int MaxTime)
{
	(void)MaxTime;
	return connected;
}

int EndApplication2(SError **err, int MaxTime)
{
	(void)MaxTime;
	REQUIRE_RUNNING(err);
	connected = 0;
	raise_event(EVENT_EXIT, no_text);
	return ok(err);
}

int BringDriveToForeground2(SError **err, int MaxTime)
{
	(void)MaxTime;
	REQUIRE_RUNNING(err);
	say("brings its window to the foreground");
	return ok(err);
}

int BringDriveToBackground2(SError **err, int MaxTime)
{
	(void)MaxTime;
	REQUIRE_RUNNING(err);
	say("sends its window to the background");
	return ok(err);
}

int ChangeAppRectangle2(SError **err, int nLeft, int nTop, int nWidth, int nHeight, int MaxTime)
{
	(void)MaxTime;
	REQUIRE_RUNNING(err);
	say("moves its window to (%d, %d), %d x %d", nLeft, nTop, nWidth, nHeight);
	return ok(err);
}

/* GPS */

int GpsSwitchOn2(SError **err, u16 **lpszPort, int dwBaudRate, int bSwitchOn, int dwMaxTime)
{
	char port[256];
	(void)dwMaxTime;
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
	(void)MaxTime;
	return set_external_gps(err, 1);
}

int DisableExternalGpsInput2(SError **err, int MaxTime)
{
	(void)MaxTime;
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
	(void)MaxTime;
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
	(void)dwMaxTime;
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
	(void)MaxTime;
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
	(void)MaxTime;
	REQUIRE_RUNNING(err);
	set_default_options();
	return ok(err);
}

int SwitchMap2(SError **err, u16 **strLoadPath, int MaxTime)
{
	char path[1024];
	(void)MaxTime;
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
	(void)MaxTime;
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
	(void)MaxTime;
	REQUIRE_RUNNING(err);
	say("flashes the message \"%s\" (show %d)", utf8(*strMessage, text, sizeof text), bShowApplication);
	return ok(err);
}

int OnMenuCommand2(SError **err, int nID, int nSubID, int bShowApplication, int MaxTime)
{
	(void)MaxTime;
	REQUIRE_RUNNING(err);
	say("runs the menu command %d/%d (show %d)", nID, nSubID, bShowApplication);
	return ok(err);
}

/* Device id */

int GetUniqueDeviceId2(SError **err, u16 *strDeviceID, int MaxTime)
{
	char id[1024] = "";
	FILE *f;
	(void)MaxTime;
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
