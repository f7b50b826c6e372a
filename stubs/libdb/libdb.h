/*
 * Stands in for the internal declarations of SOLDATRA's native cursor library (libdb), whose source
 * is not available: values, catalogs with their schemas, tables and indexes, the catalog store (files
 * in a directory, or a managed block-device container), and the virtual machine that runs the
 * instruction code the managed engine compiles (src/SOLDATRA/Op, Interop/VmCodeWriter.cs).
 */
#ifndef LIBDB_H
#define LIBDB_H

#include <stdint.h>
#include <stddef.h>
#include <setjmp.h>
#include <pthread.h>
#include "vdb_contract.h"

/* only the six entry points are exported */
#pragma GCC visibility push(hidden)

#define VK_DATA 0
#define VK_CURSOR 1
#define VK_SPOOLER 2

/* One typed value of the value stack, a variable, a row field or a spooled field. */
typedef struct Value {
	unsigned char type;     /* enum vdb_type */
	unsigned char isnull;
	unsigned char kind;     /* VK_* */
	int64_t i;
	double f;
	unsigned char *p;       /* owned bytes of character and binary values */
	int len;
	void *obj;              /* cursor or spooler of a cursor slot */
} Value;

/* growable byte buffer */
typedef struct Buf { unsigned char *d; size_t n, cap; } Buf;
void buf_put(Buf *b, const void *p, size_t n);
void buf_byte(Buf *b, int c);
void buf_u32(Buf *b, uint32_t v);
void buf_varint(Buf *b, int64_t v);
void buf_varbuf(Buf *b, const void *p, size_t n);
void buf_str(Buf *b, const char *s);
void buf_free(Buf *b);
/* reading varints as Common/IntegerEncoding.cs writes them; returns 0 past the end */
int64_t rd_varint(const unsigned char **p, const unsigned char *end);

void *xmalloc(size_t n);
void *xrealloc(void *p, size_t n);
char *xstrdup(const char *s);

/* vm.c: the objects of cursor slots */
void cursor_free(void *c);
void spooler_free(void *s);

/* values.c */
void val_null(Value *v, int type);
void val_int(Value *v, int type, int64_t i);
void val_float(Value *v, double f);
void val_bytes(Value *v, int type, const void *p, int len);
void val_free(Value *v);
void val_copy(Value *dst, const Value *src);
int val_is_string(int type);
int val_is_binary(int type);
int val_is_numeric(int type);
int val_truth(const Value *v);                   /* non-null and non-zero */
int val_compare(const Value *a, const Value *b); /* NULL first; -1, 0, 1 */
int val_convert(Value *v, int type);             /* 0 on success, else a status */
int val_binary(Value *r, int op, const Value *a, const Value *b);
int val_unary(Value *r, int op, const Value *a);
void val_serialize(Buf *b, const Value *v);
int val_deserialize(Value *v, const unsigned char **p, const unsigned char *end);
void val_bare(Buf *b, const Value *v);           /* the bare value a Print carries */

/* catalog.c */
typedef struct Column {
	char *name;
	int type, maxlen, nullable, identity;
} Column;

typedef struct Row { Value *v; } Row;

typedef struct Index {
	int ncols, cols[16];     /* column positions, from 0 */
	Row **rows;              /* sorted by key */
	int n, cap;
} Index;

typedef struct Table {
	int schemaid, id;
	char *name, *sql;
	int ncols;
	Column *cols;
	int nidx;
	Index idx[16];           /* 0 primary key, 1.. unique keys in the order declared */
	int identcol;            /* -1 without identity */
	int64_t nextident;
	struct Table *next;
} Table;

typedef struct Procedure {
	int schemaid, id;
	char *name, *sql;
	unsigned char *code;
	int codelen;
	struct Procedure *next;
} Procedure;

typedef struct Schema {
	int id;
	char *name, *sql;
	struct Schema *next;
} Schema;

/* catalog store: a file in a directory or a file in a managed container */
typedef struct Store {
	int fd;                              /* file, or -1 */
	char *path;                          /* the file's path */
	const vdb_block_device_bridge *bridge;
	int handle;                          /* container file handle */
	int64_t start, end;                  /* where the valid records begin and end */
} Store;

/* one change of the running transaction: undone on rollback, appended to the store on commit */
typedef struct Change {
	int insert;                          /* 1 row inserted, 0 row deleted */
	Table *table;
	Row *row;
} Change;

typedef struct Catalog {
	char *directory, *name;
	pthread_mutex_t lock;
	Schema *schemas;
	Table *tables;
	Procedure *procedures;
	int lastschema;                      /* highest schema number */
	Store store;
	Change *changes;
	int nchanges, capchanges;
	int trandepth;                       /* explicit transactions open */
	int refs;                            /* handles bound */
	int mounted;
	struct Catalog *next;
} Catalog;

Catalog *cat_mount(const char *directory, const char *name, int *status);
void cat_release(Catalog *c);
void cat_unmount(Catalog *c);
Table *cat_table(Catalog *c, int schemaid, int tableid);
Procedure *cat_procedure(Catalog *c, const char *name);
int cat_create(Catalog *c, int kind, int schemaid, int objid, const char *sql, int sqllen,
	const unsigned char *code, int codelen, int *lastschema);
int cat_drop_table(Catalog *c, int schemaid, int tableid);
void cat_schema_text(Catalog *c, Buf *out);
int key_compare(const Index *x, Row *a, Row *b, int n);
int row_insert(Catalog *c, Table *t, Row *r);      /* into every index, logged */
void row_delete(Catalog *c, Table *t, Row *r);     /* from every index, logged */
Row *row_new(Table *t);
void row_free(Table *t, Row *r);
int cat_commit(Catalog *c);                        /* appends the changes to the store */
void cat_rollback(Catalog *c, int mark);           /* undoes the changes after mark */
void vdb_log(const char *fmt, ...);
extern int vdb_trace_verbose, vdb_trace_instructions;

#pragma GCC visibility pop

#endif
