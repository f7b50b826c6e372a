/*
 * Stands in for the value handling of SOLDATRA's native cursor library (libdb): typed values of the
 * virtual machine, their conversion (ConvertValue, CONVERT), the operators of BinaryOperation and
 * UnaryOperation (PhysicalSchema/OperatorIdentifier.cs), LIKE, and their encodings in the catalog
 * store and in Print results.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "libdb.h"

void *xmalloc(size_t n) { void *p = calloc(1, n ? n : 1); if (!p) abort(); return p; }
void *xrealloc(void *p, size_t n) { p = realloc(p, n ? n : 1); if (!p) abort(); return p; }
char *xstrdup(const char *s) { size_t n = strlen(s); char *r = xmalloc(n + 1); memcpy(r, s, n); return r; }

void buf_put(Buf *b, const void *p, size_t n)
{
	if (b->n + n > b->cap) {
		b->cap = (b->n + n) * 2 + 64;
		b->d = xrealloc(b->d, b->cap);
	}
	if (n) memcpy(b->d + b->n, p, n);
	b->n += n;
}
void buf_byte(Buf *b, int c) { unsigned char x = (unsigned char)c; buf_put(b, &x, 1); }
void buf_u32(Buf *b, uint32_t v) { unsigned char x[4] = { v, v >> 8, v >> 16, v >> 24 }; buf_put(b, x, 4); }
void buf_varint(Buf *b, int64_t v)
{
	uint64_t z = ((uint64_t)v << 1) ^ (uint64_t)(v >> 63);
	while (z >= 0x80) { buf_byte(b, (int)(0x80 | (z & 0x7F))); z >>= 7; }
	buf_byte(b, (int)z);
}
void buf_varbuf(Buf *b, const void *p, size_t n) { buf_varint(b, (int64_t)n); buf_put(b, p, n); }
void buf_str(Buf *b, const char *s) { buf_put(b, s, strlen(s)); }
void buf_free(Buf *b) { free(b->d); b->d = NULL; b->n = b->cap = 0; }

int64_t rd_varint(const unsigned char **p, const unsigned char *end)
{
	uint64_t z = 0;
	int shift = 0;
	while (*p < end && shift < 70) {
		unsigned char c = *(*p)++;
		z |= (uint64_t)(c & 0x7F) << shift;
		shift += 7;
		if (!(c & 0x80)) break;
	}
	return (int64_t)(z >> 1) ^ -(int64_t)(z & 1);
}

int val_is_string(int t) { return t == T_VARCHAR || t == T_TEXT || t == T_NETWORK_CHAR; }
int val_is_binary(int t) { return t == T_BINARY || t == T_VARBINARY || t == T_IMAGE || t == T_NETWORK_BINARY; }
int val_is_numeric(int t) { return t == T_BIT || t == T_INT || t == T_BIGINT || t == T_FLOAT || t == T_DATETIME; }

void val_null(Value *v, int type) { memset(v, 0, sizeof *v); v->type = (unsigned char)type; v->isnull = 1; }
void val_int(Value *v, int type, int64_t i)
{
	memset(v, 0, sizeof *v);
	v->type = (unsigned char)type;
	if (type == T_INT) i = (int32_t)i;
	if (type == T_BIT) i = i != 0;
	v->i = i;
}
void val_float(Value *v, double f) { memset(v, 0, sizeof *v); v->type = T_FLOAT; v->f = f; }
void val_bytes(Value *v, int type, const void *p, int len)
{
	memset(v, 0, sizeof *v);
	v->type = (unsigned char)type;
	v->p = xmalloc((size_t)len + 1);
	if (len) memcpy(v->p, p, (size_t)len);
	v->len = len;
}

void val_free(Value *v)
{
	if (v->kind == VK_CURSOR && v->obj) cursor_free(v->obj);
	if (v->kind == VK_SPOOLER && v->obj) spooler_free(v->obj);
	free(v->p);
	memset(v, 0, sizeof *v);
	v->isnull = 1;
}

void val_copy(Value *dst, const Value *src)
{
	*dst = *src;
	dst->kind = VK_DATA;
	dst->obj = NULL;
	if (src->p) {
		dst->p = xmalloc((size_t)src->len + 1);
		memcpy(dst->p, src->p, (size_t)src->len);
	}
}

int val_truth(const Value *v)
{
	if (v->isnull) return 0;
	if (v->type == T_FLOAT) return v->f != 0;
	if (v->p) return v->len != 0;
	return v->i != 0;
}

static double as_double(const Value *v) { return v->type == T_FLOAT ? v->f : (double)v->i; }

int val_compare(const Value *a, const Value *b)
{
	if (a->isnull || b->isnull) return a->isnull == b->isnull ? 0 : (a->isnull ? -1 : 1);
	if ((val_is_string(a->type) || val_is_binary(a->type)) && (val_is_string(b->type) || val_is_binary(b->type))) {
		int n = a->len < b->len ? a->len : b->len;
		int r = n ? memcmp(a->p, b->p, (size_t)n) : 0;
		if (r) return r < 0 ? -1 : 1;
		return a->len == b->len ? 0 : (a->len < b->len ? -1 : 1);
	}
	if (val_is_numeric(a->type) && val_is_numeric(b->type)) {
		if (a->type == T_FLOAT || b->type == T_FLOAT) {
			double x = as_double(a), y = as_double(b);
			return x < y ? -1 : (x > y ? 1 : 0);
		}
		return a->i < b->i ? -1 : (a->i > b->i ? 1 : 0);
	}
	/* a number against text: compare as numbers */
	Value x, y;
	val_copy(&x, a); val_copy(&y, b);
	int r = 0;
	if (!val_convert(&x, T_FLOAT) && !val_convert(&y, T_FLOAT))
		r = x.f < y.f ? -1 : (x.f > y.f ? 1 : 0);
	val_free(&x); val_free(&y);
	return r;
}

/* days since 1601-01-01 from a civil date, and back (proleptic Gregorian) */
static int64_t days_from_civil(int64_t y, int m, int d)
{
	y -= m <= 2;
	int64_t era = (y >= 0 ? y : y - 399) / 400;
	int64_t yoe = y - era * 400;
	int64_t doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
	int64_t doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
	return era * 146097 + doe - 719468 + 134774;   /* 1970-01-01 is day 134774 after 1601-01-01 */
}
static void civil_from_days(int64_t z, int *y, int *m, int *d)
{
	z = z - 134774 + 719468;
	int64_t era = (z >= 0 ? z : z - 146096) / 146097;
	int64_t doe = z - era * 146097;
	int64_t yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
	int64_t doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
	int64_t mp = (5 * doy + 2) / 153;
	*d = (int)(doy - (153 * mp + 2) / 5 + 1);
	*m = (int)(mp < 10 ? mp + 3 : mp - 9);
	*y = (int)(yoe + era * 400 + (*m <= 2));
}

static int parse_datetime(const char *s, int64_t *ticks)
{
	int y = 0, mo = 0, d = 0, h = 0, mi = 0, se = 0, frac = 0, n = 0, fd = 0;
	if (sscanf(s, "%d-%d-%d%n", &y, &mo, &d, &n) < 3 || mo < 1 || mo > 12 || d < 1 || d > 31) return 0;
	s += n;
	if (*s == 'T' || *s == ' ') {
		s++;
		if (sscanf(s, "%d:%d%n", &h, &mi, &n) >= 2) {
			s += n;
			if (*s == ':' && sscanf(s + 1, "%d%n", &se, &n) >= 1) {
				s += 1 + n;
				if (*s == '.') {
					for (s++; *s >= '0' && *s <= '9'; s++, fd++) if (fd < 7) frac = frac * 10 + (*s - '0');
					for (; fd < 7; fd++) frac *= 10;
				}
			}
		}
	}
	*ticks = days_from_civil(y, mo, d) * TICKS_PER_DAY + ((int64_t)h * 3600 + mi * 60 + se) * 10000000LL + frac;
	return 1;
}

static void format_value(const Value *v, char *out, size_t cap)
{
	if (v->type == T_FLOAT) {
		snprintf(out, cap, "%.15g", v->f);
	}
	else if (v->type == T_DATETIME) {
		int y, m, d;
		int64_t days = v->i / TICKS_PER_DAY, rest = v->i % TICKS_PER_DAY;
		civil_from_days(days, &y, &m, &d);
		int64_t secs = rest / 10000000LL;
		snprintf(out, cap, "%04d-%02d-%02d %02d:%02d:%02d", y, m, d, (int)(secs / 3600), (int)(secs / 60 % 60), (int)(secs % 60));
	}
	else {
		snprintf(out, cap, "%lld", (long long)v->i);
	}
}

int val_convert(Value *v, int type)
{
	type &= VDB_TYPE_MASK;
	if (type == T_UNDEFINED || type == v->type) return S_OK;
	if (v->isnull) { v->type = (unsigned char)type; return S_OK; }
	Value r;
	if (val_is_string(type) || val_is_binary(type)) {
		if (v->p) { v->type = (unsigned char)type; return S_OK; }
		if (val_is_binary(type)) {
			unsigned char b[8];
			int n = v->type == T_INT || v->type == T_BIT ? 4 : 8;
			for (int k = 0; k < n; k++) b[k] = (unsigned char)(v->i >> (8 * (n - 1 - k)));
			val_bytes(&r, type, b, n);
		}
		else {
			char text[64];
			format_value(v, text, sizeof text);
			val_bytes(&r, type, text, (int)strlen(text));
		}
	}
	else if (val_is_numeric(type)) {
		if (v->p) {
			char *text = xmalloc((size_t)v->len + 1), *end;
			memcpy(text, v->p, (size_t)v->len);
			if (type == T_DATETIME) {
				int64_t t;
				int ok = parse_datetime(text, &t);
				free(text);
				if (!ok) return E_TYPE_INCOMPATIBLE;
				val_int(&r, T_DATETIME, t);
			}
			else if (type == T_FLOAT) {
				double f = strtod(text, &end);
				int bad = end == text;
				free(text);
				if (bad) return E_TYPE_INCOMPATIBLE;
				val_float(&r, f);
			}
			else {
				long long i = strtoll(text, &end, 10);
				while (*end == ' ') end++;
				int bad = end == text || (*end && *end != '.');
				free(text);
				if (bad) return E_TYPE_INCOMPATIBLE;
				val_int(&r, type, i);
			}
		}
		else if (type == T_FLOAT) val_float(&r, as_double(v));
		else val_int(&r, type, v->type == T_FLOAT ? (int64_t)v->f : v->i);
	}
	else return E_TYPE_UNDEFINED;
	val_free(v);
	*v = r;
	return S_OK;
}

/* LIKE with % and _ */
static int like(const unsigned char *s, int sn, const unsigned char *p, int pn)
{
	while (pn > 0) {
		if (*p == '%') {
			while (pn > 0 && *p == '%') { p++; pn--; }
			if (!pn) return 1;
			for (int k = 0; k <= sn; k++) if (like(s + k, sn - k, p, pn)) return 1;
			return 0;
		}
		if (!sn) return 0;
		if (*p != '_' && *p != *s) return 0;
		p++; pn--; s++; sn--;
	}
	return sn == 0;
}

static int numeric_rank(int t) { return t == T_FLOAT ? 3 : (t == T_BIGINT || t == T_DATETIME ? 2 : 1); }

int val_binary(Value *r, int op, const Value *a, const Value *b)
{
	if (op == OP_AND || op == OP_OR) {
		int ta = val_truth(a), tb = val_truth(b);
		if (op == OP_AND) {
			if ((!a->isnull && !ta) || (!b->isnull && !tb)) val_int(r, T_BIT, 0);
			else if (a->isnull || b->isnull) val_null(r, T_BIT);
			else val_int(r, T_BIT, 1);
		}
		else {
			if (ta || tb) val_int(r, T_BIT, 1);
			else if (a->isnull || b->isnull) val_null(r, T_BIT);
			else val_int(r, T_BIT, 0);
		}
		return S_OK;
	}
	int compare = op >= OP_EQ && op <= OP_GT;
	if (a->isnull || b->isnull) {
		val_null(r, compare || op == OP_LIKE ? T_BIT : (a->isnull ? b->type : a->type));
		return S_OK;
	}
	if (compare) {
		int c = val_compare(a, b);
		int t = op == OP_EQ ? c == 0 : op == OP_NE ? c != 0 : op == OP_LT ? c < 0 : op == OP_LE ? c <= 0 : op == OP_GE ? c >= 0 : c > 0;
		val_int(r, T_BIT, t);
		return S_OK;
	}
	if (op == OP_LIKE) {
		Value x, y;
		val_copy(&x, a); val_copy(&y, b);
		val_convert(&x, T_VARCHAR); val_convert(&y, T_VARCHAR);
		val_int(r, T_BIT, like(x.p, x.len, y.p, y.len));
		val_free(&x); val_free(&y);
		return S_OK;
	}
	if (op == OP_ADD && (a->p || b->p)) {
		Value x, y;
		val_copy(&x, a); val_copy(&y, b);
		int type = a->p ? a->type : b->type;
		val_convert(&x, type); val_convert(&y, type);
		val_bytes(r, type, x.p, x.len);
		r->p = xrealloc(r->p, (size_t)x.len + y.len + 1);
		memcpy(r->p + x.len, y.p, (size_t)y.len);
		r->len = x.len + y.len;
		val_free(&x); val_free(&y);
		return S_OK;
	}
	Value x, y;
	val_copy(&x, a); val_copy(&y, b);
	if (x.p && val_convert(&x, T_FLOAT)) { val_free(&x); val_free(&y); return E_TYPE_INCOMPATIBLE; }
	if (y.p && val_convert(&y, T_FLOAT)) { val_free(&x); val_free(&y); return E_TYPE_INCOMPATIBLE; }
	int rank = numeric_rank(x.type) > numeric_rank(y.type) ? numeric_rank(x.type) : numeric_rank(y.type);
	int status = S_OK;
	if (rank == 3 && op != OP_BITAND && op != OP_BITOR) {
		double p = as_double(&x), q = as_double(&y), v = 0;
		switch (op) {
		case OP_ADD: v = p + q; break;
		case OP_SUB: v = p - q; break;
		case OP_MUL: v = p * q; break;
		case OP_DIV: if (q == 0) status = E_INSTRUCTION_ARGUMENT; else v = p / q; break;
		case OP_MOD: if (q == 0) status = E_INSTRUCTION_ARGUMENT; else v = p - (double)(int64_t)(p / q) * q; break;
		default: status = E_INSTRUCTION_ARGUMENT;
		}
		val_float(r, v);
	}
	else {
		int64_t p = x.type == T_FLOAT ? (int64_t)x.f : x.i, q = y.type == T_FLOAT ? (int64_t)y.f : y.i, v = 0;
		switch (op) {
		case OP_ADD: v = p + q; break;
		case OP_SUB: v = p - q; break;
		case OP_MUL: v = p * q; break;
		case OP_DIV: if (q == 0) status = E_INSTRUCTION_ARGUMENT; else v = p / q; break;
		case OP_MOD: if (q == 0) status = E_INSTRUCTION_ARGUMENT; else v = p % q; break;
		case OP_BITAND: v = p & q; break;
		case OP_BITOR: v = p | q; break;
		default: status = E_INSTRUCTION_ARGUMENT;
		}
		val_int(r, rank == 2 ? (x.type == T_DATETIME ? T_DATETIME : T_BIGINT) : T_INT, v);
	}
	val_free(&x); val_free(&y);
	return status;
}

int val_unary(Value *r, int op, const Value *a)
{
	if (op == OP_ISNULL) { val_int(r, T_BIT, a->isnull); return S_OK; }
	if (a->isnull) { val_null(r, op == OP_NOT ? T_BIT : a->type); return S_OK; }
	switch (op) {
	case OP_NOT: val_int(r, T_BIT, !val_truth(a)); return S_OK;
	case OP_NEG:
		if (a->type == T_FLOAT) val_float(r, -a->f);
		else if (a->p) return E_TYPE_INCOMPATIBLE;
		else val_int(r, a->type, -a->i);
		return S_OK;
	case OP_BITNOT:
		if (a->p || a->type == T_FLOAT) return E_TYPE_INCOMPATIBLE;
		val_int(r, a->type, a->type == T_BIT ? !a->i : ~a->i);
		return S_OK;
	}
	return E_INSTRUCTION_ARGUMENT;
}

/* the store's encoding: type, null flag, then the value */
void val_serialize(Buf *b, const Value *v)
{
	buf_byte(b, v->type);
	buf_byte(b, v->isnull);
	if (v->isnull) return;
	if (v->p) buf_varbuf(b, v->p, (size_t)v->len);
	else if (v->type == T_FLOAT) buf_put(b, &v->f, 8);
	else buf_varint(b, v->i);
}

int val_deserialize(Value *v, const unsigned char **p, const unsigned char *end)
{
	if (end - *p < 2) return 0;
	int type = *(*p)++, isnull = *(*p)++;
	if (isnull) { val_null(v, type); return 1; }
	if (val_is_string(type) || val_is_binary(type)) {
		int64_t n = rd_varint(p, end);
		if (n < 0 || n > end - *p) return 0;
		val_bytes(v, type, *p, (int)n);
		*p += n;
	}
	else if (type == T_FLOAT) {
		double f;
		if (end - *p < 8) return 0;
		memcpy(&f, *p, 8);
		*p += 8;
		val_float(v, f);
	}
	else val_int(v, type, rd_varint(p, end));
	return 1;
}

/* as the managed ExtractBareValue reads it: fixed values little-endian, others their bytes */
void val_bare(Buf *b, const Value *v)
{
	if (v->isnull) return;
	if (v->p) { buf_put(b, v->p, (size_t)v->len); return; }
	if (v->type == T_FLOAT) { buf_put(b, &v->f, 8); return; }
	int n = v->type == T_BIGINT || v->type == T_DATETIME ? 8 : 4;
	for (int k = 0; k < n; k++) buf_byte(b, (int)(v->i >> (8 * k)));
}
