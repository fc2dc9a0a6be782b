/* Stand-in for the Medusa maker's native medusadb.dll, built with gcc as a shared library under
   that name. It keeps the field list that DBTable sets up and turns the records DBTable.AddRecord
   wrote (string: 2-byte little-endian length and the bytes; int/uint: size bytes; float: 8 bytes)
   into path/sprdat{index}.db in the layout DBTable.LoadDataFile reads (per record a 0 flag byte,
   then string: size bytes NUL-padded; int/uint: size bytes; float: 8 bytes). LoadLibrary, which
   Mono maps here from kernel32.dll, is dlopen. */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

enum { FIELD_STRING, FIELD_INT, FIELD_UINT, FIELD_FLOAT, FIELD_UFLOAT };

static struct { int type, flag, size; } fields[1024];
static int field_count;

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW);
}

void ResetAllFields(void)
{
    field_count = 0;
}

/* Returns the field's index, or -1 when the list is full. */
int AddField(int type, int flag, int size)
{
    if (field_count >= (int)(sizeof fields / sizeof fields[0]))
        return -1;
    fields[field_count].type = type;
    fields[field_count].flag = flag;
    fields[field_count].size = size;
    return field_count++;
}

static int copy_field(FILE *in, FILE *out, int type, int size)
{
    unsigned char buf[65536];
    size_t n;
    switch (type) {
    case FIELD_STRING:
        if (fread(buf, 1, 2, in) != 2)
            return -1;
        n = buf[0] | buf[1] << 8;
        if (fread(buf, 1, n, in) != n)
            return -1;
        if (n > (size_t)size)
            n = size;
        memset(buf + n, 0, size - n);
        return fwrite(buf, 1, size, out) == (size_t)size ? 0 : -1;
    case FIELD_INT:
    case FIELD_UINT:
        n = size;
        break;
    case FIELD_FLOAT:
    case FIELD_UFLOAT:
        n = 8;
        break;
    default:
        return -1;
    }
    if (n > sizeof buf || fread(buf, 1, n, in) != n)
        return -1;
    return fwrite(buf, 1, n, out) == n ? 0 : -1;
}

/* Returns the number of records written, or -1 on an error (the output is then removed). */
int GenerateDataFiles(const char *path, const char *srcFileName, int tableIndex)
{
    char name[4096];
    int records = 0, c, i;
    FILE *in, *out;

    snprintf(name, sizeof name, "%s/sprdat%d.db", path, tableIndex);
    for (i = 0; name[i]; i++)   /* the callers' paths may use Windows separators */
        if (name[i] == '\\')
            name[i] = '/';
    if (!(in = fopen(srcFileName, "rb")))
        return -1;
    if (!(out = fopen(name, "wb"))) {
        fclose(in);
        return -1;
    }
    while ((c = fgetc(in)) != EOF) {
        ungetc(c, in);
        fputc(0, out);
        for (i = 0; i < field_count; i++)
            if (copy_field(in, out, fields[i].type, fields[i].size) != 0) {
                fclose(in);
                fclose(out);
                remove(name);
                return -1;
            }
        records++;
    }
    fclose(in);
    return fclose(out) == 0 ? records : -1;
}
