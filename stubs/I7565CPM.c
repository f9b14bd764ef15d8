/* Stand-in for ICP DAS's I7565CPM.dll, the I-7565-CPM USB/CANopen master module and its CAN bus, so
   that I7565CPM_Net runs where none of them exists. Plain and synchronous, all in memory; built with gcc
   into libI7565CPM.dll.so. Each COM port opened by InitMaster is one module; all open ports share one bus,
   where every node id not in a port's own list answers as a simulated slave with its own dictionary.
   Conventions: Mode 1 = master, 0 = slave; RxTx 0 = RxPDO, 1 = TxPDO; NodeList is 16 bytes, bit n%8 of
   byte n/8 for node n; NMT states 0x05 operational, 0x04 stopped, 0x7F pre-operational. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef uint8_t u8;
typedef uint16_t u16;
typedef uint32_t u32;

#define NO 512
#define PORT Port *p = &pt[c]; if (!p->open) return 7;
#define NODE PORT if (n < 1 || n > 127 || !p->ls[n]) return 9;

typedef struct { u8 n, sb, len, d[64]; u16 ix; } Obj;
typedef struct { u8 open, node, mode, ls[128], st[128]; } Port;

static Port pt[256];
static Obj od[NO];
static u32 tmo[256];

static Obj *obj(u8 n, u16 ix, u8 sb)
{
    for (int i = 0; i < NO; i++)
        if (od[i].n == n && od[i].ix == ix && od[i].sb == sb) return &od[i];
    return 0;
}

static u16 put(u8 n, u16 ix, u8 sb, u8 len, const u8 *d)
{
    Obj *o = obj(n, ix, sb);
    if (!o && !(o = obj(0, 0, 0))) return 16;
    o->n = n; o->ix = ix; o->sb = sb; o->len = len; memcpy(o->d, d, len);
    return 0;
}

u16 I7565CPM_GetVersion(void) { return 0x0100; }

u16 I7565CPM_GetFirmwareVersion(u8 c, u16 *v, u8 bm) { PORT *v = 0x0100; return 0; }

u16 I7565CPM_GetCANStatus(u8 c, u8 *s) { PORT *s = 0; return 0; }

void I7565CPM_SetFunctionTimeout(u8 c, u32 t) { tmo[c] = t; }

u16 I7565CPM_InitMaster(u8 c, u8 n, u8 baud, u8 bm)
{
    if (pt[c].open) return 6;
    if (baud > 7 || n > 127) return 5;
    memset(&pt[c], 0, sizeof pt[c]);
    pt[c].open = 1; pt[c].node = n; pt[c].mode = 1;
    return 0;
}

u16 I7565CPM_ShutdownMaster(u8 c) { PORT memset(p, 0, sizeof *p); return 0; }

u16 I7565CPM_MasterSendBootupMsg(u8 c, u8 bm) { PORT return 0; }

u16 I7565CPM_SetMasterMode(u8 c, u8 m, u8 bm) { PORT p->mode = m; return 0; }

u16 I7565CPM_GetMasterMode(u8 c, u8 *m, u8 bm) { PORT *m = p->mode; return 0; }

u16 I7565CPM_AddNode(u8 c, u8 n, u8 mode, u16 dt, u16 rt, u8 bm)
{
    PORT
    if (n < 1 || n > 127 || n == p->node) return 9;
    if (p->ls[n]) return 10;
    p->ls[n] = 1;
    p->st[n] = mode == 2 ? 0x7F : 0x05;
    return 0;
}

u16 I7565CPM_EDS_Load(u8 c, u8 n, const char *f, u16 dt, u16 rt, u8 bm)
{
    char l[256];
    int ok = 0;
    FILE *h = fopen(f, "r");
    if (!h) return 50;
    while (!ok && fgets(l, sizeof l, h)) ok = strncmp(l, "[DeviceInfo]", 12) == 0;
    fclose(h);
    return ok ? I7565CPM_AddNode(c, n, 1, dt, rt, bm) : 51;
}

u16 I7565CPM_ScanNode(u8 c, u8 s, u8 e, u8 *l, u8 bm)
{
    PORT
    if (s < 1 || e > 127 || s > e) return 9;
    memset(l, 0, 16);
    for (int n = s; n <= e; n++)
        if (n != p->node) l[n / 8] |= 1 << n % 8;
    return 0;
}

u16 I7565CPM_GetNodeList(u8 c, u8 *l, u8 bm)
{
    PORT
    memset(l, 0, 16);
    for (int n = 1; n < 128; n++)
        if (p->ls[n]) l[n / 8] |= 1 << n % 8;
    return 0;
}

u16 I7565CPM_RemoveNode(u8 c, u8 n, u8 bm) { NODE p->ls[n] = 0; return 0; }

u16 I7565CPM_RemoveAndResetNode(u8 c, u8 n, u8 bm)
{
    u16 r = I7565CPM_RemoveNode(c, n, bm);
    for (int i = 0; !r && i < NO; i++)
        if (od[i].n == n) memset(&od[i], 0, sizeof od[i]);
    return r;
}

u16 I7565CPM_NMTChangeState(u8 c, u8 n, u8 s, u8 bm)
{
    NODE
    if (s == 1) p->st[n] = 0x05;
    else if (s == 2) p->st[n] = 0x04;
    else if (s >= 0x80 && s <= 0x82) p->st[n] = 0x7F;
    else return 18;
    return 0;
}

u16 I7565CPM_NMTGetState(u8 c, u8 n, u8 *s, u8 bm) { NODE *s = p->st[n]; return 0; }

u16 I7565CPM_NMTGuarding(u8 c, u8 n, u16 gt, u8 lt, u8 bm) { NODE return 0; }

u16 I7565CPM_NMTHeartbeat(u8 c, u8 n, u16 pr, u16 cs, u8 bm) { NODE return 0; }

static u16 rdf(u8 c, u8 n, u16 ix, u8 sb, u32 st, u32 len, u32 *rl, u8 *rd)
{
    static const u8 ab[4] = { 0x00, 0x00, 0x02, 0x06 };
    NODE
    Obj *o = obj(n, ix, sb);
    if (!o) { *rl = 4; memcpy(rd, ab, 4); return 25; }
    *rl = st >= o->len ? 0 : o->len - st < len ? o->len - st : len;
    memcpy(rd, o->d + st, *rl);
    return 0;
}

u16 I7565CPM_SDOReadData(u8 c, u8 n, u16 ix, u8 sb, u32 *rl, u8 *rd, u8 bm) { return rdf(c, n, ix, sb, 0, 64, rl, rd); }

u16 I7565CPM_SDOReadFile(u8 c, u8 n, u16 ix, u8 sb, u32 st, u32 len, u32 *rl, u8 *rd) { return rdf(c, n, ix, sb, st, len, rl, rd); }

u16 I7565CPM_SDOWriteData(u8 c, u8 n, u16 ix, u8 sb, u32 tl, u8 *td, u16 *rl, u8 *rd, u8 bm)
{
    NODE
    if (!tl || tl > 64) return 36;
    *rl = 0;
    return put(n, ix, sb, tl, td);
}

u16 I7565CPM_SDOAbortTransmit(u8 c, u8 n, u16 ix, u8 sb, u32 d, u8 bm) { NODE return 0; }
