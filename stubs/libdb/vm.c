/*
 * Stands in for SOLDATRA's native cursor library (libdb.dll / libdb.so), whose maker's source and
 * distribution cannot be had: the six entry points the managed engine imports
 * (src/SOLDATRA/Interop/VirtualMachine.cs) and the virtual machine that runs the instruction code
 * SOLDATRA's compiler emits (src/SOLDATRA/Op, Interop/VmCodeWriter.cs), answering in the result
 * code Interop/VmCodeReader.cs decodes: record sets, print output, schema text, raised errors.
 * Each VdbWrite runs one buffer to its end under the lock of the handle's catalog, so handles may
 * run on separate threads.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdarg.h>
#include "libdb.h"

#if defined(_WIN32)
#define VDB_EXPORT __declspec(dllexport)
#else
#define VDB_EXPORT __attribute__((visibility("default")))
#endif

/* the version block Tools/Build/LibraryVersionReader.cs looks for */
__attribute__((used)) const struct { unsigned char magic[16]; int32_t data[12]; } vdb_library_version = {
	VDB_VERSION_MAGIC, { 1, 5, 5135, 39, VDB_PLATFORM_LINUX, (int32_t)(sizeof(void *) * 8) }
};

int vdb_trace_verbose, vdb_trace_instructions;

/* ---- library log (DbgSpoolerRead) ---------------------------------------------------------- */

static pthread_mutex_t g_log_lock = PTHREAD_MUTEX_INITIALIZER;
static Buf g_log;

void vdb_log(const char *fmt, ...)
{
	if (!vdb_trace_verbose && !vdb_trace_instructions) return;
	char line[512];
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(line, sizeof line - 1, fmt, ap);
	va_end(ap);
	strcat(line, "\n");
	pthread_mutex_lock(&g_log_lock);
	if (g_log.n < (1 << 20)) buf_str(&g_log, line);
	pthread_mutex_unlock(&g_log_lock);
}

/* ---- cursors and spoolers ------------------------------------------------------------------ */

enum { CS_CLOSED, CS_BEFORE, CS_ON, CS_END, CS_CLEARED };

typedef struct Cursor {
	Table *t;
	Index *x;
	int flags, exact, state, selected;
	Value search[16];
	int nsearch;          /* key prefix set for the next select */
	Row *range;           /* the key prefix selected */
	int rangen;
	Row *key;             /* the key of the current row */
	Row *cur;
	Row *ins, *upd;       /* insert record, update record of the current row */
} Cursor;

typedef struct Spooler {
	int nfields, types[64];
	int norder, order[64], orderfield[64];
	Value **rows;
	int n, cap, pos;
} Spooler;

void cursor_free(void *p)
{
	Cursor *c = p;
	for (int k = 0; k < 16; k++) val_free(&c->search[k]);
	if (c->t) { row_free(c->t, c->range); row_free(c->t, c->key); row_free(c->t, c->ins); row_free(c->t, c->upd); }
	free(c);
}

void spooler_free(void *p)
{
	Spooler *s = p;
	for (int k = 0; k < s->n; k++) {
		for (int f = 0; f < s->nfields; f++) val_free(&s->rows[k][f]);
		free(s->rows[k]);
	}
	free(s->rows);
	free(s);
}

/* ---- handles ----------------------------------------------------------------------------- */

typedef struct Header { int internal, nfields, types[256]; unsigned char *layout; int layoutlen; int count; } Header;

typedef struct Handle {
	Catalog *catalog;
	int locked;
	Buf out;
	size_t outpos;
	Value *stack;
	int sp, cap;
	jmp_buf fail;
	int status;
	int schemamodified, lastschema, depth;
	Buf joined;           /* the payload of the instruction running, where it came in parts */
} Handle;

typedef struct Frame {
	const unsigned char *code;
	int len;
	int base, argc, nparams, fp, nvars;
	Value retval;
	int64_t rowcount, rowlimit;
	int haslimit;
	Header header;
} Frame;

static void fail(Handle *h, int status)
{
	h->status = status;
	longjmp(h->fail, 1);
}

static void push(Handle *h, Value *v)
{
	if (h->sp == h->cap) {
		h->cap = h->cap * 2 + 64;
		h->stack = xrealloc(h->stack, sizeof(Value) * (size_t)h->cap);
	}
	h->stack[h->sp++] = *v;
}

static Value pop(Handle *h)
{
	if (h->sp <= 0) fail(h, E_INSTRUCTION_ARGUMENT);
	return h->stack[--h->sp];
}

static void drop(Handle *h, int n)
{
	while (n-- > 0 && h->sp > 0) val_free(&h->stack[--h->sp]);
}

/* element k of the frame: variables from 0 down from the frame pointer, cursor slots -1-slot up */
static Value *element(Handle *h, Frame *f, int k)
{
	int at = f->fp - 1 - k;
	if (at < 0 || at >= h->sp) fail(h, E_INSTRUCTION_ARGUMENT);
	return &h->stack[at];
}

static Catalog *catalog(Handle *h)
{
	if (!h->catalog) fail(h, E_CATALOG_NO_CURRENT);
	if (!h->locked) { pthread_mutex_lock(&h->catalog->lock); h->locked = 1; }
	return h->catalog;
}

static void unlock(Handle *h)
{
	if (h->locked) { pthread_mutex_unlock(&h->catalog->lock); h->locked = 0; }
}

/* ---- result code ----------------------------------------------------------------------- */

static void emit(Handle *h, int cls, int op, int flags, int index)
{
	buf_u32(&h->out, (uint32_t)cls << VDB_CLASS_SHIFT | (uint32_t)op << VDB_OPCODE_SHIFT |
		(uint32_t)(flags & VDB_FLAGS_MASK) << VDB_FLAGS_SHIFT | (uint32_t)(index & VDB_LENGTH_MASK));
}

static void emit_data(Handle *h, int op, int flags, const void *p, size_t n)
{
	/* one part, or parts of VDB_PART_LENGTH up to a shorter last one */
	for (;;) {
		size_t part = n < VDB_PART_LENGTH ? n : VDB_PART_LENGTH;
		emit(h, VDB_CLASS_VARIABLE, op, flags, (int)part);
		buf_put(&h->out, p, part);
		while (h->out.n & 3) buf_byte(&h->out, VDB_PAD_BYTE);
		if (part < VDB_PART_LENGTH) break;
		p = (const unsigned char *)p + part;
		n -= part;
	}
}

/* a record as Records/ClientRecordLayout.cs and PhysicalSchema/RecordDataReader.cs read it */
static void emit_record(Handle *h, Header *hd, Value *v)
{
	Buf b = { 0 }, tail = { 0 };
	int bitmap = ((hd->nfields + 31) / 31) * 4, fixed = 0;
	for (int k = 0; k < hd->nfields; k++) {
		int t = hd->types[k];
		fixed += t == T_UNDEFINED || t > T_NETWORK_BINARY ? 0 : t == T_BIGINT || t == T_FLOAT || t == T_DATETIME || t == T_NETWORK_CHAR || t == T_NETWORK_BINARY ? 8 : 4;
	}
	unsigned char *rec = xmalloc((size_t)(bitmap + fixed));
	int offset = bitmap;
	for (int k = 0; k < hd->nfields; k++) {
		int t = hd->types[k];
		Value *x = &v[k];
		int size = t == T_UNDEFINED || t > T_NETWORK_BINARY ? 0 : t == T_BIGINT || t == T_FLOAT || t == T_DATETIME || t == T_NETWORK_CHAR || t == T_NETWORK_BINARY ? 8 : 4;
		if (!x->isnull && val_convert(x, t == T_NETWORK_CHAR ? T_TEXT : t == T_NETWORK_BINARY ? T_IMAGE : t)) fail(h, E_TYPE_INCOMPATIBLE);
		if (x->isnull) {
			rec[4 * (k / 31) + (k % 31) / 8] |= (unsigned char)(1 << ((k % 31) & 7));
		}
		else if (t == T_FLOAT) memcpy(rec + offset, &x->f, 8);
		else if (x->p) {
			/* variable data after the fixed parts, its offset from this field's header */
			int32_t len = x->len, at = bitmap + fixed + (int)tail.n - offset;
			if (size == 8) { memcpy(rec + offset, &len, 4); memcpy(rec + offset + 4, &at, 4); }
			else {
				uint16_t l16 = (uint16_t)len, a16 = (uint16_t)at;
				memcpy(rec + offset, &l16, 2); memcpy(rec + offset + 2, &a16, 2);
			}
			buf_put(&tail, x->p, (size_t)x->len);
		}
		else for (int q = 0; q < size; q++) rec[offset + q] = (unsigned char)(x->i >> (8 * q));
		offset += size;
	}
	buf_put(&b, rec, (size_t)(bitmap + fixed));
	buf_put(&b, tail.d, tail.n);
	emit_data(h, I_RecordSelect, 0, b.d, b.n);
	free(rec);
	buf_free(&b);
	buf_free(&tail);
}

/* ---- the virtual machine ------------------------------------------------------------------ */

static int sext14(uint32_t w) { int v = (int)(w & VDB_LENGTH_MASK); return v & 0x2000 ? v - 0x4000 : v; }
/* Op/Flow/Branch.cs writes its offset into the length field as VmCodeWriter.WriteIndex takes it, a
   forward one up to the field's limit, a backward one masked: of the two targets the field may
   stand for, the one inside the code (there is but one in code shorter than the field's range) */
static int branch_target(int pc, int low, int len) { return pc + low <= len ? pc + low : pc + low - (VDB_LENGTH_MASK + 1); }
static uint16_t u16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }
static int64_t i64(const unsigned char *p) { int64_t v = 0; for (int k = 7; k >= 0; k--) v = v << 8 | p[k]; return v; }

static Cursor *cursor_at(Handle *h, Frame *f, int k)
{
	Value *v = element(h, f, k);
	if (v->kind != VK_CURSOR || !v->obj) fail(h, E_INSTRUCTION_ARGUMENT);
	return v->obj;
}

static Spooler *spooler_at(Handle *h, Frame *f, int k)
{
	Value *v = element(h, f, k);
	if (v->kind != VK_SPOOLER || !v->obj) fail(h, E_INSTRUCTION_ARGUMENT);
	return v->obj;
}

static int key_position(Cursor *c, int col)
{
	for (int k = 0; k < c->x->ncols; k++) if (c->x->cols[k] == col) return k;
	return -1;
}

/* first position whose key prefix of n is above (strict) or not below the key */
static int bound(Index *x, Row *key, int n, int strict)
{
	int lo = 0, hi = x->n;
	while (lo < hi) {
		int mid = (lo + hi) / 2;
		int c = key_compare(x, x->rows[mid], key, n);
		if (c < 0 || (strict && c == 0)) lo = mid + 1; else hi = mid;
	}
	return lo;
}

static void key_take(Cursor *c, Row *r)
{
	for (int k = 0; k < c->x->ncols; k++) {
		Value *d = &c->key->v[c->x->cols[k]];
		val_free(d);
		val_copy(d, &r->v[c->x->cols[k]]);
	}
}

/* the next row of the selected range: a key prefix (exact: rows with that prefix; else from it on) */
static int cursor_move(Cursor *c)
{
	Index *x = c->x;
	int reverse = c->flags & CF_REVERSE, pos;
	if (c->state == CS_BEFORE) {
		if (!c->rangen) pos = reverse ? x->n - 1 : 0;
		else if (reverse) pos = bound(x, c->range, c->rangen, 1) - 1;
		else pos = bound(x, c->range, c->rangen, 0);
	}
	else if (c->state == CS_ON) pos = reverse ? bound(x, c->key, x->ncols, 0) - 1 : bound(x, c->key, x->ncols, 1);
	else return 0;
	if (pos < 0 || pos >= x->n || (c->exact && c->rangen && key_compare(x, x->rows[pos], c->range, c->rangen))) {
		c->state = CS_END;
		c->cur = NULL;
		return 0;
	}
	c->cur = x->rows[pos];
	key_take(c, c->cur);
	c->state = CS_ON;
	if (c->upd) { row_free(c->t, c->upd); c->upd = NULL; }
	return 1;
}

static void run(Handle *h, const unsigned char *code, int len, int argc, Value *result);

/* the parts of a payload from pc on joined, up to the shorter last part; *next is past it */
static const unsigned char *join_parts(Handle *h, const unsigned char *code, int len, int pc, int *next, int *n)
{
	int part = VDB_PART_LENGTH;
	h->joined.n = 0;
	while (part == VDB_PART_LENGTH) {
		if (pc + 4 > len) fail(h, E_INSTRUCTION_ARGUMENT);
		part = (int)(code[pc] | code[pc + 1] << 8) & VDB_LENGTH_MASK;
		if (pc + 4 + ((part + 3) & ~3) > len) fail(h, E_INSTRUCTION_ARGUMENT);
		buf_put(&h->joined, code + pc + 4, (size_t)part);
		pc += 4 + ((part + 3) & ~3);
	}
	*next = pc;
	*n = (int)h->joined.n;
	return h->joined.d;
}

static void execute(Handle *h, const char *name, int argc, int withresult)
{
	Catalog *c = catalog(h);
	Procedure *p = cat_procedure(c, name);
	if (!p || !p->code) fail(h, E_PROCEDURE_NOT_FOUND);
	if (++h->depth > 64) fail(h, E_ENGINE_STATE);
	Value result;
	val_null(&result, T_INT);
	run(h, p->code, p->codelen, argc, &result);
	h->depth--;
	drop(h, argc);
	/* a procedure that returns nothing returns 0 */
	if (result.isnull) val_int(&result, T_INT, 0);
	if (withresult) push(h, &result); else val_free(&result);
}

static void print(Handle *h, int op)
{
	Value v = pop(h);
	Buf b = { 0 };
	if (v.type == T_BIT) v.type = T_INT;
	val_bare(&b, &v);
	emit_data(h, op, v.isnull ? T_VARCHAR : v.type, b.d, b.n);
	buf_free(&b);
	val_free(&v);
}

static void schema_modified(Handle *h)
{
	if (!h->schemamodified) emit(h, VDB_CLASS_SINGLE, I_SchemaModified, 0, 0);
	h->schemamodified = 1;
}

/*
 * Runs one procedure's code: a whole batch (argc = what its parameter loads pushed) or a stored
 * procedure called by EXECUTE with argc arguments on the stack. result gets its $RETVAL.
 */
static void run(Handle *h, const unsigned char *code, int len, int argc, Value *result)
{
	Frame fr, *f = &fr;
	memset(f, 0, sizeof fr);
	f->code = code;
	f->len = len;
	f->argc = argc;
	f->base = h->sp;
	f->fp = h->sp;
	val_null(&f->retval, T_INT);
	int pc = 0;
	while (pc + 4 <= len) {
		const unsigned char *ins = code + pc;
		uint32_t w = (uint32_t)(ins[0] | ins[1] << 8 | ins[2] << 16 | (uint32_t)ins[3] << 24);
		int cls = (int)(w >> VDB_CLASS_SHIFT), op = (int)(w >> VDB_OPCODE_SHIFT & VDB_OPCODE_MASK);
		int flags = (int)(w >> VDB_FLAGS_SHIFT & VDB_FLAGS_MASK), low = (int)(w & VDB_LENGTH_MASK), index = sext14(w);
		const unsigned char *data = ins + 4;
		int next = pc + 4, n = 0;
		if (cls == VDB_CLASS_DOUBLE) next += 4, n = 4;
		else if (cls == VDB_CLASS_VARIABLE) next += (low + 3) & ~3, n = low;
		if (cls == VDB_CLASS_VARIABLE && low == VDB_PART_LENGTH) data = join_parts(h, code, len, pc, &next, &n);
		if (next > len) fail(h, E_INSTRUCTION_ARGUMENT);
		if (vdb_trace_instructions) vdb_log("%04X %3d flags %2d index %5d sp %d", pc, op, flags, index, h->sp);
		Value a, b, r;
		switch (op) {
		case I_LoadNull: val_null(&r, flags & VDB_TYPE_MASK); push(h, &r); break;
		case I_LoadInt32: if (n < 4) fail(h, E_INSTRUCTION_ARGUMENT); val_int(&r, T_INT, (int32_t)(data[0] | data[1] << 8 | data[2] << 16 | (uint32_t)data[3] << 24)); push(h, &r); break;
		case I_LoadInt64: case I_LoadDateTime:
			if (n < 8) fail(h, E_INSTRUCTION_ARGUMENT);
			val_int(&r, op == I_LoadInt64 ? T_BIGINT : T_DATETIME, i64(data)); push(h, &r); break;
		case I_LoadFloat: { double d; if (n < 8) fail(h, E_INSTRUCTION_ARGUMENT); memcpy(&d, data, 8); val_float(&r, d); push(h, &r); break; }
		case I_LoadString: case I_LoadBinary: {
			int t = flags & VDB_TYPE_MASK;
			val_bytes(&r, t ? t : (op == I_LoadString ? T_VARCHAR : T_BINARY), data, n);
			push(h, &r);
			break;
		}
		case I_Pop: drop(h, 1); break;
		case I_Duplicate: if (!h->sp) fail(h, E_INSTRUCTION_ARGUMENT); val_copy(&r, &h->stack[h->sp - 1]); push(h, &r); break;
		case I_ConvertValue: {
			if (!h->sp) fail(h, E_INSTRUCTION_ARGUMENT);
			int s = val_convert(&h->stack[h->sp - 1], flags & VDB_TYPE_MASK);
			if (s) fail(h, s);
			break;
		}
		case I_Call: case I_CallVarg: {
			int fn = op == I_Call ? low : (int)(data[0] | data[1] << 8 | data[2] << 16 | (uint32_t)data[3] << 24);
			int type = op == I_Call ? T_UNDEFINED : u16(data + 4), count = op == I_Call ? flags : u16(data + 6);
			if (fn != F_CONVERT || count < 1 || h->sp < count) fail(h, E_INSTRUCTION_ARGUMENT);
			/* CONVERT: the value converted to the result type; any style argument is dropped */
			drop(h, count - 1);
			int s = val_convert(&h->stack[h->sp - 1], type);
			if (s) fail(h, s);
			break;
		}
		case I_BinaryOperation: {
			b = pop(h); a = pop(h);
			int s = val_binary(&r, low, &a, &b);
			val_free(&a); val_free(&b);
			if (s) fail(h, s);
			push(h, &r);
			break;
		}
		case I_UnaryOperation: {
			a = pop(h);
			int s = val_unary(&r, low, &a);
			val_free(&a);
			if (s) fail(h, s);
			push(h, &r);
			break;
		}
		case I_Jump: next = branch_target(pc, low, len); break;
		case I_BranchIfFalse: case I_BranchIfTrue: {
			a = pop(h);
			int t = val_truth(&a);
			val_free(&a);
			if (t == (op == I_BranchIfTrue)) next = branch_target(pc, low, len);
			break;
		}
		case I_RaiseError: fail(h, low);
		case I_RaiseErrorIfTrue: case I_RaiseErrorIfFalse: {
			a = pop(h);
			int t = val_truth(&a);
			val_free(&a);
			if (t == (op == I_RaiseErrorIfTrue)) fail(h, low);
			break;
		}
		case I_Print: case I_Warning: print(h, op); break;

		/* procedures and variables */
		case I_ProcedureBegin:
			if (n >= 2) f->nparams = (int16_t)u16(data);
			/* a batch's arguments are what its parameter loads pushed */
			if (h->depth == 0) f->argc = h->sp, f->base = h->sp;
			break;
		case I_VariableInit: val_null(&r, flags & VDB_TYPE_MASK); push(h, &r); f->nvars++; break;
		case I_ProcedureEnter:
			f->fp = h->sp;
			for (int k = 0; k < low; k++) { val_null(&r, T_UNDEFINED); push(h, &r); }
			break;
		case I_ParameterLoad: {
			/* index 0 is the last parameter; arguments are the first parameters, in order */
			int j = f->nparams - 1 - low;
			if (j >= 0 && j < f->argc) val_copy(&r, &h->stack[f->base - f->argc + j]);
			else if (flags & 1) val_null(&r, T_UNDEFINED);
			else fail(h, E_PARAMETER_MISSING);
			push(h, &r);
			break;
		}
		case I_VariableGet: val_copy(&r, element(h, f, index)); push(h, &r); break;
		case I_VariableSet: {
			Value *v = element(h, f, index);
			a = pop(h);
			int t = v->type;
			if (a.type != t && t != T_UNDEFINED) {
				int s = val_convert(&a, t);
				if (s) { val_free(&a); fail(h, s); }
			}
			val_free(v);
			*v = a;
			break;
		}
		case I_VariableWrite: { Value *v = element(h, f, index); int t = v->type ? v->type : T_INT; val_free(v); val_int(v, t, flags); break; }
		case I_VariableIncrement: { Value *v = element(h, f, index); if (v->isnull) val_int(v, v->type ? v->type : T_INT, 0); v->i++; break; }
		case I_AggregateAccumulate: {
			Value *v = element(h, f, index);
			a = pop(h);
			if (!a.isnull && (v->isnull || (flags == AGG_MIN ? val_compare(&a, v) < 0 : val_compare(&a, v) > 0))) {
				int t = v->type;
				if (t && a.type != t) val_convert(&a, t);
				val_free(v);
				*v = a;
			}
			else val_free(&a);
			break;
		}
		case I_ProcedureLeave:
			if (f->nvars > 0 && f->fp - 1 >= 0 && f->fp - 1 < h->sp) { val_free(&f->retval); val_copy(&f->retval, &h->stack[f->fp - 1]); }
			drop(h, low);
			break;
		case I_ProcedureReturn:
			next = len;
			break;
		case I_ExecuteNoResult: case I_ExecuteWithResult: {
			char name[512];
			snprintf(name, sizeof name, "%.*s", n, (const char *)data);
			execute(h, name, flags, op == I_ExecuteWithResult);
			break;
		}

		/* record output and row counts */
		case I_RecordSetHeader: {
			Header *hd = &f->header;
			free(hd->layout);
			memset(hd, 0, sizeof *hd);
			hd->internal = flags & 1;
			hd->layout = xmalloc((size_t)n);
			memcpy(hd->layout, data, (size_t)n);
			hd->layoutlen = n;
			const unsigned char *q = data, *end = data + n;
			int names = (int)rd_varint(&q, end);
			hd->nfields = (int)rd_varint(&q, end);
			if (hd->nfields < 0 || hd->nfields > 256) fail(h, E_INSTRUCTION_ARGUMENT);
			for (int k = 0; k < hd->nfields; k++) {
				hd->types[k] = (int)rd_varint(&q, end);
				rd_varint(&q, end);
				if (names) { int64_t l = rd_varint(&q, end); q += l; }
			}
			if (!hd->internal) emit_data(h, I_RecordSetHeader, 0, data, (size_t)n);
			break;
		}
		case I_RecordBegin: case I_RecordEnd: case I_RecordSelect: case I_OutputSetField: break;
		case I_RecordOutput: {
			Header *hd = &f->header;
			int count = hd->nfields;
			if (h->sp < count) fail(h, E_INSTRUCTION_ARGUMENT);
			Value *v = xmalloc(sizeof(Value) * (size_t)(count + 1));
			for (int k = 0; k < count; k++) v[k] = h->stack[h->sp - 1 - k];
			h->sp -= count;
			if (!hd->internal) emit_record(h, hd, v);
			hd->count++;
			for (int k = 0; k < count; k++) val_free(&v[k]);
			free(v);
			break;
		}
		case I_RecordSetComplete:
			if (f->header.layout && !f->header.internal) {
				emit(h, VDB_CLASS_DOUBLE, I_RecordSetTrailer, 0, 0);
				buf_u32(&h->out, (uint32_t)f->header.count);
			}
			free(f->header.layout);
			memset(&f->header, 0, sizeof f->header);
			break;
		case I_RowCountReset: f->rowcount = 0; f->haslimit = 0; break;
		case I_RowCountSetLimit: a = pop(h); val_convert(&a, T_BIGINT); f->rowlimit = a.isnull ? 0 : a.i; f->haslimit = 1; val_free(&a); break;
		case I_RowCountIncrement: f->rowcount++; break;
		case I_RowCountBranch: if (f->haslimit && f->rowlimit < f->rowcount) next = branch_target(pc, low, len); break;
		case I_RowCountComplete: case I_StatementCompleted: case I_TraceControl: case I_Go: case I_Dbcc: case I_DumpTable: break;

		/* cursors */
		case I_CursorOpen: {
			if (n < 8) fail(h, E_INSTRUCTION_ARGUMENT);
			Table *t = cat_table(catalog(h), u16(data), u16(data + 2));
			int ix = u16(data + 4), slot = (int16_t)u16(data + 6);
			if (!t) fail(h, E_TABLE_UNRESOLVED);
			if (ix >= t->nidx) fail(h, E_DATA_FIELD_INDEX_INVALID);
			Cursor *c = xmalloc(sizeof *c);
			c->t = t;
			c->x = &t->idx[ix];
			c->flags = flags;
			c->key = row_new(t);
			c->range = row_new(t);
			c->ins = row_new(t);
			for (int k = 0; k < 16; k++) val_null(&c->search[k], T_UNDEFINED);
			Value *v = element(h, f, slot);
			val_free(v);
			v->kind = VK_CURSOR;
			v->obj = c;
			break;
		}
		case I_CursorClose: {
			Value *v = element(h, f, index);
			val_free(v);
			val_null(v, T_UNDEFINED);
			break;
		}
		case I_CursorSetField: case I_CursorGetField: {
			Cursor *c = cursor_at(h, f, index);
			int col = u16(data) - 1;
			if (col < 0 || col >= c->t->ncols) fail(h, E_DATA_FIELD_INDEX_INVALID);
			int type = c->t->cols[col].type;
			if (op == I_CursorGetField) {
				if (flags == DC_INSERT || flags == DC_INSERTIDENTITY) val_copy(&r, &c->ins->v[col]);
				else if (flags == DC_TABLE && c->state == CS_ON && c->cur) val_copy(&r, &(c->upd ? c->upd : c->cur)->v[col]);
				else val_null(&r, type);
				push(h, &r);
				break;
			}
			a = pop(h);
			if (!a.isnull && a.type != type) {
				int s = val_convert(&a, type);
				if (s) { val_free(&a); fail(h, s); }
			}
			if (a.isnull) a.type = (unsigned char)type;
			Value *d;
			if (flags == DC_SEARCH) {
				int k = key_position(c, col);
				if (k < 0) { val_free(&a); fail(h, E_DATA_FIELD_INDEX_INVALID); }
				d = &c->search[k];
				if (k + 1 > c->nsearch) c->nsearch = k + 1;
			}
			else if (flags == DC_TABLE) {
				if (c->state != CS_ON || !c->cur) { val_free(&a); fail(h, E_DATA_RECORD_NONE); }
				if (!c->upd) {
					c->upd = row_new(c->t);
					for (int k = 0; k < c->t->ncols; k++) { val_free(&c->upd->v[k]); val_copy(&c->upd->v[k], &c->cur->v[k]); }
				}
				d = &c->upd->v[col];
			}
			else d = &c->ins->v[col];
			val_free(d);
			*d = a;
			break;
		}
		case I_CursorSelect: {
			Cursor *c = cursor_at(h, f, index);
			c->exact = flags & 1;
			c->rangen = c->nsearch;
			for (int k = 0; k < c->nsearch; k++) {
				Value *d = &c->range->v[c->x->cols[k]];
				val_free(d);
				*d = c->search[k];
				val_null(&c->search[k], T_UNDEFINED);
			}
			c->nsearch = 0;
			c->state = CS_BEFORE;
			c->selected = 1;
			c->cur = NULL;
			break;
		}
		case I_CursorMove: { Cursor *c = cursor_at(h, f, index); val_int(&r, T_BIT, cursor_move(c)); push(h, &r); break; }
		case I_CursorClear: { Cursor *c = cursor_at(h, f, index); c->state = CS_CLEARED; c->cur = NULL; break; }
		case I_CursorGetProperty: {
			Cursor *c = cursor_at(h, f, index);
			val_int(&r, T_BIT, flags == CP_ISCLEARED ? c->state == CS_CLEARED : c->state == CS_ON);
			push(h, &r);
			break;
		}
		case I_CursorInsert: {
			Catalog *cat = catalog(h);
			Cursor *c = cursor_at(h, f, index);
			Table *t = c->t;
			Row *row = c->ins;
			if (t->identcol >= 0 && (flags != DC_INSERTIDENTITY || row->v[t->identcol].isnull)) {
				val_free(&row->v[t->identcol]);
				val_int(&row->v[t->identcol], t->cols[t->identcol].type, t->nextident);
			}
			int s = row_insert(cat, t, row);
			if (s) fail(h, s);
			c->ins = row_new(t);
			break;
		}
		case I_CursorUpdate: {
			Catalog *cat = catalog(h);
			Cursor *c = cursor_at(h, f, index);
			if (c->state != CS_ON || !c->cur) fail(h, E_DATA_RECORD_NONE);
			if (!c->upd) break;
			Row *old = c->cur, *row = c->upd;
			c->upd = NULL;
			row_delete(cat, c->t, old);
			int s = row_insert(cat, c->t, row);
			if (s) { row_free(c->t, row); fail(h, s); }
			c->cur = row;
			break;
		}
		case I_CursorDelete: {
			Catalog *cat = catalog(h);
			Cursor *c = cursor_at(h, f, index);
			if (c->state != CS_ON || !c->cur) fail(h, E_DATA_RECORD_NONE);
			row_delete(cat, c->t, c->cur);
			break;
		}

		/* spoolers */
		case I_SpoolerCreate: {
			const unsigned char *q = data, *end = data + n;
			if (rd_varint(&q, end) != SPOOL_NODE_SLOT) fail(h, E_INSTRUCTION_ARGUMENT);
			int slot = -(int)rd_varint(&q, end);
			Spooler *s = xmalloc(sizeof *s);
			int names = (int)rd_varint(&q, end);
			s->nfields = (int)rd_varint(&q, end);
			if (s->nfields < 0 || s->nfields > 64) { free(s); fail(h, E_INSTRUCTION_ARGUMENT); }
			for (int k = 0; k < s->nfields; k++) {
				s->types[k] = (int)rd_varint(&q, end);
				rd_varint(&q, end);
				if (names) { int64_t l = rd_varint(&q, end); q += l; }
			}
			if (q < end && rd_varint(&q, end) == SPOOL_NODE_ORDER) {
				s->norder = (int)rd_varint(&q, end);
				for (int k = 0; k < s->norder && k < 64; k++) { s->order[k] = (int)rd_varint(&q, end); s->orderfield[k] = (int)rd_varint(&q, end) - 1; }
			}
			s->pos = -1;
			Value *v = element(h, f, slot);
			val_free(v);
			v->kind = VK_SPOOLER;
			v->obj = s;
			break;
		}
		case I_SpoolerOutput: {
			Spooler *s = spooler_at(h, f, index);
			if (h->sp < s->nfields) fail(h, E_INSTRUCTION_ARGUMENT);
			Value *row = xmalloc(sizeof(Value) * (size_t)(s->nfields + 1));
			for (int k = 0; k < s->nfields; k++) row[k] = h->stack[h->sp - 1 - k];
			h->sp -= s->nfields;
			if (s->n == s->cap) { s->cap = s->cap * 2 + 16; s->rows = xrealloc(s->rows, sizeof(Value *) * (size_t)s->cap); }
			s->rows[s->n++] = row;
			break;
		}
		case I_SpoolerSort: {
			Spooler *s = spooler_at(h, f, index);
			/* insertion sort keeps equal rows in their order */
			for (int k = 1; k < s->n; k++) {
				Value *row = s->rows[k];
				int j = k - 1;
				for (; j >= 0; j--) {
					int c = 0;
					for (int o = 0; o < s->norder && !c; o++) {
						int fld = s->orderfield[o];
						if (fld < 0 || fld >= s->nfields) continue;
						c = val_compare(&s->rows[j][fld], &row[fld]);
						if (s->order[o] == SO_DESC) c = -c;
					}
					if (c <= 0) break;
					s->rows[j + 1] = s->rows[j];
				}
				s->rows[j + 1] = row;
			}
			break;
		}
		case I_SpoolerOpen: spooler_at(h, f, index)->pos = -1; break;
		case I_SpoolerMove: { Spooler *s = spooler_at(h, f, index); if (s->pos < s->n) s->pos++; val_int(&r, T_BIT, s->pos < s->n); push(h, &r); break; }
		case I_SpoolerGetField: {
			Spooler *s = spooler_at(h, f, index);
			int fld = (int)(data[0] | data[1] << 8 | data[2] << 16 | (uint32_t)data[3] << 24) - 1;
			if (fld < 0 || fld >= s->nfields) fail(h, E_DATA_FIELD_INDEX_INVALID);
			if (s->pos < 0 || s->pos >= s->n) val_null(&r, s->types[fld]);
			else val_copy(&r, &s->rows[s->pos][fld]);
			push(h, &r);
			break;
		}
		case I_SpoolerClose: { Value *v = element(h, f, index); val_free(v); val_null(v, T_UNDEFINED); break; }

		/* catalog and schema */
		case I_CatalogMount: case I_CatalogOpen: case I_CatalogUnMount: {
			if (op == I_CatalogUnMount && !(flags & 1)) {
				if (h->catalog) { unlock(h); cat_unmount(h->catalog); cat_release(h->catalog); h->catalog = NULL; }
				break;
			}
			Value dir = pop(h), name = pop(h);
			if (op == I_CatalogMount) { Value dll = pop(h); val_free(&dll); }
			char *d = xmalloc((size_t)dir.len + 1), *nm = xmalloc((size_t)name.len + 1);
			memcpy(d, dir.p, (size_t)dir.len); memcpy(nm, name.p, (size_t)name.len);
			val_free(&dir); val_free(&name);
			unlock(h);
			if (h->catalog) { cat_release(h->catalog); h->catalog = NULL; }
			int s = S_OK;
			Catalog *c = cat_mount(d, nm, &s);
			free(d); free(nm);
			if (!c) fail(h, s);
			if (op == I_CatalogUnMount) { cat_unmount(c); cat_release(c); }
			else h->catalog = c;
			break;
		}
		case I_CatalogClose: unlock(h); if (h->catalog) { cat_release(h->catalog); h->catalog = NULL; } break;
		case I_SchemaRead: {
			Buf text = { 0 };
			cat_schema_text(catalog(h), &text);
			while ((text.n + 4) & 3) buf_byte(&text, ' ');
			emit(h, VDB_CLASS_SINGLE, I_SchemaData, 0, 0);
			buf_put(&h->out, text.d, text.n);
			for (int k = 0; k < 4; k++) buf_byte(&h->out, SCHEMA_EOF);
			buf_free(&text);
			break;
		}
		case I_SchemaCreateSchema: case I_SchemaCreateTable: case I_SchemaCreateProcedure: {
			const unsigned char *q = data, *end = data + n;
			int kind = (int)rd_varint(&q, end), sid = (int)rd_varint(&q, end), oid = (int)rd_varint(&q, end);
			int64_t tl = rd_varint(&q, end);
			if (tl < 0 || tl > end - q) fail(h, E_INSTRUCTION_ARGUMENT);
			const char *text = (const char *)q;
			q += tl;
			int64_t cl = q < end ? rd_varint(&q, end) : 0;
			if (cl < 0 || cl > end - q) cl = 0;
			int s = cat_create(catalog(h), kind, sid, oid, text, (int)tl, q, (int)cl, &h->lastschema);
			if (s) fail(h, s);
			schema_modified(h);
			break;
		}
		case I_SchemaDropTable: {
			if (n < 4) fail(h, E_INSTRUCTION_ARGUMENT);
			int s = cat_drop_table(catalog(h), u16(data), u16(data + 2));
			if (s) fail(h, s);
			schema_modified(h);
			break;
		}
		case I_LockSelect: catalog(h); break;
		case I_OptionSet: { b = pop(h); a = pop(h); val_free(&a); val_free(&b); break; }

		/* transactions */
		case I_TransactionBegin: catalog(h)->trandepth++; break;
		case I_TransactionComplete: {
			Catalog *c = catalog(h);
			if (c->trandepth <= 0) fail(h, E_ENGINE_STATE);
			if (!(flags & 1)) { cat_rollback(c, 0); c->trandepth = 0; }
			else if (--c->trandepth == 0 && cat_commit(c)) fail(h, E_ENGINE_STATE);
			break;
		}
		default:
			fail(h, E_INSTRUCTION_ARGUMENT);
		}
		pc = next;
		if (pc < 0) fail(h, E_INSTRUCTION_ARGUMENT);
	}
	if (result) { val_free(result); *result = f->retval; } else val_free(&f->retval);
	free(f->header.layout);
}

/* ---- entry points ---------------------------------------------------------------------------- */

VDB_EXPORT int VdbOpen(void **handle)
{
	Handle *h = xmalloc(sizeof *h);
	*handle = h;
	return 0;
}

VDB_EXPORT int VdbClose(void *handle)
{
	Handle *h = handle;
	if (!h) return E_ENGINE_STATE;
	if (h->catalog) cat_release(h->catalog);
	drop(h, h->sp);
	free(h->stack);
	buf_free(&h->out);
	buf_free(&h->joined);
	free(h);
	return 0;
}

/* runs one buffer of code; its results wait for VdbRead */
VDB_EXPORT int VdbWrite(void *handle, const unsigned char *code, int length)
{
	Handle *h = handle;
	if (!h || !code || length < 0) return E_INSTRUCTION_ARGUMENT;
	if (h->outpos >= h->out.n) { h->out.n = 0; h->outpos = 0; }
	h->status = S_OK;
	h->schemamodified = 0;
	h->lastschema = -1;
	h->depth = 0;
	int mark = -1;
	volatile int started = 0;
	if (setjmp(h->fail) == 0) {
		if (h->catalog) { catalog(h); mark = h->catalog->nchanges; started = 1; }
		run(h, code, length, 0, NULL);
	}
	drop(h, h->sp);
	if (h->catalog && h->locked) {
		Catalog *c = h->catalog;
		if (h->status) {
			/* a failed batch leaves no change behind; one open transaction keeps what came before */
			cat_rollback(c, c->trandepth > 0 && started ? mark : 0);
		}
		else if (c->trandepth == 0 && c->nchanges && cat_commit(c)) h->status = E_ENGINE_STATE;
	}
	unlock(h);
	if (h->status) {
		vdb_log("batch failed with status %d", h->status);
		emit(h, VDB_CLASS_SINGLE, I_RaiseError, 0, h->status);
	}
	return 0;
}

/* hands out the results in pieces of whole 4-byte words; validbytes is 0 once all are read */
VDB_EXPORT int VdbRead(void *handle, unsigned char *buffer, int length, int *validbytes)
{
	Handle *h = handle;
	if (!h || !validbytes) return E_INSTRUCTION_ARGUMENT;
	size_t left = h->out.n - h->outpos, n = (size_t)(length & ~3);
	if (n > left) n = left;
	if (n) memcpy(buffer, h->out.d + h->outpos, n);
	h->outpos += n;
	*validbytes = (int)n;
	if (h->outpos >= h->out.n) { h->out.n = 0; h->outpos = 0; }
	return 0;
}

VDB_EXPORT int VdbSetTraceOption(const char *name, int value)
{
	if (!name) return E_INSTRUCTION_ARGUMENT;
	if (!strcmp(name, "verbose") || !strcmp(name, "log-summary") || !strcmp(name, "locks") || !strcmp(name, "transaction"))
		vdb_trace_verbose = value;
	else if (!strcmp(name, "instrace")) vdb_trace_instructions = value;
	return 0;
}

VDB_EXPORT int DbgSpoolerRead(unsigned char *buffer, int length)
{
	pthread_mutex_lock(&g_log_lock);
	int n = (int)g_log.n < length ? (int)g_log.n : length;
	if (n > 0) {
		memcpy(buffer, g_log.d, (size_t)n);
		memmove(g_log.d, g_log.d + n, g_log.n - (size_t)n);
		g_log.n -= (size_t)n;
	}
	pthread_mutex_unlock(&g_log_lock);
	return n > 0 ? n : 0;
}
