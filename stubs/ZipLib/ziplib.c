/*
 * Replacement for the native Windows zip library LORROLIOZipLib.dll (which cannot be had here),
 * with the entry points that XML2MSS calls. Their decorated export names hold '@', which ELF
 * linkers read as symbol versions, so XML2MSS.exe.config beside this file maps each DllImport
 * entry name to the plain one here (Mono's dllmap). Zipping and unzipping are handed on to libzip.
 * Paths come as the program passes them, backslashes included, and are mapped to '/' here.
 */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <utime.h>
#include <zip.h>

/* eZipError and eUnzipError of src/LorrolioDotNetZip.cs */
enum { ZIP_OK = 0, ZIP_MEM = 3, ZIP_READ = 10, ZIP_NONE = 11, ZIP_NAME = 12, ZIP_WRITE = 13, ZIP_CREAT = 14, ZIP_PARMS = 15, ZIP_OPEN = 16 };
enum { UNZ_OK = 0, UNZ_ERR = 2, UNZ_MEM = 4, UNZ_NOZIP = 9, UNZ_PARAM = 10, UNZ_DISK = 12 };


#define HANDLES 64
#define PATTERNS 64

struct job {
    int used, level, patterns;
    char *root, *archive, *folder, *pattern[PATTERNS];
};

static struct job jobs[HANDLES];

static char *mapped(const char *path)
{
    char *copy = strdup(path ? path : ""), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static void set(char **field, const char *path)
{
    free(*field);
    *field = mapped(path);
}

static struct job *job(unsigned short handle)
{
    return handle > 0 && handle < HANDLES && jobs[handle].used ? &jobs[handle] : NULL;
}

static unsigned short create(void)
{
    unsigned short h;
    for (h = 1; h < HANDLES; h++)
        if (!jobs[h].used) {
            memset(&jobs[h], 0, sizeof jobs[h]);
            jobs[h].used = 1;
            jobs[h].level = 6;
            return h;
        }
    return 0;
}

static void destroy(unsigned short handle)
{
    struct job *j = job(handle);
    int i;
    if (!j)
        return;
    free(j->root);
    free(j->archive);
    free(j->folder);
    for (i = 0; i < j->patterns; i++)
        free(j->pattern[i]);
    j->used = 0;
}

unsigned short ZipCtor(void) { return create(); }

void ZipDtor(unsigned short h) { destroy(h); }

int ZipInit(unsigned short h) { return job(h) != NULL; }

void ZipSetRootFolder(unsigned short h, const char *path) { if (job(h)) set(&job(h)->root, path); }

void ZipSetArchivePath(unsigned short h, const char *path) { if (job(h)) set(&job(h)->archive, path); }

void ZipSetCompressionLevel(unsigned short h, int level) { if (job(h)) job(h)->level = level; }

/* A path, or a folder followed by '*' for everything beneath it. */
int ZipAddFile(unsigned short h, const char *path)
{
    struct job *j = job(h);
    if (!j || !path || j->patterns == PATTERNS)
        return 0;
    j->pattern[j->patterns++] = mapped(path);
    return 1;
}

/* Adds a file, or a folder's files recursively, under its name relative to the root folder. */
static int add(zip_t *za, struct job *j, const char *path, int *count)
{
    struct stat st;
    size_t rootlen = j->root ? strlen(j->root) : 0;
    const char *name = path;
    if (stat(path, &st) != 0)
        return ZIP_NAME;
    if (S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        struct dirent *e;
        int rc = ZIP_OK;
        if (!d)
            return ZIP_READ;
        while (rc == ZIP_OK && (e = readdir(d)) != NULL) {
            char child[4096];
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
                continue;
            snprintf(child, sizeof child, "%s/%s", path, e->d_name);
            rc = add(za, j, child, count);
        }
        closedir(d);
        return rc;
    }
    if (rootlen && !strncmp(path, j->root, rootlen))
        name = path + rootlen;
    while (*name == '/')
        name++;
    zip_source_t *src = zip_source_file(za, path, 0, -1);
    zip_int64_t index;
    if (!src)
        return ZIP_READ;
    if ((index = zip_file_add(za, name, src, ZIP_FL_OVERWRITE)) < 0) {
        zip_source_free(src);
        return ZIP_WRITE;
    }
    zip_set_file_compression(za, (zip_uint64_t)index, ZIP_CM_DEFLATE, (zip_uint32_t)j->level);
    (*count)++;
    return ZIP_OK;
}

int Zip(unsigned short h, int *error)
{
    struct job *j = job(h);
    zip_t *za;
    int i, rc = ZIP_OK, count = 0, ze;
    if (!j || !j->archive || !j->patterns)
        return *error = ZIP_PARMS;
    if (!(za = zip_open(j->archive, ZIP_CREATE | ZIP_TRUNCATE, &ze)))
        return *error = ZIP_CREAT;
    for (i = 0; rc == ZIP_OK && i < j->patterns; i++) {
        char *p = strdup(j->pattern[i]);
        size_t n = strlen(p);
        if (n && p[n - 1] == '*')
            p[--n] = '\0';
        while (n > 1 && p[n - 1] == '/')
            p[--n] = '\0';
        rc = add(za, j, p, &count);
        free(p);
    }
    if (rc == ZIP_OK && !count)
        rc = ZIP_NONE;
    if (rc != ZIP_OK) {
        zip_discard(za);
        return *error = rc;
    }
    if (zip_close(za) != 0) {
        zip_discard(za);
        return *error = ZIP_WRITE;
    }
    return *error = ZIP_OK;
}

unsigned short UnzipCtor(void) { return create(); }

void UnzipDtor(unsigned short h) { destroy(h); }

int UnzipInit(unsigned short h) { return job(h) != NULL; }

void UnzipSetExtractFolder(unsigned short h, const char *path) { if (job(h)) set(&job(h)->folder, path); }

void UnzipSetArchivePath(unsigned short h, const char *path) { if (job(h)) set(&job(h)->archive, path); }

/* Creates every folder of path up to its last '/'. */
static int folders(char *path)
{
    char *c;
    for (c = path + 1; *c; c++)
        if (*c == '/') {
            *c = '\0';
            if (mkdir(path, 0777) != 0 && errno != EEXIST)
                return -1;
            *c = '/';
        }
    return 0;
}

int Unzip(unsigned short h, int *error)
{
    struct job *j = job(h);
    zip_t *za;
    zip_int64_t i, entries;
    int ze;
    char buffer[65536];
    if (!j || !j->archive || !j->folder)
        return *error = UNZ_PARAM;
    if (!(za = zip_open(j->archive, ZIP_RDONLY, &ze)))
        return *error = UNZ_NOZIP;
    entries = zip_get_num_entries(za, 0);
    for (i = 0; i < entries; i++) {
        const char *name = zip_get_name(za, (zip_uint64_t)i, 0);
        char target[4096];
        zip_file_t *zf;
        zip_stat_t st;
        FILE *out;
        zip_int64_t n;
        if (!name || strstr(name, "..")) {
            zip_discard(za);
            return *error = UNZ_ERR;
        }
        snprintf(target, sizeof target, "%s/%s", j->folder, name);
        if (folders(target) != 0) {
            zip_discard(za);
            return *error = UNZ_DISK;
        }
        if (name[strlen(name) - 1] == '/')
            continue;
        if (!(zf = zip_fopen_index(za, (zip_uint64_t)i, 0)) || !(out = fopen(target, "wb"))) {
            if (zf)
                zip_fclose(zf);
            zip_discard(za);
            return *error = UNZ_DISK;
        }
        while ((n = zip_fread(zf, buffer, sizeof buffer)) > 0)
            fwrite(buffer, 1, (size_t)n, out);
        fclose(out);
        zip_fclose(zf);
        if (zip_stat_index(za, (zip_uint64_t)i, 0, &st) == 0 && (st.valid & ZIP_STAT_MTIME)) {
            struct utimbuf times = { st.mtime, st.mtime };
            utime(target, &times);
        }
        if (n < 0) {
            zip_discard(za);
            return *error = UNZ_ERR;
        }
    }
    zip_discard(za);
    return *error = UNZ_OK;
}

