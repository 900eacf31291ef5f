/*
 * Stand-in for Windows DPAPI off Windows: the test project builds this file as crypt32.dll.so and
 * kernel32.dll.so so Helpers/DpapiProtector can run on Linux. It does NOT encrypt anything:
 * CryptProtectData and CryptUnprotectData only copy the bytes into a new buffer.
 */
#include <stdlib.h>
#include <string.h>

typedef struct { int cbData; unsigned char *pbData; } DATA_BLOB;

static int copy_blob(const DATA_BLOB *in, DATA_BLOB *out)
{
    out->pbData = malloc(in->cbData > 0 ? in->cbData : 1);
    if (out->pbData == NULL) return 0;
    memcpy(out->pbData, in->pbData, in->cbData);
    out->cbData = in->cbData;
    return 1;
}

int CryptProtectData(DATA_BLOB *in, const void *descr, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

int CryptUnprotectData(DATA_BLOB *in, void *descr, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
