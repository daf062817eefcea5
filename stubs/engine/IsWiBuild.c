/*
 * Stand-in for the MinoNex build engine, IsWiBuild.dll: a plain replacement that lets MinoNex.Tasks
 * run on this machine; it makes no real installer. Its build object takes the task's settings,
 * reads a small text project file (one Name=Value a line: Product, ProductConfiguration, Release,
 * Patch, Comments, File and Output; # starts a comment), makes the release folder, copies into it
 * the files that the project names and writes a text package that lists every setting it was given
 * and every file it took in. A File line is a path, relative to the project's folder or in
 * <PathVariable>\rest form, which the task's path variables resolve (OutDir may take that form
 * too); an Output line is "Project;Group", whose files the task supplies. The interfaces follow
 * src/ISWIBuild/ISWIBuild.cs vtable for vtable.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef WCHAR *BSTR;
typedef int16_t VARIANT_BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define CLASS_E_CLASSNOTAVAILABLE ((HRESULT)0x80040111)
#define CP_UTF8 65001

/* From the Windows API stand-in, stubs/winapi. */
BSTR SysAllocStringLen(const WCHAR *src, uint32_t len);
void SysFreeString(BSTR text);
int WideCharToMultiByte(uint32_t cp, uint32_t flags, const WCHAR *src, int n, char *dst, int size,
                        const char *def, int *used_def);
int MultiByteToWideChar(uint32_t cp, uint32_t flags, const char *src, int n, WCHAR *dst, int size);

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xc0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IClassFactory = {0x00000001, 0x0000, 0x0000, {0xc0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_Build = {0xb2115f4c, 0xa6d3, 0x425a, {0xb2, 0xc6, 0xb0, 0x6d, 0x12, 0x2a, 0xc8, 0xb0}};
static const GUID IID_IBuild = {0x876382cf, 0xefc8, 0x4d8c, {0x85, 0x8e, 0x12, 0x3d, 0xb7, 0xde, 0xc0, 0x66}};
static const GUID IID_IBuildEvent2 = {0xf1696744, 0x7cc0, 0x41fc, {0xb8, 0x27, 0x54, 0x8a, 0x2e, 0x16, 0x1c, 0x09}};
static const GUID IID_IBuildProjectOutputGroup = {0x88fae655, 0x4d7c, 0x44a7, {0xa9, 0xe7, 0x8d, 0x2e, 0x5b, 0x87, 0x0b, 0xa9}};
static const GUID IID_IBuildDataOverrides = {0x29850867, 0x0178, 0x483e, {0x9d, 0x7a, 0xcc, 0x96, 0x5a, 0x09, 0x61, 0x6e}};

#define UNKNOWN_METHODS(T)                                  \
    HRESULT (*QueryInterface)(T *, const GUID *, void **);  \
    uint32_t (*AddRef)(T *);                                \
    uint32_t (*Release)(T *);

/* The task's sink, as far as the engine calls it. */
typedef struct IBuildEvent { const struct IBuildEventVtbl *lpVtbl; } IBuildEvent;
struct IBuildEventVtbl {
    UNKNOWN_METHODS(IBuildEvent)
    HRESULT (*NotifyStatus)(IBuildEvent *, const WCHAR *, VARIANT_BOOL *cancel);
};
typedef struct IBuildEvent2 { const struct IBuildEvent2Vtbl *lpVtbl; } IBuildEvent2;
struct IBuildEvent2Vtbl {
    UNKNOWN_METHODS(IBuildEvent2)
    HRESULT (*NotifyWarning)(IBuildEvent2 *, const WCHAR *);
    HRESULT (*NotifyError)(IBuildEvent2 *, const WCHAR *);
};
typedef struct IBuildProjectOutputGroup { const struct IBuildProjectOutputGroupVtbl *lpVtbl; } IBuildProjectOutputGroup;
struct IBuildProjectOutputGroupVtbl {
    UNKNOWN_METHODS(IBuildProjectOutputGroup)
    HRESULT (*CountProjectOutputs)(IBuildProjectOutputGroup *, const WCHAR *project, const WCHAR *group, int32_t *count);
    HRESULT (*GetProjectOutput)(IBuildProjectOutputGroup *, const WCHAR *project, const WCHAR *group, int32_t index, BSTR *file);
};
typedef struct IBuildDataOverrides { const struct IBuildDataOverridesVtbl *lpVtbl; } IBuildDataOverrides;
struct IBuildDataOverridesVtbl {
    UNKNOWN_METHODS(IBuildDataOverrides)
    HRESULT (*GetPathVariable)(IBuildDataOverrides *, const WCHAR *name, BSTR *folder);
};

typedef struct Build {
    const struct BuildVtbl *lpVtbl;
    uint32_t refs;
    /* The settings the build itself uses, in UTF-8. */
    char *project, *product_config, *release, *patch, *build_name, *out_dir;
    int stop_on_first_error;
    /* Every setting received, a Name=Value line each, and the files taken in by the last build. */
    FILE *received;
    char *received_text;
    size_t received_size;
    FILE *files;
    char *files_text;
    size_t files_size;
    /* What the last build made. */
    char *disk1, *package, *comments;
    /* The sink's interfaces while a build runs. */
    IBuildEvent *events;
    IBuildEvent2 *events2;
    IBuildProjectOutputGroup *outputs;
    IBuildDataOverrides *data;
    int errors;
} Build;

static char *narrow(const WCHAR *text)
{
    if (text == NULL)
        return NULL;
    int size = WideCharToMultiByte(CP_UTF8, 0, text, -1, NULL, 0, NULL, NULL);
    char *result = malloc(size);
    if (result)
        WideCharToMultiByte(CP_UTF8, 0, text, -1, result, size, NULL, NULL);
    return result;
}

static BSTR widen(const char *text)
{
    if (text == NULL)
        return NULL;
    int size = MultiByteToWideChar(CP_UTF8, 0, text, -1, NULL, 0);
    BSTR result = SysAllocStringLen(NULL, size - 1);
    if (result)
        MultiByteToWideChar(CP_UTF8, 0, text, -1, result, size);
    return result;
}

enum { STATUS, WARNING, ERROR };

static void tell(Build *b, int kind, const char *format, ...)
{
    char *text = NULL;
    va_list args;
    va_start(args, format);
    if (vasprintf(&text, format, args) < 0)
        text = NULL;
    va_end(args);
    BSTR message = widen(text ? text : format);
    VARIANT_BOOL cancel = 0;
    if (kind == STATUS) {
        b->events->lpVtbl->NotifyStatus(b->events, message, &cancel);
    } else if (kind == WARNING) {
        b->events2->lpVtbl->NotifyWarning(b->events2, message);
    } else {
        b->errors++;
        b->events2->lpVtbl->NotifyError(b->events2, message);
    }
    SysFreeString(message);
    free(text);
}

/* Settings. An unset or empty one is left out of the package. */

static HRESULT note(Build *b, const char *name, const WCHAR *value)
{
    char *text = narrow(value);
    if (text && *text)
        fprintf(b->received, "%s=%s\n", name, text);
    free(text);
    return S_OK;
}

static HRESULT keep(Build *b, char **field, const char *name, const WCHAR *value)
{
    free(*field);
    *field = narrow(value);
    if (*field && !**field) {
        free(*field);
        *field = NULL;
    }
    return note(b, name, value);
}

static HRESULT note_flag(Build *b, const char *name, VARIANT_BOOL value)
{
    fprintf(b->received, "%s=%s\n", name, value ? "true" : "false");
    return S_OK;
}

static HRESULT note_pair(Build *b, const char *name, const WCHAR *key, const WCHAR *value)
{
    char *k = narrow(key), *v = narrow(value);
    fprintf(b->received, "%s=%s=%s\n", name, k ? k : "", v ? v : "");
    free(k);
    free(v);
    return S_OK;
}

#define KEEP(method, field, name) \
    static HRESULT method(Build *b, BSTR v) { return keep(b, &b->field, name, v); }
#define NOTE(method, name) \
    static HRESULT method(Build *b, BSTR v) { return note(b, name, v); }
#define PAIR(method, name) \
    static HRESULT method(Build *b, BSTR k, BSTR v) { return note_pair(b, name, k, v); }
#define FLAG(method, name) \
    static HRESULT method(Build *b, VARIANT_BOOL v) { return note_flag(b, name, v); }

KEEP(put_ProjectFile, project, "Project")
KEEP(put_ProductConfiguration, product_config, "ProductConfiguration")
KEEP(put_ReleaseConfiguration, release, "ReleaseConfiguration")
KEEP(put_PatchConfiguration, patch, "PatchConfiguration")
KEEP(put_BuildName, build_name, "BuildName")
KEEP(put_OutDir, out_dir, "OutDir")
NOTE(put_ReleaseFlags, "ReleaseFlags")
NOTE(AddMergeModulePath, "MergeModulePath")
NOTE(AddPrerequisitePath, "PrerequisitePath")
PAIR(AddPreprocessorDefine, "PreprocessorDefine")
PAIR(AddPropertyOverride, "PropertyOverride")
NOTE(put_BuildType, "Build")
FLAG(put_Compressed, "BuildCompressed")
FLAG(put_SetupExe, "BuildSetupExe")
NOTE(put_MsiValidators, "RunMsiValidator")
NOTE(put_MsiVersion, "MsiVersion")
NOTE(put_DotNetFrameworkVersion, "DotNetFrameworkVersion")
NOTE(put_RegAsm, "RegAsm")
NOTE(put_InstallUtilLib, "InstallUtilLib")
NOTE(put_ProductVersion, "ProductVersion")
FLAG(put_RunUpgradeValidation, "RunUpgradeValidation")

static HRESULT put_StopOnFirstError(Build *b, VARIANT_BOOL v)
{
    b->stop_on_first_error = v != 0;
    return note_flag(b, "StopOnFirstError", v);
}

/* The password would sign the package; it is never written out, only that one was given. */
static HRESULT put_DigitalCertificatePassword(Build *b, BSTR v)
{
    if (v && v[0])
        fprintf(b->received, "DigitalCertificatePassword=(given)\n");
    return S_OK;
}

/* The project file. */

typedef struct {
    char **items;
    int count;
} List;

typedef struct {
    char *product, *comments;
    List configs, releases, patches, files, outputs;
} Project;

static void add(List *list, const char *text)
{
    list->items = realloc(list->items, (list->count + 1) * sizeof *list->items);
    list->items[list->count++] = strdup(text);
}

static int has(const List *list, const char *text)
{
    for (int i = 0; i < list->count; i++)
        if (strcmp(list->items[i], text) == 0)
            return 1;
    return 0;
}

static void clear(List *list)
{
    for (int i = 0; i < list->count; i++)
        free(list->items[i]);
    free(list->items);
}

static int read_project(Build *b, Project *p)
{
    FILE *in = fopen(b->project, "r");
    if (in == NULL) {
        tell(b, ERROR, "Cannot read the project file '%s': %s", b->project, strerror(errno));
        return -1;
    }
    char *line = NULL;
    size_t size = 0;
    while (getline(&line, &size, in) >= 0) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (line[0] == '#' || value == NULL)
            continue;
        *value++ = 0;
        if (strcmp(line, "Product") == 0)
            free(p->product), p->product = strdup(value);
        else if (strcmp(line, "Comments") == 0)
            free(p->comments), p->comments = strdup(value);
        else if (strcmp(line, "ProductConfiguration") == 0)
            add(&p->configs, value);
        else if (strcmp(line, "Release") == 0)
            add(&p->releases, value);
        else if (strcmp(line, "Patch") == 0)
            add(&p->patches, value);
        else if (strcmp(line, "File") == 0)
            add(&p->files, value);
        else if (strcmp(line, "Output") == 0)
            add(&p->outputs, value);
    }
    free(line);
    fclose(in);
    return 0;
}

/* A path from the project or OutDir: backslashes become slashes, a leading <PathVariable> is
   resolved through the task, and a relative path is taken from the project's folder. NULL, with
   a warning, for a path variable that the task does not know. */
static char *resolve(Build *b, const char *text, const char *project_dir)
{
    char *path = strdup(text), *result = NULL;
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    char *end = path[0] == '<' ? strchr(path, '>') : NULL;
    if (end) {
        char *name = strndup(path, end - path + 1);
        BSTR wname = widen(name), wfolder = NULL;
        b->data->lpVtbl->GetPathVariable(b->data, wname, &wfolder);
        char *folder = narrow(wfolder);
        if (folder)
            asprintf(&result, "%s/%s", folder, end[1] == '/' ? end + 2 : end + 1);
        else
            tell(b, WARNING, "Path variable %s is not defined; '%s' is left out", name, text);
        free(folder);
        SysFreeString(wfolder);
        SysFreeString(wname);
        free(name);
    } else if (path[0] == '/') {
        result = strdup(path);
    } else {
        asprintf(&result, "%s/%s", project_dir, path);
    }
    free(path);
    return result;
}

static int make_folders(char *path)
{
    for (char *c = path + 1; *c; c++) {
        if (*c != '/')
            continue;
        *c = 0;
        int failed = mkdir(path, 0777) != 0 && errno != EEXIST;
        *c = '/';
        if (failed)
            return -1;
    }
    return mkdir(path, 0777) != 0 && errno != EEXIST ? -1 : 0;
}

static void take_in(Build *b, const char *file)
{
    const char *name = strrchr(file, '/') ? strrchr(file, '/') + 1 : file;
    char *target = NULL, buffer[65536];
    asprintf(&target, "%s/%s", b->disk1, name);
    FILE *in = fopen(file, "rb");
    FILE *out = in ? fopen(target, "wb") : NULL;
    int failed = out == NULL;
    size_t n;
    while (!failed && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
        failed = fwrite(buffer, 1, n, out) != n;
    failed |= in == NULL || ferror(in);
    if (out && fclose(out) != 0)
        failed = 1;
    if (failed) {
        tell(b, ERROR, "Cannot copy '%s' into the release: %s", file, strerror(errno));
    } else {
        tell(b, STATUS, "Copied %s", file);
        fprintf(b->files, "File=%s\n", name);
    }
    if (in)
        fclose(in);
    free(target);
}

static void take_in_outputs(Build *b, const char *line)
{
    const char *separator = strchr(line, ';');
    if (separator == NULL) {
        tell(b, WARNING, "Output line '%s' names no output group", line);
        return;
    }
    char *project = strndup(line, separator - line);
    BSTR wproject = widen(project), wgroup = widen(separator + 1);
    int32_t count = 0;
    /* An unknown project is the task's to report; its files are left out. */
    if (b->outputs->lpVtbl->CountProjectOutputs(b->outputs, wproject, wgroup, &count) < 0)
        count = 0;
    for (int32_t i = 0; i < count && !(b->stop_on_first_error && b->errors); i++) {
        BSTR wfile = NULL;
        if (b->outputs->lpVtbl->GetProjectOutput(b->outputs, wproject, wgroup, i, &wfile) >= 0 && wfile) {
            char *file = narrow(wfile);
            take_in(b, file);
            free(file);
        }
        SysFreeString(wfile);
    }
    SysFreeString(wproject);
    SysFreeString(wgroup);
    free(project);
}

static void write_package(Build *b, const Project *p)
{
    asprintf(&b->package, "%s/%s.%s", b->disk1, p->product ? p->product : "Setup", b->release ? "msi" : "msp");
    FILE *out = fopen(b->package, "w");
    if (out == NULL) {
        tell(b, ERROR, "Cannot write the package '%s': %s", b->package, strerror(errno));
        return;
    }
    fflush(b->received);
    fflush(b->files);
    fprintf(out, "MinoNex stand-in package\nProduct=%s\n", p->product ? p->product : "");
    fwrite(b->received_text, 1, b->received_size, out);
    fwrite(b->files_text, 1, b->files_size, out);
    if (fclose(out) != 0)
        tell(b, ERROR, "Cannot write the package '%s': %s", b->package, strerror(errno));
    else
        tell(b, STATUS, "Package written: %s", b->package);
}

static void run(Build *b)
{
    Project p = {0};
    if (b->project == NULL || read_project(b, &p) != 0)
        goto done;
    const char *config = b->product_config ? b->product_config : p.configs.count ? p.configs.items[0] : NULL;
    const char *name = b->release ? b->release : b->patch;
    const List *names = b->release ? &p.releases : &p.patches;
    if (config == NULL || !has(&p.configs, config)) {
        tell(b, ERROR, "Product configuration '%s' is not defined in '%s'", config ? config : "", b->project);
        goto done;
    }
    if (name == NULL || !has(names, name)) {
        tell(b, ERROR, "%s '%s' is not defined in '%s'", b->release ? "Release" : "Patch configuration",
             name ? name : "", b->project);
        goto done;
    }

    char *project_dir = strdup(b->project);
    *(strrchr(project_dir, '/') ? strrchr(project_dir, '/') : project_dir) = 0;
    char *base = b->out_dir ? resolve(b, b->out_dir, project_dir) : strdup(project_dir);
    if (base)
        asprintf(&b->disk1, "%s/%s/%s/DiskImages/DISK1", base, config, b->build_name ? b->build_name : name);
    free(base);
    if (b->disk1 && make_folders(b->disk1) != 0)
        tell(b, ERROR, "Cannot make the release folder '%s': %s", b->disk1, strerror(errno));
    if (b->disk1 && !b->errors) {
        tell(b, STATUS, "Building %s '%s' of product configuration '%s' from %s", b->release ? "release" : "patch",
             name, config, b->project);
        BSTR empty = widen(""), wnames = NULL;
        b->data->lpVtbl->GetPathVariable(b->data, empty, &wnames);
        char *variables = narrow(wnames);
        fprintf(b->files, "PathVariables=%s\n", variables ? variables : "");
        free(variables);
        SysFreeString(wnames);
        SysFreeString(empty);
        for (int i = 0; i < p.files.count && !(b->stop_on_first_error && b->errors); i++) {
            char *file = resolve(b, p.files.items[i], project_dir);
            if (file)
                take_in(b, file);
            free(file);
        }
        for (int i = 0; i < p.outputs.count && !(b->stop_on_first_error && b->errors); i++)
            take_in_outputs(b, p.outputs.items[i]);
        if (!(b->stop_on_first_error && b->errors))
            write_package(b, &p);
        b->comments = p.comments ? strdup(p.comments) : NULL;
    }
    free(project_dir);
done:
    free(p.product);
    free(p.comments);
    clear(&p.configs);
    clear(&p.releases);
    clear(&p.patches);
    clear(&p.files);
    clear(&p.outputs);
}

static HRESULT Build_(Build *b, IBuildEvent *sink)
{
    if (sink == NULL)
        return E_POINTER;
    b->events = sink;
    if (sink->lpVtbl->QueryInterface(sink, &IID_IBuildEvent2, (void **)&b->events2) < 0)
        return E_NOINTERFACE;
    if (sink->lpVtbl->QueryInterface(sink, &IID_IBuildProjectOutputGroup, (void **)&b->outputs) < 0 ||
        sink->lpVtbl->QueryInterface(sink, &IID_IBuildDataOverrides, (void **)&b->data) < 0) {
        b->events2->lpVtbl->Release(b->events2);
        return E_NOINTERFACE;
    }
    free(b->disk1);
    free(b->package);
    free(b->comments);
    b->disk1 = b->package = b->comments = NULL;
    b->errors = 0;
    b->files = open_memstream(&b->files_text, &b->files_size);
    run(b);
    fclose(b->files);
    free(b->files_text);
    b->files_text = NULL;
    b->events2->lpVtbl->Release(b->events2);
    b->outputs->lpVtbl->Release(b->outputs);
    b->data->lpVtbl->Release(b->data);
    return b->errors ? E_FAIL : S_OK;
}

static HRESULT result(const char *value, BSTR *out)
{
    if (out == NULL)
        return E_POINTER;
    *out = widen(value);
    return S_OK;
}

static HRESULT get_Disk1Folder(Build *b, BSTR *out) { return result(b->disk1, out); }
static HRESULT get_MsiPackageFileName(Build *b, BSTR *out) { return result(b->package, out); }
static HRESULT get_SummaryInfoComments(Build *b, BSTR *out) { return result(b->comments, out); }

static HRESULT Build_QueryInterface(Build *b, const GUID *riid, void **ppv)
{
    if (ppv == NULL)
        return E_POINTER;
    *ppv = NULL;
    if (memcmp(riid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(riid, &IID_IBuild, sizeof(GUID)) != 0)
        return E_NOINTERFACE;
    b->refs++;
    *ppv = b;
    return S_OK;
}

static uint32_t Build_AddRef(Build *b)
{
    return ++b->refs;
}

static uint32_t Build_Release(Build *b)
{
    if (--b->refs)
        return b->refs;
    char *owned[] = {b->project, b->product_config, b->release, b->patch, b->build_name,
                     b->out_dir, b->disk1, b->package, b->comments};
    for (size_t i = 0; i < sizeof owned / sizeof *owned; i++)
        free(owned[i]);
    fclose(b->received);
    free(b->received_text);
    free(b);
    return 0;
}

static const struct BuildVtbl {
    HRESULT (*QueryInterface)(Build *, const GUID *, void **);
    uint32_t (*AddRef)(Build *);
    uint32_t (*Release)(Build *);
    HRESULT (*put_ProjectFile)(Build *, BSTR);
    HRESULT (*put_ProductConfiguration)(Build *, BSTR);
    HRESULT (*put_ReleaseConfiguration)(Build *, BSTR);
    HRESULT (*put_PatchConfiguration)(Build *, BSTR);
    HRESULT (*put_BuildName)(Build *, BSTR);
    HRESULT (*put_OutDir)(Build *, BSTR);
    HRESULT (*put_ReleaseFlags)(Build *, BSTR);
    HRESULT (*AddMergeModulePath)(Build *, BSTR);
    HRESULT (*AddPrerequisitePath)(Build *, BSTR);
    HRESULT (*AddPreprocessorDefine)(Build *, BSTR, BSTR);
    HRESULT (*AddPropertyOverride)(Build *, BSTR, BSTR);
    HRESULT (*put_BuildType)(Build *, BSTR);
    HRESULT (*put_Compressed)(Build *, VARIANT_BOOL);
    HRESULT (*put_SetupExe)(Build *, VARIANT_BOOL);
    HRESULT (*put_MsiValidators)(Build *, BSTR);
    HRESULT (*put_MsiVersion)(Build *, BSTR);
    HRESULT (*put_DotNetFrameworkVersion)(Build *, BSTR);
    HRESULT (*put_RegAsm)(Build *, BSTR);
    HRESULT (*put_InstallUtilLib)(Build *, BSTR);
    HRESULT (*put_ProductVersion)(Build *, BSTR);
    HRESULT (*put_RunUpgradeValidation)(Build *, VARIANT_BOOL);
    HRESULT (*put_StopOnFirstError)(Build *, VARIANT_BOOL);
    HRESULT (*put_DigitalCertificatePassword)(Build *, BSTR);
    HRESULT (*Build)(Build *, IBuildEvent *);
    HRESULT (*get_Disk1Folder)(Build *, BSTR *);
    HRESULT (*get_MsiPackageFileName)(Build *, BSTR *);
    HRESULT (*get_SummaryInfoComments)(Build *, BSTR *);
} build_vtbl = {
    Build_QueryInterface, Build_AddRef, Build_Release,
    put_ProjectFile, put_ProductConfiguration, put_ReleaseConfiguration, put_PatchConfiguration,
    put_BuildName, put_OutDir, put_ReleaseFlags, AddMergeModulePath, AddPrerequisitePath,
    AddPreprocessorDefine, AddPropertyOverride, put_BuildType, put_Compressed, put_SetupExe,
    put_MsiValidators, put_MsiVersion, put_DotNetFrameworkVersion, put_RegAsm, put_InstallUtilLib,
    put_ProductVersion, put_RunUpgradeValidation, put_StopOnFirstError, put_DigitalCertificatePassword,
    Build_, get_Disk1Folder, get_MsiPackageFileName, get_SummaryInfoComments,
};

/* The class factory: one static object that lives as long as the module. */

typedef struct Factory { const struct FactoryVtbl *lpVtbl; } Factory;

static HRESULT Factory_QueryInterface(Factory *f, const GUID *riid, void **ppv)
{
    if (ppv == NULL)
        return E_POINTER;
    *ppv = NULL;
    if (memcmp(riid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(riid, &IID_IClassFactory, sizeof(GUID)) != 0)
        return E_NOINTERFACE;
    *ppv = f;
    return S_OK;
}

static uint32_t Factory_AddRef(Factory *f) { (void)f; return 2; }
static uint32_t Factory_Release(Factory *f) { (void)f; return 1; }

static HRESULT Factory_CreateInstance(Factory *f, void *outer, const GUID *riid, void **ppv)
{
    (void)f;
    if (ppv == NULL)
        return E_POINTER;
    *ppv = NULL;
    if (outer)
        return CLASS_E_NOAGGREGATION;
    Build *b = calloc(1, sizeof *b);
    if (b == NULL)
        return E_OUTOFMEMORY;
    b->lpVtbl = &build_vtbl;
    b->refs = 1;
    b->received = open_memstream(&b->received_text, &b->received_size);
    HRESULT hr = Build_QueryInterface(b, riid, ppv);
    Build_Release(b);
    return hr;
}

static const struct FactoryVtbl {
    UNKNOWN_METHODS(Factory)
    HRESULT (*CreateInstance)(Factory *, void *, const GUID *, void **);
} factory_vtbl = {Factory_QueryInterface, Factory_AddRef, Factory_Release, Factory_CreateInstance};

static Factory factory = {&factory_vtbl};

HRESULT DllGetClassObject(const GUID *rclsid, const GUID *riid, void **ppv)
{
    if (ppv == NULL)
        return E_POINTER;
    *ppv = NULL;
    if (memcmp(rclsid, &CLSID_Build, sizeof(GUID)) != 0)
        return CLASS_E_CLASSNOTAVAILABLE;
    return Factory_QueryInterface(&factory, riid, ppv);
}
