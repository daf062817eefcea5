/*
 * Stand-in for the parts of the Windows API that MinoNex.Tasks and the engine stand-in call:
 * KERNEL32/KERNELBASE (loading a module and finding its export, the last error, text conversion),
 * OLEAUT32 (BSTRs) and the COM start-up that the task imports from ATL140. build.sh makes this one
 * library reachable under each of those DLL names. Text is UTF-16 (WCHAR); every ANSI code page
 * is taken as UTF-8, the code page of this machine.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef WCHAR *BSTR;

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define CP_ACP 0
#define CP_THREAD_ACP 3
#define CP_UTF8 65001

static __thread uint32_t last_error;
static __thread int com_starts;

uint32_t GetLastError(void)
{
    return last_error;
}

/* UTF-16 to UTF-8. n is the count of source units, -1 for up to and with the terminator; a size
   of 0 asks for the bytes needed. Returns the bytes written, 0 on failure. */
int WideCharToMultiByte(uint32_t cp, uint32_t flags, const WCHAR *src, int n, char *dst, int size,
                        const char *def, int *used_def)
{
    (void)flags; (void)def;
    if (used_def)
        *used_def = 0;
    if ((cp != CP_ACP && cp != CP_THREAD_ACP && cp != CP_UTF8) || src == NULL || size < 0) {
        last_error = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (n < 0) {
        for (n = 0; src[n]; n++)
            ;
        n++;
    }
    int out = 0;
    for (int i = 0; i < n; i++) {
        uint32_t c = src[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && src[i + 1] >= 0xDC00 && src[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (src[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        char bytes[4];
        int k = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (k == 1) {
            bytes[0] = (char)c;
        } else {
            for (int j = k - 1; j > 0; j--, c >>= 6)
                bytes[j] = (char)(0x80 | (c & 0x3F));
            bytes[0] = (char)((0xF00 >> k) | c);
        }
        if (size) {
            if (out + k > size) {
                last_error = ERROR_INSUFFICIENT_BUFFER;
                return 0;
            }
            memcpy(dst + out, bytes, k);
        }
        out += k;
    }
    return out;
}

/* UTF-8 to UTF-16, with the same conventions; a malformed byte becomes U+FFFD. */
int MultiByteToWideChar(uint32_t cp, uint32_t flags, const char *src, int n, WCHAR *dst, int size)
{
    (void)flags;
    if ((cp != CP_ACP && cp != CP_THREAD_ACP && cp != CP_UTF8) || src == NULL || size < 0) {
        last_error = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (n < 0)
        n = (int)strlen(src) + 1;
    const unsigned char *s = (const unsigned char *)src;
    int out = 0;
    for (int i = 0; i < n;) {
        uint32_t c = s[i++];
        int more = c >= 0xF0 && c < 0xF8 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && (c < 0xC0 || c >= 0xF8)) {
            c = 0xFFFD;
        } else if (more) {
            c &= 0x3F >> more;
            for (; more && i < n && (s[i] & 0xC0) == 0x80; more--)
                c = (c << 6) | (s[i++] & 0x3F);
            if (more || c > 0x10FFFF)
                c = 0xFFFD;
        }
        WCHAR units[2];
        int k = 1;
        if (c >= 0x10000) {
            units[0] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            units[1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            k = 2;
        } else {
            units[0] = (WCHAR)c;
        }
        if (size) {
            if (out + k > size) {
                last_error = ERROR_INSUFFICIENT_BUFFER;
                return 0;
            }
            memcpy(dst + out, units, k * sizeof(WCHAR));
        }
        out += k;
    }
    return out;
}

void *LoadLibraryW(const WCHAR *path)
{
    int size = path ? WideCharToMultiByte(CP_UTF8, 0, path, -1, NULL, 0, NULL, NULL) : 0;
    char *name = size ? malloc(size) : NULL;
    void *module = NULL;
    if (name && WideCharToMultiByte(CP_UTF8, 0, path, -1, name, size, NULL, NULL))
        module = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    free(name);
    if (module == NULL)
        last_error = ERROR_MOD_NOT_FOUND;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    void *proc = module && name ? dlsym(module, name) : NULL;
    if (proc == NULL)
        last_error = ERROR_PROC_NOT_FOUND;
    return proc;
}

int FreeLibrary(void *module)
{
    if (module == NULL || dlclose(module) != 0) {
        last_error = ERROR_MOD_NOT_FOUND;
        return 0;
    }
    return 1;
}

/* COM start-up is counted per thread: S_OK for the first start, S_FALSE for each nested one. */
int32_t CoInitializeEx(void *reserved, uint32_t model)
{
    (void)reserved; (void)model;
    return com_starts++ == 0 ? 0 : 1;
}

void CoUninitialize(void)
{
    if (com_starts > 0)
        com_starts--;
}

/* A BSTR is preceded by its length in bytes and followed by a terminator. */
BSTR SysAllocStringLen(const WCHAR *src, uint32_t len)
{
    uint32_t *block = malloc(sizeof(uint32_t) + ((size_t)len + 1) * sizeof(WCHAR));
    if (block == NULL)
        return NULL;
    block[0] = len * (uint32_t)sizeof(WCHAR);
    BSTR text = (BSTR)(block + 1);
    if (src)
        memcpy(text, src, len * sizeof(WCHAR));
    text[len] = 0;
    return text;
}

BSTR SysAllocString(const WCHAR *src)
{
    uint32_t len = 0;
    if (src == NULL)
        return NULL;
    while (src[len])
        len++;
    return SysAllocStringLen(src, len);
}

void SysFreeString(BSTR text)
{
    if (text)
        free((uint32_t *)text - 1);
}
