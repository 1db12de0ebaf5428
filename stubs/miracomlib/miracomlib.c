/* Stand-in for the MIRA unit (master with its receiver units) and its communication library
   miracomlib.dll, built here as libmiracomlib.so and written from the calls that
   003_MIRAController/src/Services/MiraComLib.cs declares. It sends and receives nothing: the unit
   is simulated in memory.

   The simulated unit keeps what it is given (trace, trigger, subscription, wheel, antenna, power
   and product properties, shooting table, channels, signal positions, delay adjustment, wheel
   encoder mode, time-lock antenna, versions, USB charging) and lists 8 receiver units of 2
   channels, at the 8 addresses that follow the master's own (127.0.0.1 gives 127.0.0.2..9).
   Its two wheels roll from the first connect on at 500 (left) and 510 (right) ticks a second,
   counting in the trigger direction; two smart batteries sit in slots 1 and 2, at 75 % and 70 %
   when the master is created. Their charge drains while the unit is on (0.01 % a second, 1.2 % a
   second while a measurement runs) and, while USB-C charging is on, rises 0.5 % a second up to
   100 %, the charger then reporting them charging; levels, voltages and supply follow it.

   Data reach the caller through CollectPoll/CollectRead*. CollectPoll makes the triggers that are
   due (timer: one per triggerCond ms since StartMeasurement; wheel: one per triggerCond ticks of
   the encoder chosen by the encoder mode; command: none, GetTrace makes one at any time), and,
   while subscribed (bitVector != 0, rate != 0), one status set per `rate` ms. A trigger gives one
   trace per non-zero shooting-table cell, transmitter by transmitter, then one time stamp (none
   during a measurement while InitMiraCom's runLocalServer is set: demo mode replays its own).
     Trace records: ipaddr = the row's unit address, channelId = the cell value, pos = trace number
       (1, 2, ... from StartMeasurement; GetTrace outside a measurement gives 1), nSamples = the
       trace property's, pData = the caller's buffer, which gets nSamples values (callers size
       it by the trace property, so a new trace property drops the master's queued traces of
       another sample count). The first
       arrival lies at sample 264 + ((unit*2 + channel-1)*5 + (tx-1)*3) % 17 minus that unit's
       signal position for the transmitter (delay*32 + the channel's clipped samples); a dipping
       layer, a point target every 300 traces and noise (smaller with more stacks) follow.
       After SwitchOffTx, until the next shooting table, only noise.
     Additional data (CAddDataRecord{master address, elemId, channelId 0, nElements} + Data,
       at most 5 values):
       103 time stamp      {trace number, UTC seconds since 1970, milliseconds, microseconds}
       58  wheel           {count of the encoder the encoder mode picks, BOTH = mean, NONE = 0}
       105 dual wheel      {left count, right count, 1 if GPS time-locked else 0}
       170 charger         {1, present 1, present 2, charging 1, charging 2} and {2, .. 3 and 4 ..}
       147/148/152 battery {battery id, temperature 0.1 K / voltage mV (12000 + 48 per %) /
                           relative charge %}
       77  supply          {supply voltage mV, the highest battery voltage}
     Errors (CCollectErrorMsg): value1 100+k when a shooting-table row names an address that is
       not one of the listed units (k = that address's place among the table's units; sent at
       StartMeasurement and GetTrace, its rows give no traces); value1 15 (battery low, value2 =
       supply mV) once the supply falls below nBatteryLevel while nPowerState is 1.
   Results: 0 success; -2 InitMiraCom not called (or log not writable); -3 InitMiraCom twice;
   -5 unknown handle; -6 master not connected; -7 invalid argument; -8 more entries than the
   caller's array holds (the array is filled); 0x2DD no unit answers at a receiver's address.
   CollectPoll returns the DATACOLLECT_POLL_* flags of what is queued; CollectRead* return 0, or
   -1 when nothing of that kind is queued. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <time.h>
#include <stddef.h>
#include <stdarg.h>
#include <sys/stat.h>
#include <arpa/inet.h>

#define EXPORT __attribute__((visibility("default")))

enum {
    NO_ERROR = 0, ERROR_INIT_MIRACOM = -2, ERROR_INIT_MIRACOM_RUNNING = -3, ERROR_INVALID_ARG = -7,
    WARNING_PENDING_DATA = -8, NET_NO_ANSWER = 0x2DD, NET_ERR_NOT_CREATED = -5, NET_ERR_NOT_CONNECTED = -6
};
enum { POLL_TRACEDATA = 1, POLL_ADDDATA = 2, POLL_ERROR = 4, DATACOLLECT_OK = 0, DATA_EMPTY = -1 };
enum { SRC_COMMAND = 1, SRC_TIMER = 2, SRC_WHEEL = 3 };
enum { ENC_BOTH = 0, ENC_LEFT = 1, ENC_RIGHT = 2, NONE16 = 0xFFFF };
enum { VERSION_TYPES = 5, TARGET_FPGA = 0, TARGET_MCU = 1 };
enum {
    ELEMENT_WHEEL = 58, ELEMENT_SUPPLY = 77, ELEMENT_TIME_STAMP = 103, ELEMENT_DUAL_WHEEL = 105,
    ELEMENT_BATTERY_TEMPERATURE = 147, ELEMENT_BATTERY_VOLTAGE = 148, ELEMENT_BATTERY_SOC = 152,
    ELEMENT_CHARGER = 170
};
enum { ERROR_BATTERY_LOW = 15, ERROR_RX_UNIT_0 = 100 };

#define N_UNITS 8
#define UNIT_CHANNELS 2
#define MAX_TX 16
#define MAX_ROWS (N_UNITS * UNIT_CHANNELS)
#define MAX_SAMPLES 32768
#define SAMPLES_PER_DELAY 32
#define DEFAULT_DELAY 7
#define MAX_DELAY_ADJUSTMENT 1000
#define WHEEL_LEFT_RATE 500.0
#define WHEEL_RIGHT_RATE 510.0
#define MAX_QUEUED_TRACES 8192
#define MAX_QUEUED_ADD 4096
#define MAX_QUEUED_ERRORS 256
#define MAX_ADD_ELEMENTS 5
#define MAX_DEVICE_ERRORS 255
#define IDLE_DRAIN 0.01      /* battery % a second while the unit is on */
#define MEASURING_DRAIN 1.2  /* while a measurement runs: a minute takes 75 % to 3 % */
#define USB_CHARGE 0.5       /* while USB-C charging is on */

typedef struct { uint16_t nSamples, nStacks, nRuns; } CTraceProperty;
typedef struct { uint8_t op; uint32_t bitVector; uint16_t rate; } CSubscriptionProperty;
typedef struct { uint32_t separation, transFreq, antennaFreq; } CAntennaProperty;
typedef struct { uint8_t triggerSource; uint32_t triggerCond; uint8_t mode; int8_t dir; } CTriggerProperty;
typedef struct { uint32_t wheelPosition, wheelIntDir, wheelTrigPulse; } CWheelProperty;
typedef struct { uint8_t id, chargePercent, isCharging; } CBatteryState;
typedef struct { uint32_t nBatteryLevel; uint8_t nPowerState; uint32_t nPowerLevel; } CPowerProperty;
typedef struct { uint32_t nSerialNumber, nModelId, nTypeId; } CAntennaProductProperty;
typedef struct { uint16_t txNo, csch1, csch2; } ClippedSamples;
typedef struct { uint16_t txNo, delayValue; } CDelayPeriod;
typedef struct { uint32_t addr; uint8_t nChannels; } CReceiverAddr;
typedef struct { uint32_t ipaddr, channelId, pos, nSamples; void *pData; } CTraceDataRecord;
typedef struct { uint32_t ipaddr, elemId, channelId, nElements; } CAddDataRecord;
typedef struct { uint32_t ipaddr, channelId, nElements, value1, value2; } CCollectErrorMsg;

/* The layouts MiraComLib.cs marshals (x86_64). */
_Static_assert(sizeof(CTraceProperty) == 6, "CTraceProperty");
_Static_assert(sizeof(CSubscriptionProperty) == 12 && offsetof(CSubscriptionProperty, rate) == 8, "CSubscriptionProperty");
_Static_assert(sizeof(CTriggerProperty) == 12 && offsetof(CTriggerProperty, dir) == 9, "CTriggerProperty");
_Static_assert(sizeof(CBatteryState) == 3, "CBatteryState");
_Static_assert(sizeof(CPowerProperty) == 12 && offsetof(CPowerProperty, nPowerLevel) == 8, "CPowerProperty");
_Static_assert(sizeof(ClippedSamples) == 6 && sizeof(CDelayPeriod) == 4, "signal property tuples");
_Static_assert(sizeof(CReceiverAddr) == 8, "CReceiverAddr");
_Static_assert(sizeof(CTraceDataRecord) == 24, "CTraceDataRecord");

/* Smart batteries present in the charger: slot, relative charge % at the start, temperature in 0.1 K. */
static const struct { uint8_t id, charge; uint16_t temperature; } batteries[] = { {1, 75, 2982}, {2, 70, 2987} };
#define N_BATTERIES (int)(sizeof batteries / sizeof batteries[0])

typedef struct {
    uint32_t addr;
    uint16_t delay[MAX_TX];
    uint16_t clipped[MAX_TX][UNIT_CHANNELS];
    uint32_t version[VERSION_TYPES];
} Unit;

typedef struct Master {
    struct Master *next;
    uint32_t addr;
    uint16_t port;
    int connected, measuring, tx_off;
    CTraceProperty trace;
    CSubscriptionProperty sub;
    CTriggerProperty trig;
    CWheelProperty wheel;
    CAntennaProperty antenna;
    CAntennaProductProperty product;
    CPowerProperty power;
    uint32_t channels, adc_mode, acq_addr, controller_addr, delay_adjustment, usb_charging;
    uint16_t acq_port, encoder_mode, time_lock_antenna;
    uint32_t version[VERSION_TYPES];
    Unit units[N_UNITS];
    int n_rows, n_cols;
    uint32_t table[MAX_ROWS][2 + MAX_TX];
    double t_on;              /* monotonic seconds of the first connect: the wheels roll from here */
    double wheel_ticks0;      /* encoder ticks when SetWheelProperty set the position */
    double sched_t0, real_t0; /* monotonic and UTC seconds of the trigger schedule's origin */
    uint64_t sched_done;      /* scheduled triggers made since the origin */
    uint32_t trace_count;     /* trace number of the last trigger */
    double last_status;
    double charge[N_BATTERIES]; /* each battery's relative charge % */
    double charge_t;            /* monotonic seconds the charge was last brought up to */
    int battery_low;
    uint8_t errors[MAX_DEVICE_ERRORS];
    int n_errors;
    uint32_t last_error_code;
} Master;

typedef struct Receiver { struct Receiver *next; uint32_t addr; uint16_t port; int connected; } Receiver;

typedef struct TraceRec {
    struct TraceRec *next;
    uint32_t ipaddr, channelId, pos, nSamples;
    int unit, channel, tx, position, stacks, tx_off;
} TraceRec;
typedef struct AddRec { struct AddRec *next; CAddDataRecord hdr; int32_t data[MAX_ADD_ELEMENTS]; } AddRec;
typedef struct ErrRec { struct ErrRec *next; CCollectErrorMsg msg; } ErrRec;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized, run_local_server, last_error;
static FILE *log_file;
static Master *masters;
static Receiver *receivers;
static TraceRec *trace_head, *trace_tail;
static AddRec *add_head, *add_tail;
static ErrRec *err_head, *err_tail;
static int n_traces, n_adds, n_errs;

static double now_mono(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }
static double now_real(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return t.tv_sec + t.tv_nsec / 1e9; }

static void log_line(const char *fmt, ...)
{
    if (!log_file) return;
    time_t t = time(NULL);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", gmtime(&t));
    fprintf(log_file, "%s ", stamp);
    va_list ap;
    va_start(ap, fmt);
    vfprintf(log_file, fmt, ap);
    va_end(ap);
    fputc('\n', log_file);
    fflush(log_file);
}

static int leave(int rc) { last_error = rc; pthread_mutex_unlock(&lock); return rc; }
#define ENTER pthread_mutex_lock(&lock)

/* ---- queues ---- */

static void push_trace(TraceRec *r)
{
    r->next = NULL;
    if (trace_tail) trace_tail->next = r; else trace_head = r;
    trace_tail = r;
    n_traces++;
}
static void push_add(const Master *m, uint32_t elem, int n, const int32_t *data)
{
    if (n_adds >= MAX_QUEUED_ADD) return; /* nobody reads: the oldest values stay, newer are dropped */
    AddRec *r = calloc(1, sizeof *r);
    if (!r) return;
    r->hdr.ipaddr = m->addr; r->hdr.elemId = elem; r->hdr.channelId = 0; r->hdr.nElements = (uint32_t)n;
    memcpy(r->data, data, (size_t)n * sizeof *data);
    if (add_tail) add_tail->next = r; else add_head = r;
    add_tail = r; n_adds++;
}
static void push_device_error(Master *m, uint32_t addr, uint32_t channel, uint32_t code, uint32_t value2, uint32_t n)
{
    if (m->n_errors < MAX_DEVICE_ERRORS) m->errors[m->n_errors++] = (uint8_t)code;
    m->last_error_code = code;
    log_line("device error %u (address 0x%08x, channel %u)", code, addr, channel);
    if (n_errs >= MAX_QUEUED_ERRORS) return;
    ErrRec *r = calloc(1, sizeof *r);
    if (!r) return;
    r->msg.ipaddr = addr; r->msg.channelId = channel; r->msg.nElements = n; r->msg.value1 = code; r->msg.value2 = value2;
    if (err_tail) err_tail->next = r; else err_head = r;
    err_tail = r; n_errs++;
}
static void clear_queues(void)
{
    while (trace_head) { TraceRec *r = trace_head; trace_head = r->next; free(r); }
    while (add_head) { AddRec *r = add_head; add_head = r->next; free(r); }
    while (err_head) { ErrRec *r = err_head; err_head = r->next; free(r); }
    trace_tail = NULL; add_tail = NULL; err_tail = NULL;
    n_traces = n_adds = n_errs = 0;
}

/* ---- the simulated unit ---- */

static Master *find_master(void *h) { for (Master *m = masters; m; m = m->next) if (m == h) return m; return NULL; }
static Receiver *find_receiver(void *h) { for (Receiver *r = receivers; r; r = r->next) if (r == h) return r; return NULL; }

static int unit_index(const Master *m, uint32_t addr)
{
    for (int i = 0; i < N_UNITS; i++) if (m->units[i].addr == addr) return i;
    return -1;
}

/* The unit at addr of a connected master, or NULL. */
static Unit *reachable_unit(uint32_t addr)
{
    for (Master *m = masters; m; m = m->next) {
        if (!m->connected) continue;
        int u = unit_index(m, addr);
        if (u >= 0) return &m->units[u];
    }
    return NULL;
}

static void unit_signal_defaults(Unit *u)
{
    for (int t = 0; t < MAX_TX; t++) { u->delay[t] = DEFAULT_DELAY; u->clipped[t][0] = u->clipped[t][1] = 0; }
}

/* What a reset brings back: the settings the unit does not keep over a restart. */
static void volatile_defaults(Master *m)
{
    m->measuring = 0; m->tx_off = 0;
    m->trace = (CTraceProperty){ 512, 1, 32 };
    m->trig = (CTriggerProperty){ SRC_TIMER, 100, 1, 1 };
    m->sub = (CSubscriptionProperty){ 0, 0, 0 };
    m->channels = 0xFFFF;
    m->adc_mode = 0;
    m->n_rows = m->n_cols = 0;
    m->trace_count = 0;
    m->n_errors = 0; m->last_error_code = 0; m->battery_low = 0;
}

static void persistent_defaults(Master *m)
{
    static const uint32_t master_versions[VERSION_TYPES] = { 0x60000070u, 0x00010203u, 2, 0x60000070u, 2 };
    static const uint32_t unit_versions[VERSION_TYPES] = { 0x60000070u, 0x00010105u, 2, 0x60000070u, 2 };
    memcpy(m->version, master_versions, sizeof master_versions);
    m->power = (CPowerProperty){ 12200, 1, 16800 }; /* cut-off near empty: 4 % charge */
    m->antenna = (CAntennaProperty){ 12800, 400000, 400000 };
    m->product = (CAntennaProductProperty){ 0, 0, 0 };
    m->wheel = (CWheelProperty){ 0, 0, 0 };
    m->encoder_mode = ENC_BOTH;
    m->time_lock_antenna = 0; /* internal */
    m->delay_adjustment = 0;
    m->usb_charging = 0;
    uint32_t host = ntohl(m->addr);
    for (int i = 0; i < N_UNITS; i++) {
        uint32_t last = ((host & 0xFF) + (uint32_t)i) % 254 + 1; /* the next 8, within .1 .. .254 */
        m->units[i].addr = htonl((host & 0xFFFFFF00u) | last);
        memcpy(m->units[i].version, unit_versions, sizeof unit_versions);
        unit_signal_defaults(&m->units[i]);
    }
}

/* Encoder ticks each wheel has turned since the unit came on. */
static double wheel_ticks(const Master *m, int right, double now)
{
    if (m->t_on == 0) return 0;
    return (now - m->t_on) * (right ? WHEEL_RIGHT_RATE : WHEEL_LEFT_RATE);
}
static double encoder_ticks(const Master *m, double now)
{
    switch (m->encoder_mode) {
    case ENC_LEFT: return wheel_ticks(m, 0, now);
    case ENC_RIGHT: return wheel_ticks(m, 1, now);
    case ENC_BOTH: return (wheel_ticks(m, 0, now) + wheel_ticks(m, 1, now)) / 2;
    default: return 0;
    }
}
static double encoder_rate(const Master *m)
{
    switch (m->encoder_mode) {
    case ENC_LEFT: return WHEEL_LEFT_RATE;
    case ENC_RIGHT: return WHEEL_RIGHT_RATE;
    case ENC_BOTH: return (WHEEL_LEFT_RATE + WHEEL_RIGHT_RATE) / 2;
    default: return 0;
    }
}
static int32_t count_of(const Master *m, double ticks)
{
    return (int32_t)(int64_t)((m->trig.dir < 0 ? -1 : 1) * floor(ticks));
}

/* Seconds between scheduled triggers, 0 when none are scheduled. */
static double trigger_interval(const Master *m)
{
    if (m->trig.triggerSource == SRC_TIMER) return m->trig.triggerCond / 1000.0;
    if (m->trig.triggerSource == SRC_WHEEL && encoder_rate(m) > 0) return m->trig.triggerCond / encoder_rate(m);
    return 0;
}

static int configured_traces(const Master *m)
{
    int n = 0;
    for (int r = 0; r < m->n_rows; r++)
        for (int c = 0; c < m->n_cols; c++) if (m->table[r][2 + c]) n++;
    return n;
}

/* Error 100+k for each table unit that is not one of the listed units. */
static void check_table_units(Master *m)
{
    uint32_t seen[MAX_ROWS];
    int n_seen = 0;
    for (int r = 0; r < m->n_rows; r++) {
        uint32_t addr = m->table[r][0];
        int k = 0;
        while (k < n_seen && seen[k] != addr) k++;
        if (k < n_seen) continue;
        seen[n_seen++] = addr;
        if (unit_index(m, addr) < 0) push_device_error(m, addr, m->table[r][1], ERROR_RX_UNIT_0 + (uint32_t)k, 0, 1);
    }
}

/* One trigger: a trace per configured cell, transmitter by transmitter, then its time stamp. */
static void trigger(Master *m, double utc)
{
    uint32_t pos = ++m->trace_count;
    for (int c = 0; c < m->n_cols; c++) {
        for (int r = 0; r < m->n_rows; r++) {
            uint32_t cell = m->table[r][2 + c];
            int u = unit_index(m, m->table[r][0]);
            if (!cell || u < 0) continue;
            TraceRec *t = calloc(1, sizeof *t);
            if (!t) return;
            int ch = (int)m->table[r][1];
            t->ipaddr = m->table[r][0]; t->channelId = cell; t->pos = pos; t->nSamples = m->trace.nSamples;
            t->unit = u; t->channel = ch; t->tx = c + 1; t->stacks = m->trace.nStacks; t->tx_off = m->tx_off;
            t->position = m->units[u].delay[c] * SAMPLES_PER_DELAY + m->units[u].clipped[c][ch - 1];
            push_trace(t);
        }
    }
    if (run_local_server && m->measuring) return; /* demo mode replays its own time stamps */
    double sec = floor(utc);
    long us = lround((utc - sec) * 1e6);
    if (us >= 1000000) { sec += 1; us -= 1000000; }
    int32_t stamp[4] = { (int32_t)pos, (int32_t)(int64_t)sec, (int32_t)(us / 1000), (int32_t)(us % 1000) };
    push_add(m, ELEMENT_TIME_STAMP, 4, stamp);
}

/* Makes the scheduled triggers that are due, as far as the trace queue has room. */
static void make_due_triggers(Master *m, double now)
{
    double iv = trigger_interval(m);
    int per_trigger = configured_traces(m);
    if (!m->measuring || iv <= 0 || per_trigger == 0) return;
    uint64_t due = (uint64_t)floor((now - m->sched_t0) / iv);
    while (m->sched_done < due && n_traces + per_trigger <= MAX_QUEUED_TRACES) {
        m->sched_done++;
        trigger(m, m->real_t0 + m->sched_done * iv);
    }
}

static void restart_schedule(Master *m)
{
    m->sched_t0 = now_mono();
    m->real_t0 = now_real();
    m->sched_done = 0;
}

/* Brings the batteries' charge up to now under the rate of the unit's state since the last
   time; called before that state (on, measuring, USB-C charging) changes. */
static void update_charge(Master *m, double now)
{
    double dt = m->connected && m->charge_t > 0 ? now - m->charge_t : 0;
    double rate = m->usb_charging ? USB_CHARGE : m->measuring ? -MEASURING_DRAIN : -IDLE_DRAIN;
    for (int i = 0; i < N_BATTERIES; i++) m->charge[i] = fmin(100, fmax(0, m->charge[i] + rate * dt));
    m->charge_t = now;
}
static int32_t level(const Master *m, int i) { return (int32_t)lround(m->charge[i]); }
static int32_t charging(const Master *m, int i) { return m->usb_charging && m->charge[i] < 100; }
static uint32_t battery_mv(const Master *m, int i) { return 12000u + (uint32_t)level(m, i) * 48u; }

static uint32_t supply_mv(const Master *m)
{
    uint32_t mv = 0;
    for (int i = 0; i < N_BATTERIES; i++)
        if (battery_mv(m, i) > mv) mv = battery_mv(m, i);
    return mv;
}

static void status_set(Master *m, double now)
{
    if (!m->sub.bitVector || !m->sub.rate || (now - m->last_status) * 1000 < m->sub.rate) return;
    m->last_status = now;
    int32_t left = count_of(m, wheel_ticks(m, 0, now)), right = count_of(m, wheel_ticks(m, 1, now));
    int32_t wheel[1] = { m->encoder_mode == NONE16 ? 0 : count_of(m, encoder_ticks(m, now)) };
    int32_t dual[3] = { left, right, m->time_lock_antenna != NONE16 };
    push_add(m, ELEMENT_WHEEL, 1, wheel);
    push_add(m, ELEMENT_DUAL_WHEEL, 3, dual);
    for (int pair = 1; pair <= 2; pair++) {
        int32_t charger[5] = { pair, 0, 0, 0, 0 };
        for (int i = 0; i < N_BATTERIES; i++) {
            int slot = batteries[i].id - (pair == 1 ? 1 : 3);
            if (slot == 0 || slot == 1) { charger[1 + slot] = 1; charger[3 + slot] = charging(m, i); }
        }
        push_add(m, ELEMENT_CHARGER, 5, charger);
    }
    for (int i = 0; i < N_BATTERIES; i++) {
        int32_t temperature[2] = { batteries[i].id, batteries[i].temperature };
        int32_t voltage[2] = { batteries[i].id, (int32_t)battery_mv(m, i) };
        int32_t charge[2] = { batteries[i].id, level(m, i) };
        push_add(m, ELEMENT_BATTERY_TEMPERATURE, 2, temperature);
        push_add(m, ELEMENT_BATTERY_VOLTAGE, 2, voltage);
        push_add(m, ELEMENT_BATTERY_SOC, 2, charge);
    }
    int32_t supply[1] = { (int32_t)supply_mv(m) };
    push_add(m, ELEMENT_SUPPLY, 1, supply);
}

static void check_battery(Master *m)
{
    int low = m->power.nPowerState == 1 && supply_mv(m) < m->power.nBatteryLevel;
    if (low && !m->battery_low) push_device_error(m, m->addr, 0, ERROR_BATTERY_LOW, supply_mv(m), 2);
    m->battery_low = low;
}

/* ---- synthetic radar traces ---- */

static uint32_t mix(uint32_t x)
{
    x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16;
    return x;
}

/* A positive main lobe with a smaller negative one after it. */
static double pulse(double x) { return exp(-x * x) - 0.6 * exp(-(x - 1.8) * (x - 1.8) / 1.44); }

static void synthesize(const TraceRec *t, int32_t *out32, uint8_t *out8)
{
    double n = t->nSamples;
    double first = SAMPLES_PER_DELAY * DEFAULT_DELAY + 40 + ((t->unit * 2 + t->channel - 1) * 5 + (t->tx - 1) * 3) % 17
                   - t->position;
    double layer = first + n * (0.40 + 0.05 * sin(t->pos / 120.0 + t->tx * 0.3));
    double apex = n * 0.22, offset = 1.5 * (fmod(t->pos, 300.0) - 150.0), spread;
    double target = first + sqrt(apex * apex + offset * offset);
    spread = apex / (target - first);
    double noise = 2.0e7 / sqrt(t->stacks > 0 ? t->stacks : 1);
    for (uint32_t i = 0; i < t->nSamples; i++) {
        double v = 0;
        if (!t->tx_off) {
            double depth = i > first ? i - first : 0;
            double attenuation = exp(-depth / (n * 0.6));
            v += 1.5e9 * pulse((i - first) / 3.0);
            v += 4.0e8 * attenuation * pulse((i - layer) / 4.0);
            v += 3.0e8 * attenuation * spread * spread * pulse((i - target) / 3.0);
        }
        uint32_t h = mix(t->pos * 2654435761u ^ mix(t->channelId * 40503u + i));
        v += noise * (h / 4294967295.0 * 2 - 1);
        if (v > 2147483647.0) v = 2147483647.0;
        if (v < -2147483648.0) v = -2147483648.0;
        int32_t s = (int32_t)v;
        if (out32) out32[i] = s;
        if (out8) out8[i] = (uint8_t)((s >> 24) + 128);
    }
}

/* ---- library ---- */

EXPORT int InitMiraCom(const char *LogPath, int runLocalServer)
{
    ENTER;
    if (initialized) return leave(ERROR_INIT_MIRACOM_RUNNING);
    if (LogPath && *LogPath) {
        struct stat st;
        char path[4096];
        if (stat(LogPath, &st) == 0 && S_ISDIR(st.st_mode)) snprintf(path, sizeof path, "%s/miracomlib.log", LogPath);
        else snprintf(path, sizeof path, "%s", LogPath);
        log_file = fopen(path, "a");
        if (!log_file) return leave(ERROR_INIT_MIRACOM);
    }
    run_local_server = runLocalServer;
    initialized = 1;
    log_line("InitMiraCom (local server %d)", run_local_server);
    return leave(NO_ERROR);
}

EXPORT int CleanupMiraCom(void)
{
    ENTER;
    if (!initialized) return leave(ERROR_INIT_MIRACOM);
    while (masters) { Master *m = masters; masters = m->next; free(m); }
    while (receivers) { Receiver *r = receivers; receivers = r->next; free(r); }
    clear_queues();
    log_line("CleanupMiraCom");
    if (log_file) fclose(log_file);
    log_file = NULL;
    initialized = 0;
    return leave(NO_ERROR);
}

EXPORT int LastError(void) { ENTER; int rc = last_error; pthread_mutex_unlock(&lock); return rc; }

EXPORT int GetLibVersion(void) { return 0x00010000; }

/* ---- master ---- */

EXPORT void *CreateMiraMaster(const char *ip, uint16_t portnr)
{
    ENTER;
    struct in_addr a;
    if (!initialized) { leave(ERROR_INIT_MIRACOM); return NULL; }
    if (!ip || inet_pton(AF_INET, ip, &a) != 1 || portnr == 0) { leave(ERROR_INVALID_ARG); return NULL; }
    Master *m = calloc(1, sizeof *m);
    if (!m) { leave(ERROR_INVALID_ARG); return NULL; }
    m->addr = a.s_addr;
    m->port = portnr;
    volatile_defaults(m);
    persistent_defaults(m);
    for (int i = 0; i < N_BATTERIES; i++) m->charge[i] = batteries[i].charge;
    m->next = masters;
    masters = m;
    log_line("CreateMiraMaster %s:%u", ip, portnr);
    leave(NO_ERROR);
    return m;
}

EXPORT int DestroyMiraMaster(void *master)
{
    ENTER;
    if (!initialized) return leave(ERROR_INIT_MIRACOM);
    for (Master **p = &masters; *p; p = &(*p)->next) {
        if (*p == master) { Master *m = *p; *p = m->next; free(m); return leave(NO_ERROR); }
    }
    return leave(NET_ERR_NOT_CREATED);
}

/* Looks master up; with need_connected, also requires MiraMasterConnect. */
static int get_master(void *h, Master **out, int need_connected)
{
    if (!initialized) return ERROR_INIT_MIRACOM;
    Master *m = find_master(h);
    if (!m) return NET_ERR_NOT_CREATED;
    if (need_connected && !m->connected) return NET_ERR_NOT_CONNECTED;
    *out = m;
    return NO_ERROR;
}
#define MASTER(h, connected) Master *m = NULL; ENTER; { int rc_ = get_master(h, &m, connected); if (rc_) return leave(rc_); }
#define ARG(ok) do { if (!(ok)) return leave(ERROR_INVALID_ARG); } while (0)

EXPORT int MiraMasterConnect(void *master)
{
    MASTER(master, 0);
    if (!m->connected) {
        update_charge(m, now_mono());
        m->connected = 1;
        if (m->t_on == 0) m->t_on = now_mono();
        m->last_status = 0;
        log_line("MiraMasterConnect 0x%08x", m->addr);
    }
    return leave(NO_ERROR);
}

EXPORT int MiraMasterReConnectDuringMeasurement(void *master, uint32_t *response)
{
    MASTER(master, 0);
    ARG(response);
    update_charge(m, now_mono());
    m->connected = 1;
    if (m->t_on == 0) m->t_on = now_mono();
    *response = (uint32_t)m->measuring;
    return leave(NO_ERROR);
}

EXPORT int Discover(void *master) { MASTER(master, 1); return leave(NO_ERROR); }

EXPORT int ReceiverList(void *master, CReceiverAddr *list, int *size)
{
    MASTER(master, 1);
    ARG(size && *size >= 0 && (list || *size == 0));
    int n = *size < N_UNITS ? *size : N_UNITS;
    for (int i = 0; i < n; i++) { list[i].addr = m->units[i].addr; list[i].nChannels = UNIT_CHANNELS; }
    *size = n;
    return leave(n < N_UNITS ? WARNING_PENDING_DATA : NO_ERROR);
}

EXPORT int SetChannels(void *master, uint32_t channels, uint32_t *nrOfChannels)
{
    MASTER(master, 1);
    ARG(nrOfChannels);
    m->channels = channels;
    *nrOfChannels = (uint32_t)__builtin_popcount(channels);
    return leave(NO_ERROR);
}

EXPORT int GetChannels(void *master, uint32_t *nrOfChannels)
{
    MASTER(master, 1);
    ARG(nrOfChannels);
    *nrOfChannels = (uint32_t)__builtin_popcount(m->channels);
    return leave(NO_ERROR);
}

/* rows: nRows rows of nCols + 2 values: unit address, unit channel (1 or 2), then one cell per
   transmitter, 0 or the channel id its traces carry. */
EXPORT int SendShootingTable(void *master, int nRows, int nCols, uint32_t *rows)
{
    MASTER(master, 1);
    ARG(nRows >= 0 && nRows <= MAX_ROWS && nCols >= 0 && nCols <= MAX_TX && (rows || nRows == 0));
    uint32_t units[MAX_ROWS];
    int n_units = 0;
    for (int r = 0; r < nRows; r++) {
        const uint32_t *row = rows + (size_t)r * (size_t)(nCols + 2);
        ARG(row[1] >= 1 && row[1] <= UNIT_CHANNELS);
        for (int q = 0; q < r; q++) {
            const uint32_t *other = rows + (size_t)q * (size_t)(nCols + 2);
            ARG(other[0] != row[0] || other[1] != row[1]);
        }
        int k = 0;
        while (k < n_units && units[k] != row[0]) k++;
        if (k == n_units) units[n_units++] = row[0];
    }
    ARG(n_units <= N_UNITS);
    for (int r = 0; r < nRows; r++)
        memcpy(m->table[r], rows + (size_t)r * (size_t)(nCols + 2), (size_t)(nCols + 2) * sizeof *rows);
    m->n_rows = nRows;
    m->n_cols = nCols;
    m->tx_off = 0;
    log_line("SendShootingTable %d rows, %d transmitters, %d traces a trigger", nRows, nCols, configured_traces(m));
    return leave(NO_ERROR);
}

EXPORT int FinalizeSettings(void *master)
{
    MASTER(master, 1);
    log_line("FinalizeSettings");
    return leave(NO_ERROR);
}

EXPORT int StartMeasurement(void *master, uint32_t *response)
{
    MASTER(master, 1);
    ARG(response && configured_traces(m) > 0);
    update_charge(m, now_mono());
    m->measuring = 1;
    m->trace_count = 0;
    restart_schedule(m);
    check_table_units(m);
    *response = 0;
    log_line("StartMeasurement");
    return leave(NO_ERROR);
}

EXPORT int StopMeasurement(void *master, uint32_t *response)
{
    MASTER(master, 1);
    ARG(response);
    if (m->measuring) {
        make_due_triggers(m, now_mono());
        update_charge(m, now_mono());
        m->measuring = 0;
        log_line("StopMeasurement after %u traces", m->trace_count);
    }
    *response = 0;
    return leave(NO_ERROR);
}

EXPORT int GetTrace(void *master, uint32_t *response)
{
    MASTER(master, 1);
    ARG(response && configured_traces(m) > 0);
    if (!m->measuring) m->trace_count = 0;
    check_table_units(m);
    trigger(m, now_real());
    *response = 0;
    return leave(NO_ERROR);
}

/* response bits: 1 connected, 2 measuring, 4 transmitters off, 8 GPS time-locked. */
EXPORT int GetStatus(void *master, uint32_t *response, uint32_t *errCode)
{
    MASTER(master, 1);
    ARG(response && errCode);
    *response = 1u | (m->measuring ? 2u : 0) | (m->tx_off ? 4u : 0) | (m->time_lock_antenna != NONE16 ? 8u : 0);
    *errCode = m->last_error_code;
    return leave(NO_ERROR);
}

/* Hands over (and forgets) the unit's error codes; len: the array's size in, the count out. */
EXPORT int GetError(void *master, uint8_t *errorList, uint8_t *len)
{
    MASTER(master, 1);
    ARG(len && (errorList || *len == 0));
    int n = m->n_errors < *len ? m->n_errors : *len;
    memcpy(errorList, m->errors, (size_t)n);
    memmove(m->errors, m->errors + n, (size_t)(m->n_errors - n));
    m->n_errors -= n;
    *len = (uint8_t)n;
    return leave(m->n_errors ? WARNING_PENDING_DATA : NO_ERROR);
}

EXPORT int WriteParam(void *master, uint32_t paramArea, uint32_t *response)
{
    MASTER(master, 1);
    ARG(response);
    log_line("WriteParam area %u", paramArea);
    *response = 0;
    return leave(NO_ERROR);
}

/* Every self test of the simulated unit passes (response 0). */
EXPORT int RunTest(void *master, uint32_t paramArea, uint32_t *response)
{
    MASTER(master, 1);
    ARG(response);
    log_line("RunTest area %u", paramArea);
    *response = 0;
    return leave(NO_ERROR);
}

/* Restarts the unit: stops a measurement and brings back the settings it does not keep
   (trace, trigger, subscription, shooting table, channels, ADC mode, errors). */
EXPORT int Reset(void *master, uint32_t reset)
{
    MASTER(master, 1);
    update_charge(m, now_mono());
    volatile_defaults(m);
    log_line("Reset %u", reset);
    return leave(NO_ERROR);
}

EXPORT int SetADCMode(void *master, uint32_t mode)
{
    MASTER(master, 1);
    m->adc_mode = mode;
    return leave(NO_ERROR);
}

EXPORT int SetAcqSwIpAddr(void *master, uint32_t addr, uint16_t port)
{
    MASTER(master, 1);
    m->acq_addr = addr;
    m->acq_port = port;
    return leave(NO_ERROR);
}

EXPORT int SetMiraControllerIp(void *master, uint32_t addr, uint32_t *response)
{
    MASTER(master, 1);
    ARG(response);
    m->controller_addr = addr;
    *response = 0;
    return leave(NO_ERROR);
}

EXPORT int SwitchOffTx(void *master)
{
    MASTER(master, 1);
    m->tx_off = 1;
    log_line("SwitchOffTx");
    return leave(NO_ERROR);
}

EXPORT int SetUSBChargingEnabled(void *master, int enable, uint32_t *response)
{
    MASTER(master, 1);
    ARG(response);
    update_charge(m, now_mono());
    m->usb_charging = enable != 0;
    *response = m->usb_charging;
    return leave(NO_ERROR);
}

EXPORT int GetUSBChargingEnabled(void *master, uint16_t *response)
{
    MASTER(master, 1);
    ARG(response);
    *response = (uint16_t)m->usb_charging;
    return leave(NO_ERROR);
}

EXPORT int GetMiraVersion(void *master, int type, uint32_t *out_ver)
{
    MASTER(master, 1);
    ARG(out_ver && type >= 0 && type < VERSION_TYPES);
    *out_ver = m->version[type];
    return leave(NO_ERROR);
}

EXPORT int SetMiraVersionInfo(void *master, int type, uint32_t *out_ver)
{
    MASTER(master, 1);
    ARG(out_ver && type >= 0 && type < VERSION_TYPES);
    m->version[type] = *out_ver;
    return leave(NO_ERROR);
}

/* Takes an image file (readable, not empty) for target 0 (FPGA) or 1 (MCU); the version of the
   upgraded part then counts one up. */
static int upgrade(uint32_t *version, const char *path, int target)
{
    struct stat st;
    if ((target != TARGET_FPGA && target != TARGET_MCU) || !path || stat(path, &st) != 0
        || !S_ISREG(st.st_mode) || st.st_size == 0)
        return ERROR_INVALID_ARG;
    FILE *f = fopen(path, "rb");
    if (!f) return ERROR_INVALID_ARG;
    fclose(f);
    version[target == TARGET_MCU ? 0 : 1]++;
    log_line("upgrade %s with %s (%ld bytes)", target == TARGET_MCU ? "MCU" : "FPGA", path, (long)st.st_size);
    return NO_ERROR;
}

EXPORT int UpgradeVersion(void *master, const char *path, int target)
{
    MASTER(master, 1);
    ARG(!m->measuring);
    return leave(upgrade(m->version, path, target));
}

EXPORT int GetMasterTraceProperty(void *master, CTraceProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    *p = m->trace;
    return leave(NO_ERROR);
}

/* Queued traces of m's units with another sample count would overrun the caller's buffers. */
static void drop_traces(const Master *m, uint32_t nSamples)
{
    TraceRec **link = &trace_head;
    trace_tail = NULL;
    while (*link) {
        TraceRec *t = *link;
        if (t->nSamples != nSamples && unit_index(m, t->ipaddr) >= 0) {
            *link = t->next;
            free(t);
            n_traces--;
        } else {
            trace_tail = t;
            link = &t->next;
        }
    }
}

EXPORT int SetMasterTraceProperty(void *master, CTraceProperty *p)
{
    MASTER(master, 1);
    ARG(p && p->nSamples >= 1 && p->nSamples <= MAX_SAMPLES && p->nStacks >= 1 && p->nRuns >= 1);
    if (p->nSamples != m->trace.nSamples) drop_traces(m, p->nSamples);
    m->trace = *p;
    return leave(NO_ERROR);
}

EXPORT int GetSubscription(void *master, CSubscriptionProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    *p = m->sub;
    return leave(NO_ERROR);
}

/* op 0 sets the bits, 1 adds them, 2 removes them; rate (ms between status sets) is taken as given. */
EXPORT int SetSubscription(void *master, CSubscriptionProperty *p)
{
    MASTER(master, 1);
    ARG(p && p->op <= 2);
    if (p->op == 0) m->sub.bitVector = p->bitVector;
    else if (p->op == 1) m->sub.bitVector |= p->bitVector;
    else m->sub.bitVector &= ~p->bitVector;
    m->sub.op = p->op;
    m->sub.rate = p->rate;
    m->last_status = 0;
    return leave(NO_ERROR);
}

EXPORT int GetAntennaProperty(void *master, CAntennaProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    *p = m->antenna;
    return leave(NO_ERROR);
}
EXPORT int SetAntennaProperty(void *master, CAntennaProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    m->antenna = *p;
    return leave(NO_ERROR);
}

EXPORT int GetMasterTriggerProperty(void *master, CTriggerProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    *p = m->trig;
    return leave(NO_ERROR);
}

/* triggerSource 1 command, 2 timer (triggerCond ms), 3 wheel (triggerCond ticks); dir 1 or -1.
   During a measurement the due triggers are made first, then the new schedule starts. */
EXPORT int SetMasterTriggerProperty(void *master, CTriggerProperty *p)
{
    MASTER(master, 1);
    ARG(p && p->triggerSource >= SRC_COMMAND && p->triggerSource <= SRC_WHEEL && (p->dir == 1 || p->dir == -1));
    ARG(p->triggerSource == SRC_COMMAND || p->triggerCond > 0);
    if (m->measuring) make_due_triggers(m, now_mono());
    m->trig = *p;
    if (m->measuring) restart_schedule(m);
    return leave(NO_ERROR);
}

/* wheelPosition counts the chosen encoder's ticks on from the value last set, up for
   wheelIntDir 0 and down for 1. */
EXPORT int GetWheelProperty(void *master, CWheelProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    *p = m->wheel;
    int64_t moved = (int64_t)floor(encoder_ticks(m, now_mono()) - m->wheel_ticks0);
    p->wheelPosition = (uint32_t)((int64_t)m->wheel.wheelPosition + (m->wheel.wheelIntDir ? -moved : moved));
    return leave(NO_ERROR);
}

EXPORT int SetWheelProperty(void *master, CWheelProperty *p)
{
    MASTER(master, 1);
    ARG(p && p->wheelIntDir <= 1 && p->wheelTrigPulse <= 1);
    m->wheel = *p;
    m->wheel_ticks0 = encoder_ticks(m, now_mono());
    return leave(NO_ERROR);
}

EXPORT int GetEncoderPosition(void *master, int32_t *position)
{
    MASTER(master, 1);
    ARG(position);
    *position = m->encoder_mode == NONE16 ? 0 : count_of(m, encoder_ticks(m, now_mono()));
    return leave(NO_ERROR);
}

/* Modes 0 both wheels, 1 left, 2 right, 0xFFFF or 0xFFFFFFFF none; response: the mode now set. */
EXPORT int SetWheelEncoderMode(void *master, uint16_t *response, uint32_t encoderMode)
{
    MASTER(master, 1);
    ARG(response && (encoderMode <= ENC_RIGHT || encoderMode == NONE16 || encoderMode == 0xFFFFFFFFu));
    double now = now_mono();
    double position_ticks = encoder_ticks(m, now) - m->wheel_ticks0;
    if (m->measuring) make_due_triggers(m, now);
    m->encoder_mode = (uint16_t)encoderMode;
    m->wheel_ticks0 = encoder_ticks(m, now) - position_ticks;
    if (m->measuring) restart_schedule(m);
    *response = m->encoder_mode;
    return leave(NO_ERROR);
}

EXPORT int GetWheelEncoderMode(void *master, uint16_t *response)
{
    MASTER(master, 1);
    ARG(response);
    *response = m->encoder_mode;
    return leave(NO_ERROR);
}

/* Antennas 0 internal, 1 external, 0xFFFF or 0xFFFFFFFF none; response: the antenna now set. */
EXPORT int SetGpsAntennaForTimeLock(void *master, uint16_t *response, uint32_t encoderMode)
{
    MASTER(master, 1);
    ARG(response && (encoderMode <= 1 || encoderMode == NONE16 || encoderMode == 0xFFFFFFFFu));
    m->time_lock_antenna = (uint16_t)encoderMode;
    *response = m->time_lock_antenna;
    return leave(NO_ERROR);
}

EXPORT int GetGpsAntennaForTimeLock(void *master, uint16_t *response)
{
    MASTER(master, 1);
    ARG(response);
    *response = m->time_lock_antenna;
    return leave(NO_ERROR);
}

/* The unit's GPS locks its time through whichever antenna is chosen; with none it stays unlocked. */
EXPORT int GetGpsLockStatus(void *master, uint16_t *out_ver)
{
    MASTER(master, 1);
    ARG(out_ver);
    *out_ver = m->time_lock_antenna != NONE16;
    return leave(NO_ERROR);
}

EXPORT int GetInitialBatteryState(void *master, CBatteryState *initialBatteryState, uint32_t *nrOfBatteries)
{
    MASTER(master, 1);
    ARG(nrOfBatteries && (initialBatteryState || *nrOfBatteries == 0));
    uint32_t n = *nrOfBatteries < (uint32_t)N_BATTERIES ? *nrOfBatteries : (uint32_t)N_BATTERIES;
    update_charge(m, now_mono());
    for (uint32_t i = 0; i < n; i++)
        initialBatteryState[i] = (CBatteryState){ batteries[i].id, (uint8_t)level(m, i), (uint8_t)charging(m, i) };
    *nrOfBatteries = n;
    return leave(n < (uint32_t)N_BATTERIES ? WARNING_PENDING_DATA : NO_ERROR);
}

EXPORT int GetPowerProperty(void *master, CPowerProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    *p = m->power;
    return leave(NO_ERROR);
}

/* nPowerState 1 (off at the nBatteryLevel mV cut-off) or 3 (always on) is kept; 0 switches the
   unit off at once (the levels are kept, the mode stays, the connection ends). */
EXPORT int SetPowerProperty(void *master, CPowerProperty *p)
{
    MASTER(master, 1);
    ARG(p && (p->nPowerState == 0 || p->nPowerState == 1 || p->nPowerState == 3) && p->nBatteryLevel < p->nPowerLevel);
    m->power.nBatteryLevel = p->nBatteryLevel;
    m->power.nPowerLevel = p->nPowerLevel;
    if (p->nPowerState == 0) {
        if (m->measuring) make_due_triggers(m, now_mono());
        update_charge(m, now_mono());
        m->measuring = 0;
        m->connected = 0;
        log_line("power off");
    } else {
        m->power.nPowerState = p->nPowerState;
        check_battery(m);
    }
    return leave(NO_ERROR);
}

EXPORT int GetAntennaProductProperty(void *master, CAntennaProductProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    *p = m->product;
    return leave(NO_ERROR);
}
EXPORT int SetAntennaProductProperty(void *master, CAntennaProductProperty *p)
{
    MASTER(master, 1);
    ARG(p);
    m->product = *p;
    return leave(NO_ERROR);
}

EXPORT int GetDelayAdjustmentValue(void *master, uint32_t *delayValue)
{
    MASTER(master, 1);
    ARG(delayValue);
    *delayValue = m->delay_adjustment;
    return leave(NO_ERROR);
}

EXPORT int SetDelayAdjustmentValue(void *master, uint32_t delayValue)
{
    MASTER(master, 1);
    ARG(delayValue <= MAX_DELAY_ADJUSTMENT);
    m->delay_adjustment = delayValue;
    return leave(NO_ERROR);
}

/* ---- receivers ---- */

EXPORT void *CreateMiraReceiver(const char *ip, uint16_t portnr)
{
    ENTER;
    struct in_addr a;
    if (!initialized) { leave(ERROR_INIT_MIRACOM); return NULL; }
    if (!ip || inet_pton(AF_INET, ip, &a) != 1 || portnr == 0) { leave(ERROR_INVALID_ARG); return NULL; }
    Receiver *r = calloc(1, sizeof *r);
    if (!r) { leave(ERROR_INVALID_ARG); return NULL; }
    r->addr = a.s_addr;
    r->port = portnr;
    r->next = receivers;
    receivers = r;
    leave(NO_ERROR);
    return r;
}

EXPORT int DestroyMiraReceiver(void *receiver)
{
    ENTER;
    if (!initialized) return leave(ERROR_INIT_MIRACOM);
    for (Receiver **p = &receivers; *p; p = &(*p)->next) {
        if (*p == receiver) { Receiver *r = *p; *p = r->next; free(r); return leave(NO_ERROR); }
    }
    return leave(NET_ERR_NOT_CREATED);
}

/* Looks receiver up and finds the unit at its address. */
#define RECEIVER(h) Receiver *r = NULL; Unit *u = NULL; ENTER; \
    if (!initialized) return leave(ERROR_INIT_MIRACOM); \
    if (!(r = find_receiver(h))) return leave(NET_ERR_NOT_CREATED); \
    if (!(u = reachable_unit(r->addr))) return leave(NET_NO_ANSWER);

EXPORT int MiraReceiverConnect(void *receiver)
{
    RECEIVER(receiver);
    (void)u;
    r->connected = 1;
    return leave(NO_ERROR);
}

EXPORT int GetMiraReceiverVersion(void *receiver, int type, uint32_t *out_ver)
{
    RECEIVER(receiver);
    ARG(out_ver && type >= 0 && type < VERSION_TYPES);
    *out_ver = u->version[type];
    return leave(NO_ERROR);
}

EXPORT int SetMiraReceiverVersionInfo(void *receiver, int type, uint32_t *out_ver)
{
    RECEIVER(receiver);
    ARG(out_ver && type >= 0 && type < VERSION_TYPES);
    u->version[type] = *out_ver;
    return leave(NO_ERROR);
}

EXPORT int UpgradeReceiverVersion(void *receiver, const char *path, int target)
{
    RECEIVER(receiver);
    return leave(upgrade(u->version, path, target));
}

/* Signal position per transmitter (txNo 1..16): delay in steps of 32 samples plus a fine shift
   of 0..31 samples per unit channel (csch1, csch2). The tuples' txNo pick the transmitters. */
EXPORT int GetReceiverSignalProperty(void *receiver, uint32_t noOfTuples, CDelayPeriod *delayperiod,
                                     ClippedSamples *clippedSamples)
{
    RECEIVER(receiver);
    ARG(noOfTuples <= MAX_TX && (noOfTuples == 0 || (delayperiod && clippedSamples)));
    for (uint32_t i = 0; i < noOfTuples; i++) ARG(delayperiod[i].txNo >= 1 && delayperiod[i].txNo <= MAX_TX);
    for (uint32_t i = 0; i < noOfTuples; i++) {
        int t = delayperiod[i].txNo - 1;
        delayperiod[i].delayValue = u->delay[t];
        clippedSamples[i] = (ClippedSamples){ delayperiod[i].txNo, u->clipped[t][0], u->clipped[t][1] };
    }
    return leave(NO_ERROR);
}

EXPORT int SetReceiverSignalProperty(void *receiver, uint32_t noOfTuples, CDelayPeriod *delayperiod,
                                     ClippedSamples *clippedSamples)
{
    RECEIVER(receiver);
    ARG(noOfTuples <= MAX_TX && (noOfTuples == 0 || (delayperiod && clippedSamples)));
    for (uint32_t i = 0; i < noOfTuples; i++)
        ARG(delayperiod[i].txNo >= 1 && delayperiod[i].txNo <= MAX_TX && clippedSamples[i].txNo == delayperiod[i].txNo
            && clippedSamples[i].csch1 < SAMPLES_PER_DELAY && clippedSamples[i].csch2 < SAMPLES_PER_DELAY);
    for (uint32_t i = 0; i < noOfTuples; i++) {
        int t = delayperiod[i].txNo - 1;
        u->delay[t] = delayperiod[i].delayValue;
        u->clipped[t][0] = clippedSamples[i].csch1;
        u->clipped[t][1] = clippedSamples[i].csch2;
    }
    return leave(NO_ERROR);
}

/* Brings the unit's signal positions back to delay 7 with no fine shift. */
EXPORT int ResetReceiver(void *receiver, uint32_t reset)
{
    RECEIVER(receiver);
    unit_signal_defaults(u);
    log_line("ResetReceiver 0x%08x (%u)", r->addr, reset);
    return leave(NO_ERROR);
}

/* ---- data collection ---- */

EXPORT int CollectPoll(void)
{
    pthread_mutex_lock(&lock);
    if (initialized) {
        double now = now_mono();
        for (Master *m = masters; m; m = m->next) {
            if (!m->connected) continue;
            update_charge(m, now);
            make_due_triggers(m, now);
            status_set(m, now);
            check_battery(m);
        }
    }
    int flags = (trace_head ? POLL_TRACEDATA : 0) | (add_head ? POLL_ADDDATA : 0) | (err_head ? POLL_ERROR : 0);
    pthread_mutex_unlock(&lock);
    return flags;
}

/* traceData must hold the trace property's nSamples values. */
static int read_trace(CTraceDataRecord *hdr, int32_t *out32, uint8_t *out8)
{
    pthread_mutex_lock(&lock);
    if (!trace_head) { pthread_mutex_unlock(&lock); return DATA_EMPTY; }
    if (!hdr || (!out32 && !out8)) { pthread_mutex_unlock(&lock); return ERROR_INVALID_ARG; }
    TraceRec *t = trace_head;
    trace_head = t->next;
    if (!trace_head) trace_tail = NULL;
    n_traces--;
    pthread_mutex_unlock(&lock);
    hdr->ipaddr = t->ipaddr; hdr->channelId = t->channelId; hdr->pos = t->pos; hdr->nSamples = t->nSamples;
    hdr->pData = out32 ? (void *)out32 : (void *)out8;
    synthesize(t, out32, out8);
    free(t);
    return DATACOLLECT_OK;
}

EXPORT int CollectReadTraceData32(CTraceDataRecord *hdr, int32_t *traceData)
{
    return read_trace(hdr, traceData, NULL);
}
EXPORT int CollectReadTraceData8(CTraceDataRecord *hdr, uint8_t *traceData)
{
    return read_trace(hdr, NULL, traceData);
}

/* data must hold 5 values (the most any record has). */
EXPORT int CollectReadAddData(CAddDataRecord *hdr, int32_t *data)
{
    pthread_mutex_lock(&lock);
    if (!add_head) { pthread_mutex_unlock(&lock); return DATA_EMPTY; }
    if (!hdr || !data) { pthread_mutex_unlock(&lock); return ERROR_INVALID_ARG; }
    AddRec *r = add_head;
    add_head = r->next;
    if (!add_head) add_tail = NULL;
    n_adds--;
    pthread_mutex_unlock(&lock);
    *hdr = r->hdr;
    memcpy(data, r->data, r->hdr.nElements * sizeof *data);
    free(r);
    return DATACOLLECT_OK;
}

EXPORT int CollectReadError(CCollectErrorMsg *errmsg)
{
    pthread_mutex_lock(&lock);
    if (!err_head) { pthread_mutex_unlock(&lock); return DATA_EMPTY; }
    if (!errmsg) { pthread_mutex_unlock(&lock); return ERROR_INVALID_ARG; }
    ErrRec *r = err_head;
    err_head = r->next;
    if (!err_head) err_tail = NULL;
    n_errs--;
    pthread_mutex_unlock(&lock);
    *errmsg = r->msg;
    free(r);
    return DATACOLLECT_OK;
}
