/*
 * Stands in for the catalog layer of SOLDATRA's native cursor library (libdb): catalogs mounted by
 * directory and name, the schema objects kept as the SQL text the engine parses back
 * (Engine05Schema.LoadSchema), tables with their primary and unique key indexes, the changes of a
 * transaction, and the catalog store: one file "<catalog>.vdb" either in the directory given or,
 * for the "cs:" driver, inside the managed block-device container reached through the bridge of
 * vdb_contract.h. The store is a header (magic, start and end of the records) and appended records
 * (schema objects, dropped tables, inserted and deleted rows) that a mount replays; a mount that
 * replays many more records than the catalog holds writes the catalog anew (a file is replaced, a
 * container file gets the new records after the old and the header moves its start).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <fcntl.h>
#include <unistd.h>
#include "libdb.h"

#define STORE_MAGIC "VDB1"
#define STORE_HEADER 16
enum { REC_OBJECT = 1, REC_DROP = 2, REC_INSERT = 3, REC_DELETE = 4 };

static pthread_mutex_t g_catalogs_lock = PTHREAD_MUTEX_INITIALIZER;
static Catalog *g_catalogs;

/* ---- store ------------------------------------------------------------------------------ */

static int store_open(Store *s, const char *directory, const char *name)
{
	memset(s, 0, sizeof *s);
	s->fd = -1;
	char *file = xmalloc(strlen(name) + 8);
	sprintf(file, "%s.vdb", name);
	int ok = 0;
	if (!strncmp(directory, VDB_CONTAINER_DRIVER, strlen(VDB_CONTAINER_DRIVER))) {
		const char *at = strrchr(directory, '@');
		if (at) {
			s->bridge = (const vdb_block_device_bridge *)(uintptr_t)strtoull(at + 1, NULL, 16);
			char *key = xmalloc((size_t)(at - directory) + 1);
			memcpy(key, directory, (size_t)(at - directory));
			if (s->bridge) s->handle = s->bridge->open(key, file);
			ok = s->bridge && s->handle > 0;
			free(key);
		}
	}
	else {
		s->path = xmalloc(strlen(directory) + strlen(file) + 2);
		sprintf(s->path, "%s/%s", directory, file);
		s->fd = open(s->path, O_RDWR | O_CREAT, 0644);
		ok = s->fd >= 0;
	}
	free(file);
	return ok;
}

static int store_read(Store *s, int64_t offset, void *p, int n)
{
	if (s->bridge) return s->bridge->read(s->handle, offset, p, n);
	int total = 0;
	while (total < n) {
		ssize_t r = pread(s->fd, (char *)p + total, (size_t)(n - total), offset + total);
		if (r <= 0) break;
		total += (int)r;
	}
	return total;
}

static int store_write(Store *s, int64_t offset, const void *p, int n)
{
	if (s->bridge) return s->bridge->write(s->handle, offset, p, n);
	return pwrite(s->fd, p, (size_t)n, offset) == n ? 0 : -1;
}

static void store_close(Store *s)
{
	if (s->bridge && s->handle > 0) s->bridge->close(s->handle);
	if (s->fd >= 0) close(s->fd);
	free(s->path);
	s->path = NULL;
	s->fd = -1;
	s->handle = 0;
}

static int store_header(Store *s)
{
	unsigned char h[STORE_HEADER] = STORE_MAGIC;
	for (int k = 0; k < 4; k++) h[4 + k] = (unsigned char)(s->start >> (8 * k));
	for (int k = 0; k < 8; k++) h[8 + k] = (unsigned char)(s->end >> (8 * k));
	return store_write(s, 0, h, STORE_HEADER);
}

/* appends records (each: u32 length, then kind and payload) and moves the end */
static int store_append(Store *s, Buf *records)
{
	if (!records->n) return 0;
	if (store_write(s, s->end, records->d, (int)records->n)) return -1;
	s->end += (int64_t)records->n;
	return store_header(s);
}

static void record_begin(Buf *b, size_t *at, int kind) { *at = b->n; buf_u32(b, 0); buf_byte(b, kind); }
static void record_end(Buf *b, size_t at)
{
	uint32_t n = (uint32_t)(b->n - at - 4);
	for (int k = 0; k < 4; k++) b->d[at + k] = (unsigned char)(n >> (8 * k));
}

/* ---- rows and indexes ------------------------------------------------------------------- */

Row *row_new(Table *t)
{
	Row *r = xmalloc(sizeof *r);
	r->v = xmalloc(sizeof(Value) * (size_t)t->ncols);
	for (int k = 0; k < t->ncols; k++) val_null(&r->v[k], t->cols[k].type);
	return r;
}

void row_free(Table *t, Row *r)
{
	if (!r) return;
	for (int k = 0; k < t->ncols; k++) val_free(&r->v[k]);
	free(r->v);
	free(r);
}

int key_compare(const Index *x, Row *a, Row *b, int n)
{
	for (int k = 0; k < n && k < x->ncols; k++) {
		int c = val_compare(&a->v[x->cols[k]], &b->v[x->cols[k]]);
		if (c) return c;
	}
	return 0;
}

/* first position whose key is not less than r's */
static int lower_bound(Index *x, Row *r)
{
	int lo = 0, hi = x->n;
	while (lo < hi) {
		int mid = (lo + hi) / 2;
		if (key_compare(x, x->rows[mid], r, x->ncols) < 0) lo = mid + 1; else hi = mid;
	}
	return lo;
}

static void log_change(Catalog *c, int insert, Table *t, Row *r)
{
	if (c->nchanges == c->capchanges) {
		c->capchanges = c->capchanges * 2 + 16;
		c->changes = xrealloc(c->changes, sizeof(Change) * (size_t)c->capchanges);
	}
	c->changes[c->nchanges++] = (Change){ insert, t, r };
}

static void index_remove(Index *x, Row *r)
{
	for (int pos = lower_bound(x, r); pos < x->n && !key_compare(x, x->rows[pos], r, x->ncols); pos++) {
		if (x->rows[pos] == r) {
			memmove(&x->rows[pos], &x->rows[pos + 1], sizeof(Row *) * (size_t)(x->n - pos - 1));
			x->n--;
			return;
		}
	}
}

static int table_insert(Table *t, Row *r)
{
	int pos[16];
	for (int k = 0; k < t->nidx; k++) {
		pos[k] = lower_bound(&t->idx[k], r);
		if (pos[k] < t->idx[k].n && !key_compare(&t->idx[k], t->idx[k].rows[pos[k]], r, t->idx[k].ncols))
			return E_OBJECT_EXISTS;
	}
	for (int k = 0; k < t->nidx; k++) {
		Index *x = &t->idx[k];
		if (x->n == x->cap) {
			x->cap = x->cap * 2 + 16;
			x->rows = xrealloc(x->rows, sizeof(Row *) * (size_t)x->cap);
		}
		memmove(&x->rows[pos[k] + 1], &x->rows[pos[k]], sizeof(Row *) * (size_t)(x->n - pos[k]));
		x->rows[pos[k]] = r;
		x->n++;
	}
	if (t->identcol >= 0 && !r->v[t->identcol].isnull && r->v[t->identcol].i >= t->nextident)
		t->nextident = r->v[t->identcol].i + 1;
	return S_OK;
}

int row_insert(Catalog *c, Table *t, Row *r)
{
	for (int k = 0; k < t->ncols; k++)
		if (r->v[k].isnull && !t->cols[k].nullable) return E_RECORD_FIELD_NULL;
	int status = table_insert(t, r);
	if (!status) log_change(c, 1, t, r);
	return status;
}

void row_delete(Catalog *c, Table *t, Row *r)
{
	for (int k = 0; k < t->nidx; k++) index_remove(&t->idx[k], r);
	log_change(c, 0, t, r);
}

/* ---- schema text -------------------------------------------------------------------------- */

typedef struct Lex { const char *s, *end; char tok[256]; int isword; } Lex;

/* reads one token: a word (bare, [bracketed] or "quoted"), a number, a string or one character */
static int lex(Lex *l)
{
	while (l->s < l->end && isspace((unsigned char)*l->s)) l->s++;
	l->tok[0] = 0;
	l->isword = 0;
	if (l->s >= l->end) return 0;
	size_t n = 0;
	char c = *l->s;
	if (c == '[' || c == '"') {
		char close = c == '[' ? ']' : '"';
		for (l->s++; l->s < l->end && *l->s != close; l->s++) if (n < sizeof l->tok - 1) l->tok[n++] = *l->s;
		if (l->s < l->end) l->s++;
		l->isword = 1;
	}
	else if (c == '\'') {
		for (l->s++; l->s < l->end; l->s++) {
			if (*l->s == '\'') { if (l->s + 1 < l->end && l->s[1] == '\'') l->s++; else { l->s++; break; } }
			if (n < sizeof l->tok - 1) l->tok[n++] = *l->s;
		}
	}
	else if (isalnum((unsigned char)c) || c == '_' || c == '@' || c == '#' || c == '$') {
		while (l->s < l->end && (isalnum((unsigned char)*l->s) || strchr("_@#$", *l->s))) {
			if (n < sizeof l->tok - 1) l->tok[n++] = *l->s;
			l->s++;
		}
		l->isword = 1;
	}
	else { l->tok[n++] = c; l->s++; }
	l->tok[n] = 0;
	return 1;
}

static int is(const Lex *l, const char *word) { return !strcasecmp(l->tok, word); }

/* skips to the matching close bracket of an open one just read */
static void skip_brackets(Lex *l)
{
	for (int depth = 1; depth > 0 && lex(l);) {
		if (is(l, "(")) depth++;
		else if (is(l, ")")) depth--;
	}
}

static int type_of(const char *name)
{
	static const struct { const char *n; int t; } map[] = {
		{ "BIT", T_BIT }, { "INT", T_INT }, { "INTEGER", T_INT }, { "SMALLINT", T_INT }, { "TINYINT", T_INT },
		{ "BIGINT", T_BIGINT }, { "FLOAT", T_FLOAT }, { "REAL", T_FLOAT }, { "DATETIME", T_DATETIME },
		{ "DATETIME2", T_DATETIME }, { "BINARY", T_BINARY }, { "VARBINARY", T_VARBINARY },
		{ "VARCHAR", T_VARCHAR }, { "NVARCHAR", T_VARCHAR }, { "CHAR", T_VARCHAR }, { "NCHAR", T_VARCHAR },
		{ "TEXT", T_TEXT }, { "NTEXT", T_TEXT }, { "IMAGE", T_IMAGE },
	};
	for (size_t k = 0; k < sizeof map / sizeof map[0]; k++) if (!strcasecmp(name, map[k].n)) return map[k].t;
	return T_UNDEFINED;
}

static int column_of(Table *t, const char *name)
{
	for (int k = 0; k < t->ncols; k++) if (!strcasecmp(t->cols[k].name, name)) return k;
	return -1;
}

/* "( col, col )" of a key constraint into an index */
static int parse_key(Lex *l, Table *t, int primary)
{
	while (lex(l) && (is(l, "CLUSTERED") || is(l, "NONCLUSTERED") || is(l, "KEY")));
	if (!is(l, "(") || t->nidx >= 16) return E_BAD_SCHEMA;
	Index x = { 0 };
	while (lex(l) && !is(l, ")")) {
		if (is(l, ",") || is(l, "ASC") || is(l, "DESC")) continue;
		int col = column_of(t, l->tok);
		if (col < 0 || x.ncols >= 16) return E_BAD_SCHEMA;
		x.cols[x.ncols++] = col;
	}
	if (primary) {
		if (t->idx[0].ncols) return E_BAD_SCHEMA;
		t->idx[0] = x;
	}
	else t->idx[t->nidx++] = x;
	return S_OK;
}

/* the columns and keys of "CREATE TABLE [id] name ( ... )", from just after the name; commas
   between the items may be left out, as the engine's own parser allows */
static int parse_table(Lex *l, Table *t)
{
	if (!lex(l) || !is(l, "(")) return E_BAD_SCHEMA;
	t->nidx = 1;
	t->identcol = -1;
	t->nextident = 1;
	int status = S_OK, again = 0;
	while (!status && (again || lex(l)) && !is(l, ")")) {
		again = 0;
		if (is(l, ",")) continue;
		if (is(l, "CONSTRAINT")) { lex(l); lex(l); }
		if (is(l, "PRIMARY")) { status = parse_key(l, t, 1); continue; }
		if (is(l, "UNIQUE")) { status = parse_key(l, t, 0); continue; }
		if (is(l, "FOREIGN") || is(l, "CHECK")) {
			while (lex(l) && !is(l, ",") && !is(l, ")") && !is(l, "CONSTRAINT")) if (is(l, "(")) skip_brackets(l);
			again = 1;
			continue;
		}
		t->cols = xrealloc(t->cols, sizeof(Column) * (size_t)(t->ncols + 1));
		Column *col = &t->cols[t->ncols++];
		memset(col, 0, sizeof *col);
		col->name = xstrdup(l->tok);
		col->nullable = 1;
		lex(l);
		col->type = type_of(l->tok);
		if (col->type == T_UNDEFINED) return E_TYPE_UNDEFINED;
		/* attributes until a comma, the end, or the next item's first word */
		while (lex(l)) {
			if (is(l, "(")) {
				if (lex(l)) col->maxlen = atoi(l->tok);
				if (!is(l, ")")) skip_brackets(l);
			}
			else if (is(l, "NOT")) { lex(l); col->nullable = 0; }
			else if (is(l, "NULL") || is(l, "KEY") || is(l, "CLUSTERED") || is(l, "NONCLUSTERED")) continue;
			else if (is(l, "IDENTITY")) {
				t->identcol = t->ncols - 1;
				const char *save = l->s;
				if (lex(l) && is(l, "(")) skip_brackets(l); else l->s = save;
			}
			else if (is(l, "DEFAULT")) { lex(l); if (is(l, "(")) skip_brackets(l); }
			else if (is(l, "PRIMARY")) {
				t->idx[0].ncols = 1;
				t->idx[0].cols[0] = t->ncols - 1;
			}
			else if (is(l, "UNIQUE") && t->nidx < 16) {
				Index x = { 0 };
				x.ncols = 1;
				x.cols[0] = t->ncols - 1;
				t->idx[t->nidx++] = x;
			}
			else { again = !is(l, ","); break; }
		}
	}
	if (status) return status;
	if (!t->idx[0].ncols) {
		/* without a primary key every column is the key */
		for (int k = 0; k < t->ncols && k < 16; k++) t->idx[0].cols[t->idx[0].ncols++] = k;
	}
	return t->ncols ? S_OK : E_BAD_SCHEMA;
}

/* the object text with its number right after the CREATE keyword, as the engine parses it back */
static char *numbered_text(const char *sql, int sqllen, int id)
{
	Lex l = { sql, sql + sqllen };
	lex(&l);                       /* CREATE */
	lex(&l);                       /* SCHEMA, TABLE, PROCEDURE */
	const char *insert = l.s;
	lex(&l);
	int numbered = l.tok[0] && isdigit((unsigned char)l.tok[0]);
	Buf b = { 0 };
	buf_put(&b, sql, (size_t)(insert - sql));
	if (!numbered) {
		char num[16];
		sprintf(num, " %d", id);
		buf_str(&b, num);
	}
	buf_put(&b, insert, (size_t)(sql + sqllen - insert));
	buf_byte(&b, 0);
	return (char *)b.d;
}

static Schema *schema_by_id(Catalog *c, int id) { for (Schema *s = c->schemas; s; s = s->next) if (s->id == id) return s; return NULL; }
static Schema *schema_by_name(Catalog *c, const char *n) { for (Schema *s = c->schemas; s; s = s->next) if (!strcasecmp(s->name, n)) return s; return NULL; }

Table *cat_table(Catalog *c, int schemaid, int tableid)
{
	for (Table *t = c->tables; t; t = t->next) if (t->id == tableid && t->schemaid == schemaid) return t;
	return NULL;
}

Procedure *cat_procedure(Catalog *c, const char *name)
{
	const char *dot = strrchr(name, '.');
	if (dot) name = dot + 1;
	for (Procedure *p = c->procedures; p; p = p->next) if (!strcasecmp(p->name, name)) return p;
	return NULL;
}

static int name_taken(Catalog *c, int schemaid, const char *name)
{
	for (Table *t = c->tables; t; t = t->next) if (t->schemaid == schemaid && !strcasecmp(t->name, name)) return 1;
	for (Procedure *p = c->procedures; p; p = p->next) if (p->schemaid == schemaid && !strcasecmp(p->name, name)) return 1;
	return 0;
}

static void append_last(void **head, void *item, size_t nextoffset)
{
	void **link = head;
	while (*link) link = (void **)((char *)*link + nextoffset);
	*link = item;
}

static void table_free(Table *t)
{
	Index *x = &t->idx[0];
	for (int k = 0; k < x->n; k++) row_free(t, x->rows[k]);
	for (int k = 0; k < t->nidx; k++) free(t->idx[k].rows);
	for (int k = 0; k < t->ncols; k++) free(t->cols[k].name);
	free(t->cols);
	free(t->name);
	free(t->sql);
	free(t);
}

/*
 * Keeps a schema object: kind 1 schema, 2 table, 3 procedure (JIT/SchemaDataWriter.cs), with the
 * object number given or, when -1, the next one; a table or procedure of schema -1 belongs to the
 * schema its name qualifies, else to the schema created last in this batch (lastschema), else to
 * "user" (made when missing). code is a procedure's compiled code, run on EXECUTE.
 */
static int create_object(Catalog *c, int kind, int schemaid, int objid, const char *sql, int sqllen,
	const unsigned char *code, int codelen, int *lastschema, int replaying)
{
	int status = S_OK;
	if (kind == SK_SCHEMA) {
		int id = objid >= 0 ? objid : c->lastschema + 1;
		if (schema_by_id(c, id)) return E_OBJECT_EXISTS;
		char *text = numbered_text(sql, sqllen, id);
		Lex l = { text, text + strlen(text) };
		lex(&l); lex(&l); lex(&l); lex(&l);
		if (!l.isword) { free(text); return E_BAD_SCHEMA; }
		if (schema_by_name(c, l.tok)) { free(text); return E_OBJECT_EXISTS; }
		Schema *s = xmalloc(sizeof *s);
		s->id = id;
		s->name = xstrdup(l.tok);
		s->sql = text;
		append_last((void **)&c->schemas, s, offsetof(Schema, next));
		if (id > c->lastschema) c->lastschema = id;
		if (lastschema) *lastschema = id;
		return S_OK;
	}
	/* the name, and the schema it qualifies */
	Lex l = { sql, sql + sqllen };
	lex(&l);
	int alter = is(&l, "ALTER");
	lex(&l);                       /* CREATE|ALTER TABLE|PROCEDURE */
	const char *save = l.s;
	lex(&l);
	if (!isdigit((unsigned char)l.tok[0])) l.s = save;
	char qualifier[256] = "", name[256] = "";
	lex(&l);
	snprintf(name, sizeof name, "%s", l.tok);
	save = l.s;
	lex(&l);
	if (is(&l, ".")) { snprintf(qualifier, sizeof qualifier, "%s", name); lex(&l); snprintf(name, sizeof name, "%s", l.tok); }
	else l.s = save;
	Schema *s = NULL;
	if (schemaid >= 0) s = schema_by_id(c, schemaid);
	if (!s && qualifier[0]) s = schema_by_name(c, qualifier);
	if (!s && lastschema && *lastschema >= 0) s = schema_by_id(c, *lastschema);
	if (!s && !qualifier[0]) s = schema_by_name(c, "user");
	if (!s && !qualifier[0] && !c->schemas) {
		const char *def = "CREATE SCHEMA user";
		create_object(c, SK_SCHEMA, -1, -1, def, (int)strlen(def), NULL, 0, NULL, replaying);
		s = schema_by_name(c, "user");
	}
	if (!s) return E_SCHEMA_NOT_FOUND;
	/* ALTER PROCEDURE, and a procedure read again from the store, replace the one of that name */
	if (kind == SK_PROCEDURE && (alter || replaying)) {
		for (Procedure **link = &c->procedures; *link; link = &(*link)->next) {
			Procedure *old = *link;
			if (old->schemaid != s->id || strcasecmp(old->name, name)) continue;
			if (objid < 0) objid = old->id;
			*link = old->next;
			free(old->name); free(old->sql); free(old->code); free(old);
			break;
		}
	}
	if (!name[0] || name_taken(c, s->id, name)) return name[0] ? E_OBJECT_EXISTS : E_BAD_SCHEMA;
	/* a number not given is the next one in the schema, as reading the catalog back numbers it */
	int id = objid;
	if (id < 0) {
		id = 0;
		for (Table *t = c->tables; t && kind == SK_TABLE; t = t->next) if (t->schemaid == s->id && t->id >= id) id = t->id + 1;
		for (Procedure *p = c->procedures; p && kind == SK_PROCEDURE; p = p->next) if (p->schemaid == s->id && p->id >= id) id = p->id + 1;
	}
	else if (kind == SK_TABLE && cat_table(c, s->id, id)) return E_OBJECT_EXISTS;
	char *text = numbered_text(sql, sqllen, id);
	if (alter) {
		/* kept as the CREATE the catalog's text is made of */
		char *a = text;
		while (isspace((unsigned char)*a)) a++;
		char *created = xmalloc(strlen(text) + 2);
		sprintf(created, "%.*sCREATE%s", (int)(a - text), text, a + 5);
		free(text);
		text = created;
	}
	l = (Lex){ text, text + strlen(text) };
	lex(&l); lex(&l); lex(&l); lex(&l);     /* CREATE TABLE number name */
	save = l.s;
	if (lex(&l) && is(&l, ".")) lex(&l); else l.s = save;
	if (kind == SK_TABLE) {
		Table *t = xmalloc(sizeof *t);
		t->schemaid = s->id;
		t->id = id;
		t->name = xstrdup(name);
		t->sql = text;
		status = parse_table(&l, t);
		if (status) { table_free(t); return status; }
		append_last((void **)&c->tables, t, offsetof(Table, next));
	}
	else {
		Procedure *p = xmalloc(sizeof *p);
		p->schemaid = s->id;
		p->id = id;
		p->name = xstrdup(name);
		p->sql = text;
		if (codelen > 0) {
			p->code = xmalloc((size_t)codelen);
			memcpy(p->code, code, (size_t)codelen);
			p->codelen = codelen;
		}
		append_last((void **)&c->procedures, p, offsetof(Procedure, next));
	}
	return S_OK;
}

int cat_create(Catalog *c, int kind, int schemaid, int objid, const char *sql, int sqllen,
	const unsigned char *code, int codelen, int *lastschema)
{
	int before = c->lastschema;
	if (lastschema && *lastschema < -1) *lastschema = -1;
	int status = create_object(c, kind, schemaid, objid, sql, sqllen, code, codelen, lastschema, 0);
	if (status) return status;
	/* persist the object as kept, with its number, and a schema made on the way first */
	Buf b = { 0 };
	size_t at;
	for (Schema *s = c->schemas; s; s = s->next) {
		if (s->id <= before) continue;
		record_begin(&b, &at, REC_OBJECT);
		buf_varint(&b, SK_SCHEMA); buf_varint(&b, s->id); buf_varint(&b, s->id);
		buf_varbuf(&b, s->sql, strlen(s->sql)); buf_varbuf(&b, "", 0);
		record_end(&b, at);
	}
	if (kind == SK_TABLE) {
		Table *t = c->tables;
		while (t->next) t = t->next;
		record_begin(&b, &at, REC_OBJECT);
		buf_varint(&b, SK_TABLE); buf_varint(&b, t->schemaid); buf_varint(&b, t->id);
		buf_varbuf(&b, t->sql, strlen(t->sql)); buf_varbuf(&b, "", 0);
		record_end(&b, at);
	}
	else if (kind == SK_PROCEDURE) {
		Procedure *p = c->procedures;
		while (p->next) p = p->next;
		record_begin(&b, &at, REC_OBJECT);
		buf_varint(&b, SK_PROCEDURE); buf_varint(&b, p->schemaid); buf_varint(&b, p->id);
		buf_varbuf(&b, p->sql, strlen(p->sql)); buf_varbuf(&b, p->code, (size_t)p->codelen);
		record_end(&b, at);
	}
	status = store_append(&c->store, &b) ? E_ENGINE_STATE : S_OK;
	buf_free(&b);
	return status;
}

static int drop_table(Catalog *c, int schemaid, int tableid)
{
	for (Table **link = &c->tables; *link; link = &(*link)->next) {
		Table *t = *link;
		if (t->schemaid != schemaid || t->id != tableid) continue;
		/* a change of the table still pending goes with it */
		for (int k = 0; k < c->nchanges; k++) {
			if (c->changes[k].table != t) continue;
			if (!c->changes[k].insert) row_free(t, c->changes[k].row);
			c->changes[k].table = NULL;
		}
		*link = t->next;
		table_free(t);
		return S_OK;
	}
	return E_TABLE_UNRESOLVED;
}

int cat_drop_table(Catalog *c, int schemaid, int tableid)
{
	int status = drop_table(c, schemaid, tableid);
	if (status) return status;
	Buf b = { 0 };
	size_t at;
	record_begin(&b, &at, REC_DROP);
	buf_varint(&b, schemaid); buf_varint(&b, tableid);
	record_end(&b, at);
	status = store_append(&c->store, &b) ? E_ENGINE_STATE : S_OK;
	buf_free(&b);
	return status;
}

/* every schema, then its tables in number order, then its procedures */
void cat_schema_text(Catalog *c, Buf *out)
{
	for (Schema *s = c->schemas; s; s = s->next) {
		buf_str(out, s->sql); buf_str(out, "\n");
		for (int id = -1, next; ; id = next) {
			Table *found = NULL;
			next = 0x7FFFFFFF;
			for (Table *t = c->tables; t; t = t->next)
				if (t->schemaid == s->id && t->id > id && t->id < next) { next = t->id; found = t; }
			if (!found) break;
			buf_str(out, found->sql); buf_str(out, "\n");
		}
		for (Procedure *p = c->procedures; p; p = p->next)
			if (p->schemaid == s->id) { buf_str(out, p->sql); buf_str(out, "\n"); }
	}
}

/* ---- transactions ------------------------------------------------------------------------ */

static void row_record(Buf *b, int kind, Table *t, Row *r)
{
	size_t at;
	record_begin(b, &at, kind);
	buf_varint(b, t->schemaid); buf_varint(b, t->id);
	for (int k = 0; k < t->ncols; k++) val_serialize(b, &r->v[k]);
	record_end(b, at);
}

int cat_commit(Catalog *c)
{
	Buf b = { 0 };
	for (int k = 0; k < c->nchanges; k++) {
		Change *ch = &c->changes[k];
		if (!ch->table) continue;
		row_record(&b, ch->insert ? REC_INSERT : REC_DELETE, ch->table, ch->row);
	}
	int status = store_append(&c->store, &b) ? E_ENGINE_STATE : S_OK;
	buf_free(&b);
	for (int k = 0; k < c->nchanges; k++)
		if (!c->changes[k].insert && c->changes[k].table) row_free(c->changes[k].table, c->changes[k].row);
	c->nchanges = 0;
	return status;
}

void cat_rollback(Catalog *c, int mark)
{
	while (c->nchanges > mark) {
		Change *ch = &c->changes[--c->nchanges];
		Table *t = ch->table;
		if (!t) continue;
		if (ch->insert) {
			for (int k = 0; k < t->nidx; k++) index_remove(&t->idx[k], ch->row);
			row_free(t, ch->row);
		}
		else table_insert(t, ch->row);
	}
}

/* ---- mount ------------------------------------------------------------------------------- */

static int replay(Catalog *c, const unsigned char *p, const unsigned char *end, int *records)
{
	for (*records = 0; end - p >= 5; ++*records) {
		uint32_t n = p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
		p += 4;
		if (n < 1 || n > (uint32_t)(end - p)) return E_BAD_SCHEMA;
		const unsigned char *q = p + 1, *rend = p + n;
		int kind = p[0];
		p = rend;
		if (kind == REC_OBJECT) {
			int k = (int)rd_varint(&q, rend), sid = (int)rd_varint(&q, rend), oid = (int)rd_varint(&q, rend);
			int64_t tl = rd_varint(&q, rend);
			if (tl < 0 || tl > rend - q) return E_BAD_SCHEMA;
			const char *text = (const char *)q;
			q += tl;
			int64_t cl = rd_varint(&q, rend);
			if (cl < 0 || cl > rend - q) cl = 0;
			create_object(c, k, sid, k == SK_SCHEMA ? sid : oid, text, (int)tl, q, (int)cl, NULL, 1);
		}
		else if (kind == REC_DROP) {
			int sid = (int)rd_varint(&q, rend), tid = (int)rd_varint(&q, rend);
			drop_table(c, sid, tid);
		}
		else if (kind == REC_INSERT || kind == REC_DELETE) {
			int sid = (int)rd_varint(&q, rend), tid = (int)rd_varint(&q, rend);
			Table *t = cat_table(c, sid, tid);
			if (!t) continue;
			Row *r = row_new(t);
			for (int k = 0; k < t->ncols; k++) {
				val_free(&r->v[k]);
				if (!val_deserialize(&r->v[k], &q, rend)) val_null(&r->v[k], t->cols[k].type);
			}
			if (kind == REC_INSERT) { if (table_insert(t, r)) row_free(t, r); }
			else {
				int pos = lower_bound(&t->idx[0], r);
				Row *old = pos < t->idx[0].n && !key_compare(&t->idx[0], t->idx[0].rows[pos], r, t->idx[0].ncols) ? t->idx[0].rows[pos] : NULL;
				if (old) {
					for (int k = 0; k < t->nidx; k++) index_remove(&t->idx[k], old);
					row_free(t, old);
				}
				row_free(t, r);
			}
		}
	}
	return S_OK;
}

/* the catalog as records: every schema object, then every row */
static void snapshot(Catalog *c, Buf *b)
{
	size_t at;
	for (Schema *s = c->schemas; s; s = s->next) {
		record_begin(b, &at, REC_OBJECT);
		buf_varint(b, SK_SCHEMA); buf_varint(b, s->id); buf_varint(b, s->id);
		buf_varbuf(b, s->sql, strlen(s->sql)); buf_varbuf(b, "", 0);
		record_end(b, at);
	}
	for (Table *t = c->tables; t; t = t->next) {
		record_begin(b, &at, REC_OBJECT);
		buf_varint(b, SK_TABLE); buf_varint(b, t->schemaid); buf_varint(b, t->id);
		buf_varbuf(b, t->sql, strlen(t->sql)); buf_varbuf(b, "", 0);
		record_end(b, at);
	}
	for (Procedure *p = c->procedures; p; p = p->next) {
		record_begin(b, &at, REC_OBJECT);
		buf_varint(b, SK_PROCEDURE); buf_varint(b, p->schemaid); buf_varint(b, p->id);
		buf_varbuf(b, p->sql, strlen(p->sql)); buf_varbuf(b, p->code, (size_t)p->codelen);
		record_end(b, at);
	}
	for (Table *t = c->tables; t; t = t->next)
		for (int k = 0; k < t->idx[0].n; k++) row_record(b, REC_INSERT, t, t->idx[0].rows[k]);
}

/* writes the catalog anew; the old records stay valid until the new header is written */
static int compact(Catalog *c)
{
	Store *st = &c->store;
	Buf b = { 0 };
	snapshot(c, &b);
	int status = S_OK;
	if (st->fd >= 0 && st->path) {
		char *tmp = xmalloc(strlen(st->path) + 5);
		sprintf(tmp, "%s.new", st->path);
		Store next = { .fd = open(tmp, O_RDWR | O_CREAT | O_TRUNC, 0644), .start = STORE_HEADER, .end = STORE_HEADER };
		if (next.fd < 0 || store_append(&next, &b) || fsync(next.fd) || rename(tmp, st->path)) {
			if (next.fd >= 0) { close(next.fd); unlink(tmp); }
			status = E_ENGINE_STATE;
		}
		else {
			close(st->fd);
			st->fd = next.fd;
			st->start = next.start;
			st->end = next.end;
		}
		free(tmp);
	}
	else {
		int64_t at = st->end;
		if (store_write(st, at, b.d, (int)b.n)) status = E_ENGINE_STATE;
		else {
			st->start = at;
			st->end = at + (int64_t)b.n;
			status = store_header(st) ? E_ENGINE_STATE : S_OK;
		}
	}
	buf_free(&b);
	if (!status) vdb_log("catalog %s compacted", c->name);
	return status;
}

static int load(Catalog *c)
{
	unsigned char h[STORE_HEADER];
	int n = store_read(&c->store, 0, h, STORE_HEADER);
	if (n < STORE_HEADER || memcmp(h, STORE_MAGIC, 4)) {
		c->store.start = c->store.end = STORE_HEADER;
		return store_header(&c->store) ? E_ENGINE_STATE : S_OK;
	}
	int64_t start = 0, end = 0;
	for (int k = 0; k < 4; k++) start |= (int64_t)h[4 + k] << (8 * k);
	for (int k = 0; k < 8; k++) end |= (int64_t)h[8 + k] << (8 * k);
	if (start < STORE_HEADER) start = STORE_HEADER;
	if (end < start) return E_BAD_SCHEMA;
	c->store.start = start;
	c->store.end = end;
	size_t size = (size_t)(end - start);
	unsigned char *data = xmalloc(size);
	int records = 0;
	int status = store_read(&c->store, start, data, (int)size) == (int)size ? replay(c, data, data + size, &records) : E_BAD_SCHEMA;
	free(data);
	if (!status) {
		int live = 0;
		for (Schema *s = c->schemas; s; s = s->next) live++;
		for (Procedure *p = c->procedures; p; p = p->next) live++;
		for (Table *t = c->tables; t; t = t->next) live += 1 + t->idx[0].n;
		if (records > 2 * live + 32) compact(c);
	}
	return status;
}

Catalog *cat_mount(const char *directory, const char *name, int *status)
{
	pthread_mutex_lock(&g_catalogs_lock);
	Catalog *c;
	for (c = g_catalogs; c; c = c->next)
		if (!strcmp(c->directory, directory) && !strcasecmp(c->name, name)) break;
	*status = S_OK;
	if (!c) {
		c = xmalloc(sizeof *c);
		c->directory = xstrdup(directory);
		c->name = xstrdup(name);
		c->lastschema = -1;
		pthread_mutex_init(&c->lock, NULL);
		if (!store_open(&c->store, directory, name)) *status = E_CATALOG_NO_CURRENT;
		else *status = load(c);
		if (*status) {
			store_close(&c->store);
			free(c->directory); free(c->name); free(c);
			pthread_mutex_unlock(&g_catalogs_lock);
			return NULL;
		}
		c->mounted = 1;
		c->next = g_catalogs;
		g_catalogs = c;
		vdb_log("catalog %s mounted from %s", name, directory);
	}
	c->refs++;
	pthread_mutex_unlock(&g_catalogs_lock);
	return c;
}

static void cat_free(Catalog *c)
{
	cat_rollback(c, 0);
	store_close(&c->store);
	while (c->tables) { Table *t = c->tables; c->tables = t->next; table_free(t); }
	while (c->procedures) { Procedure *p = c->procedures; c->procedures = p->next; free(p->name); free(p->sql); free(p->code); free(p); }
	while (c->schemas) { Schema *s = c->schemas; c->schemas = s->next; free(s->name); free(s->sql); free(s); }
	free(c->changes);
	pthread_mutex_destroy(&c->lock);
	free(c->directory); free(c->name); free(c);
}

void cat_release(Catalog *c)
{
	pthread_mutex_lock(&g_catalogs_lock);
	int last = --c->refs == 0 && !c->mounted;
	pthread_mutex_unlock(&g_catalogs_lock);
	if (last) cat_free(c);
}

/* takes the catalog out of the mounted ones; it is freed once no handle holds it */
void cat_unmount(Catalog *c)
{
	pthread_mutex_lock(&g_catalogs_lock);
	if (c->mounted) {
		for (Catalog **link = &g_catalogs; *link; link = &(*link)->next)
			if (*link == c) { *link = c->next; break; }
		c->mounted = 0;
		vdb_log("catalog %s unmounted", c->name);
	}
	pthread_mutex_unlock(&g_catalogs_lock);
}
