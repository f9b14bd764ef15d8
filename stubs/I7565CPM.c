/* Stand-in for ICP DAS's I7565CPM.dll, the I-7565-CPM module and the CAN bus: synchronous, in memory.
   Each port opened by InitMaster is a module; all open ports share one bus, where each node id answers
   as a simulated slave with an object dictionary. Mode 1 master, 0 slave; RxTx 0 RxPDO, 1 TxPDO; NodeList
   bit n%8 of byte n/8 for node n; NMT states 0x05 operational, 0x04 stopped, 0x7F pre-operational. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef uint8_t u8;
typedef uint16_t u16;
typedef uint32_t u32;

#define NO 512
#define NP 128
#define PORT Port *p = &pt[c]; if (!p->open) return 7;
#define NODE PORT if (n < 1 || n > 127 || !p->ls[n]) return 9;

typedef struct { u8 n, sb, len, d[64]; u16 ix; } Obj;
typedef struct { u8 node, rt, tt, use, len, nw, d[8]; u16 id, no, et; u32 m[8]; } Pdo;
typedef struct { u8 on, node, sb, len, d[8]; u16 id; } Ev;
typedef struct
{
    u8 open, node, mode, ls[128], st[128], emd[128][8], emn[128], ans, al, ad[256];
    u16 sy[128], em[128], cs[5], ct[5];
    u32 cn[5];
    Pdo p[NP];
    Ev ev[7];
    void (*isr[7])(void);
} Port;

enum { BootUp, EMCY, NMTErr, ReadSDO, WriteSDO, RxPDO, RemotePDO };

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

/* An event replaces the port's pending one of its kind and calls its ISR. */
static void ev(u8 c, int k, u8 n, u16 id, u8 sb, u8 len, const u8 *d)
{
    Ev *e = &pt[c].ev[k];
    e->on = 1; e->node = n; e->id = id; e->sb = sb; e->len = len;
    if (d) memcpy(e->d, d, len);
    if (pt[c].isr[k]) pt[c].isr[k]();
}

/* A slave-mode port answers for its own node through an event; -1: no such port. */
static int ask(u8 c, u8 n, int k, u16 id, u8 sb, u8 len, const u8 *d, u8 *rd, u8 *rl)
{
    for (int s = 0; s < 256; s++)
        if (s != c && pt[s].open && !pt[s].mode && pt[s].node == n)
        {
            pt[s].ans = 0;
            ev(s, k, 0, id, sb, len, d);
            if (!pt[s].ans) return 35;
            *rl = pt[s].al;
            memcpy(rd, pt[s].ad, *rl);
            return pt[s].ans == 1 ? 0 : 25;
        }
    return -1;
}

static Pdo *pdo(u8 c, u16 id)
{
    for (int i = 0; i < NP; i++)
        if (pt[c].p[i].node && pt[c].p[i].id == id) return &pt[c].p[i];
    return 0;
}

static u16 inst(u8 c, u8 n, u16 id, u8 rt, u16 no, u8 tt, u16 et, u8 use, const u32 *m)
{
    NODE
    Pdo *q = p->p;
    if (use > 8) return 32;
    if (pdo(c, id)) return 28;
    while (q->node) if (++q == p->p + NP) return 16;
    memset(q, 0, sizeof *q);
    q->node = n; q->id = id; q->rt = rt; q->no = no; q->tt = tt; q->et = et; q->use = use;
    memcpy(q->m, m, use * 4);
    return 0;
}

/* A mapped PDO's bytes are its objects' values: w = 1 stores them, 0 reads them. */
static void map(Pdo *q, int w)
{
    u8 k = 0, b;
    for (int i = 0; i < q->use && k + (b = (q->m[i] & 0xFF) / 8) <= 8; i++, k += b)
    {
        u16 ix = q->m[i] >> 16;
        u8 sb = q->m[i] >> 8;
        Obj *o = w ? 0 : obj(q->node, ix, sb);
        if (w) put(q->node, ix, sb, b, q->d + k);
        else { memset(q->d + k, 0, b); if (o) memcpy(q->d + k, o->d, o->len < b ? o->len : b); }
    }
    if (!w && q->use) q->len = k;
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

u16 I7565CPM_MasterSendBootupMsg(u8 c, u8 bm)
{
    PORT
    for (int i = 0; i < 256; i++)
        if (i != c && pt[i].open && pt[i].mode && pt[i].ls[p->node]) ev(i, BootUp, p->node, 0, 0, 0, 0);
    return 0;
}

u16 I7565CPM_SetMasterMode(u8 c, u8 m, u8 bm) { PORT p->mode = m; return 0; }

u16 I7565CPM_GetMasterMode(u8 c, u8 *m, u8 bm) { PORT *m = p->mode; return 0; }

u16 I7565CPM_AddNode(u8 c, u8 n, u8 mode, u16 dt, u16 rt, u8 bm)
{
    PORT
    if (n < 1 || n > 127 || n == p->node) return 9;
    if (p->ls[n]) return 10;
    p->ls[n] = 1;
    if (mode == 2) { p->st[n] = 0x7F; return 0; }
    p->st[n] = 0x05; p->sy[n] = 0x80; p->em[n] = 0x80 + n;
    for (u16 i = 0; i < 4; i++)
    {
        inst(c, n, 0x180 + 0x100 * i + n, 1, i + 1, 255, 0, 0, 0);
        inst(c, n, 0x200 + 0x100 * i + n, 0, i + 1, 255, 0, 0, 0);
    }
    if (mode == 3) ev(c, BootUp, n, 0, 0, 0, 0);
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

static u16 nodes(u8 c, int s, int e, u8 *l, int scan)
{
    PORT
    if (s < 1 || e > 127 || s > e) return 9;
    memset(l, 0, 16);
    for (int n = s; n <= e; n++)
        if (scan ? n != p->node : p->ls[n]) l[n / 8] |= 1 << n % 8;
    return 0;
}

u16 I7565CPM_ScanNode(u8 c, u8 s, u8 e, u8 *l, u8 bm) { return nodes(c, s, e, l, 1); }

u16 I7565CPM_GetNodeList(u8 c, u8 *l, u8 bm) { return nodes(c, 1, 127, l, 0); }

u16 I7565CPM_RemoveNode(u8 c, u8 n, u8 bm)
{
    NODE
    p->ls[n] = 0;
    for (int i = 0; i < NP; i++)
        if (p->p[i].node == n) p->p[i].node = 0;
    return 0;
}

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
    else if (s >= 0x80 && s <= 0x82) { p->st[n] = 0x7F; if (s > 0x80) ev(c, BootUp, n, 0, 0, 0, 0); }
    else return 18;
    return 0;
}

u16 I7565CPM_NMTGetState(u8 c, u8 n, u8 *s, u8 bm) { NODE *s = p->st[n]; return 0; }

u16 I7565CPM_NMTGuarding(u8 c, u8 n, u16 gt, u8 lt, u8 bm) { NODE return 0; }

u16 I7565CPM_NMTHeartbeat(u8 c, u8 n, u16 pr, u16 cs, u8 bm)
{
    NODE
    if (cs && cs < pr) ev(c, NMTErr, n, 0, 2, 0, 0);
    return 0;
}

static u16 rdf(u8 c, u8 n, u16 ix, u8 sb, u32 st, u32 len, u32 *rl, u8 *rd)
{
    static const u8 ab[4] = { 0, 0, 2, 6 };
    NODE
    u8 l = 0;
    int r = ask(c, n, ReadSDO, ix, sb, 0, 0, rd, &l);
    if (r >= 0) { *rl = l; return r; }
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
    u8 l = 0;
    int r = ask(c, n, WriteSDO, ix, sb, tl > 8 ? 8 : tl, td, rd, &l);
    *rl = l;
    return r >= 0 ? r : put(n, ix, sb, tl, td);
}

u16 I7565CPM_SDOAbortTransmit(u8 c, u8 n, u16 ix, u8 sb, u32 d, u8 bm) { NODE return 0; }

u16 I7565CPM_InstallPDO(u8 c, u8 n, u16 id, u8 rt, u16 no, u8 bm) { return inst(c, n, id, rt, no, 255, 0, 0, 0); }

u16 I7565CPM_InstallPDO_List(u8 c, u8 n, u16 id, u8 rt, u16 no, u8 tt, u16 et, u8 use, u32 *m, u8 bm) { return inst(c, n, id, rt, no, tt, et, use, m); }

#define FIND(id) PORT Pdo *q = pdo(c, id); if (!q) return 27;

u16 I7565CPM_DynamicPDO(u8 c, u8 n, u16 id, u8 rt, u8 e, u32 m, u8 bm)
{
    FIND(id)
    if (e < 1 || e > 8) return 32;
    q->m[e - 1] = m;
    if (q->use < e) q->use = e;
    return 0;
}

u16 I7565CPM_RemovePDO(u8 c, u8 n, u16 id, u8 e, u8 bm)
{
    FIND(id)
    if (e > 8) return 32;
    if (!e) q->node = 0;
    else if (q->use >= e) q->use = e - 1;
    return 0;
}

u16 I7565CPM_RemovePDO_List(u8 c, u8 n, u16 id, u8 e, u8 bm) { return I7565CPM_RemovePDO(c, n, id, e, bm); }

u16 I7565CPM_ChangePDOID(u8 c, u16 old, u16 id, u8 bm)
{
    FIND(old)
    if (pdo(c, id)) return 27;
    q->id = id;
    return 0;
}

u16 I7565CPM_PDOUseEntry(u8 c, u16 id, u8 e, u8 bm) { FIND(id) if (e > 8) return 32; q->use = e; return 0; }

u16 I7565CPM_PDOTxType(u8 c, u16 id, u8 tt, u8 bm) { FIND(id) q->tt = tt; return 0; }

u16 I7565CPM_PDOEventTimer(u8 c, u16 id, u16 et, u8 bm) { FIND(id) q->et = et; return 0; }

u16 I7565CPM_GetPDOMapInfo(u8 c, u16 id, u16 *no, u8 *rt, u8 *tt, u16 *et, u8 *use, u32 *m, u8 bm)
{
    FIND(id)
    *no = q->no; *rt = q->rt; *tt = q->tt; *et = q->et; *use = q->use;
    memcpy(m, q->m, q->use * 4);
    return 0;
}

static u16 ids(u8 c, u8 n, u8 rt, u8 *cnt, u16 *l)
{
    NODE
    *cnt = 0;
    for (int i = 0; i < NP; i++)
        if (p->p[i].node == n && p->p[i].rt == rt) l[(*cnt)++] = p->p[i].id;
    return 0;
}

u16 I7565CPM_GetRxPDOID(u8 c, u8 n, u8 *cnt, u16 *l, u8 bm) { return ids(c, n, 0, cnt, l); }

u16 I7565CPM_GetTxPDOID(u8 c, u8 n, u8 *cnt, u16 *l, u8 bm) { return ids(c, n, 1, cnt, l); }

u16 I7565CPM_PDOWrite(u8 c, u16 id, u8 off, u8 len, u8 *d, u8 bm)
{
    FIND(id)
    if (q->rt) return 27;
    if (off + len > 8) return 26;
    memcpy(q->d + off, d, len);
    if (q->len < off + len) q->len = off + len;
    map(q, 1);
    for (int i = 0; i < 256; i++)
    {
        Port *o = &pt[i];
        if (i == c || !o->open) continue;
        if (!o->mode) { ev(i, RxPDO, 0, id, 0, q->len, q->d); continue; }
        Pdo *t = pdo(i, id);
        if (t && t->rt) { memcpy(t->d, q->d, 8); t->len = q->len; t->nw = 1; }
        for (int n = 1; n < 128; n++)
            if (o->ls[n] && o->em[n] == id) { memcpy(o->emd[n], q->d, 8); o->emn[n] = 1; ev(i, EMCY, n, 0, 0, 8, q->d); }
    }
    return 0;
}

u16 I7565CPM_PDOWrite_Fast(u8 c, u16 id, u8 off, u8 len, u8 *d) { return I7565CPM_PDOWrite(c, id, off, len, d, 0); }

static u16 rem(u8 c, u16 id, u8 *len, u8 *d)
{
    FIND(id)
    if (!q->rt) return 27;
    int r = ask(c, q->node, RemotePDO, id, 0, 0, 0, q->d, &q->len);
    if (r > 0) return r;
    if (r < 0) map(q, 0);
    if (d) { *len = q->len; memcpy(d, q->d, 8); }
    else q->nw = 1;
    return 0;
}

u16 I7565CPM_PDORemote(u8 c, u16 id, u8 *len, u8 *d, u8 bm) { return rem(c, id, len, d); }

u16 I7565CPM_PDORemote_Fast(u8 c, u16 id) { return rem(c, id, 0, 0); }

u16 I7565CPM_SetPDORemotePolling(u8 c, u8 cnt, u16 *id, u16 t, u8 bm)
{
    u16 r = 0;
    for (int i = 0; !r && i < cnt; i++) r = rem(c, id[i], 0, 0);
    return r;
}

u16 I7565CPM_GetPDOLastData(u8 c, u16 id, u8 *nw, u8 *len, u8 *d, u8 bm)
{
    FIND(id)
    *nw = q->nw; *len = q->len; memcpy(d, q->d, 8);
    q->nw = 0;
    return 0;
}

u16 I7565CPM_GetMultiPDOData(u8 c, u8 cnt, u16 *id, u8 *nw, u8 *len, u8 *d, u8 bm)
{
    u16 r = 0;
    for (int i = 0; !r && i < cnt; i++) r = I7565CPM_GetPDOLastData(c, id[i], nw + i, len + i, d + 8 * i, bm);
    return r;
}

static u16 cob(u8 c, u8 n, u16 id, int e)
{
    NODE
    if (id > 0x7FF) return 33;
    (e ? p->em : p->sy)[n] = id;
    return 0;
}

u16 I7565CPM_ChangeSYNCID(u8 c, u8 n, u16 id, u8 bm) { return cob(c, n, id, 0); }

u16 I7565CPM_SetSYNC_List(u8 c, u8 n, u16 id, u8 bm) { return cob(c, n, id, 0); }

u16 I7565CPM_GetSYNCID(u8 c, u8 n, u16 *id, u8 bm) { NODE *id = p->sy[n]; return 0; }

u16 I7565CPM_ChangeEMCYID(u8 c, u8 n, u16 id, u8 bm) { return cob(c, n, id, 1); }

u16 I7565CPM_SetEMCY_List(u8 c, u8 n, u16 id, u8 bm) { return cob(c, n, id, 1); }

u16 I7565CPM_GetEMCYID(u8 c, u8 n, u16 *id, u8 bm) { NODE *id = p->em[n]; return 0; }

u16 I7565CPM_ReadLastEMCY(u8 c, u8 n, u8 *nw, u8 *d, u8 bm)
{
    NODE
    *nw = p->emn[n]; memcpy(d, p->emd[n], 8);
    p->emn[n] = 0;
    return 0;
}

u16 I7565CPM_SendSYNCMsg(u8 c, u16 id, u16 t, u32 times, u8 bm)
{
    PORT
    int i = 0;
    while (i < 5 && p->ct[i] && p->cs[i] != id) i++;
    if (t && i == 5) return 34;
    if (t) { p->cs[i] = id; p->ct[i] = t; p->cn[i] = times; }
    for (Pdo *q = p->p; q < p->p + NP; q++)
        if (q->node && q->rt && q->tt <= 240 && p->st[q->node] == 0x05 && p->sy[q->node] == id) { map(q, 0); q->nw = 1; }
    return 0;
}

u16 I7565CPM_GetCyclicSYNCInfo(u8 c, u16 *id, u16 *t, u32 *times, u8 bm)
{
    PORT
    memcpy(id, p->cs, sizeof p->cs); memcpy(t, p->ct, sizeof p->ct); memcpy(times, p->cn, sizeof p->cn);
    return 0;
}

static u16 isr(u8 c, int k, void (*f)(void)) { PORT p->isr[k] = f; return 0; }

#define ISR(k) \
    u16 I7565CPM_Install##k##ISR(u8 c, void (*f)(void)) { return isr(c, k, f); } \
    u16 I7565CPM_Remove##k##ISR(u8 c) { return isr(c, k, 0); }

ISR(BootUp) ISR(EMCY) ISR(NMTErr) ISR(ReadSDO) ISR(WriteSDO) ISR(RxPDO) ISR(RemotePDO)

static Ev *take(int k, u8 *c)
{
    for (int i = 0; i < 256; i++)
        if (pt[i].ev[k].on) { pt[i].ev[k].on = 0; *c = i; return &pt[i].ev[k]; }
    return 0;
}

#define TAKE(k) Ev *e = take(k, c); if (!e) return 15;

u16 I7565CPM_GetBootUpNodeAfterAdd(u8 *c, u8 *n) { TAKE(BootUp) *n = e->node; return 0; }

u16 I7565CPM_GetEMCYData(u8 *c, u8 *n, u8 *d) { TAKE(EMCY) *n = e->node; memcpy(d, e->d, 8); return 0; }

u16 I7565CPM_GetNMTError(u8 *c, u8 *n, u8 *m) { TAKE(NMTErr) *n = e->node; *m = e->sb; return 0; }

u16 I7565CPM_GetMasterReadSDOEvent(u8 *c, u16 *ix, u8 *sb) { TAKE(ReadSDO) *ix = e->id; *sb = e->sb; return 0; }

u16 I7565CPM_GetMasterWriteSDOEvent(u8 *c, u16 *ix, u8 *sb, u8 *len, u8 *d)
{
    TAKE(WriteSDO) *ix = e->id; *sb = e->sb; *len = e->len; memcpy(d, e->d, e->len); return 0;
}

u16 I7565CPM_GetMasterRemotePDOEvent(u8 *c, u16 *id) { TAKE(RemotePDO) *id = e->id; return 0; }

u16 I7565CPM_GetMasterRxPDOEvent(u8 *c, u16 *id, u8 *len, u8 *d) { TAKE(RxPDO) *id = e->id; *len = e->len; memcpy(d, e->d, e->len); return 0; }

static u16 answer(u8 c, u8 a, u8 len, u8 *d) { PORT p->ans = a; p->al = len; memcpy(p->ad, d, len); return 0; }

u16 I7565CPM_ResponseMasterSDO(u8 c, u8 t, u16 ix, u8 sb, u8 len, u8 *d) { return answer(c, t ? 2 : 1, len, d); }

u16 I7565CPM_ResponseMasterPDO(u8 c, u16 id, u8 len, u8 *d) { return len > 8 ? 26 : answer(c, 1, len, d); }
