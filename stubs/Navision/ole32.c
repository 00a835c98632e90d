/* Stand-in for Windows' ole32.dll: hands out the running object table that RunningObjectTable.cs installed. */
typedef struct { void *QueryInterface; unsigned long (*AddRef)(void *self); } IUnknownVtbl;

static void *table;

static void *AddRef(void *unknown)
{
    (*(IUnknownVtbl **)unknown)->AddRef(unknown);
    return unknown;
}

void SetRunningObjectTable(void *rot)
{
    table = AddRef(rot);
}

long GetRunningObjectTable(unsigned long reserved, void **rot)
{
    *rot = AddRef(table);
    return 0;
}
