/* Types that the Windows stand-in and the Media Foundation player stand-in share. */
#ifndef WINSTUB_H
#define WINSTUB_H
#include <stddef.h>
#include <stdint.h>

#define VT_I8 20
#define VT_LPWSTR 31
#define VT_CLSID 72

typedef uint16_t WCHAR;
typedef struct { uint16_t vt, reserved1, reserved2, reserved3; union { int64_t int64; void *pointer; }; void *pointer2; } PROPVARIANT;

char *narrow(const WCHAR *text);
WCHAR *widen(const char *text, WCHAR *out, size_t capacity);
void *GetStockObject(int index);
#endif
