/*
 * Stand-in for the Windows shell (shell32.dll) on Linux, for the tests: only the two calls
 * RecycleBin makes. The Recycle Bin is the freedesktop Trash ($XDG_DATA_HOME/Trash, or
 * ~/.local/share/Trash): a file sent there goes to files/NAME, with info/NAME.trashinfo saying
 * where it came from and when. The structures are laid out exactly as RecycleBin declares them;
 * their strings are UTF-16.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    void *hwnd;
    unsigned int wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

typedef struct {
    unsigned int cbSize;
    long long i64Size;
    long long i64NumItems;
} SHQUERYRBINFO;

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define E_FAIL ((int)0x80004005)

/* One UTF-16 string, up to its NUL, as UTF-8. */
static char *utf8(const uint16_t *w, const uint16_t **next)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    if (next) *next = w + n + 1;
    return s;
}

/* The Trash folder, with its files/ and info/ made; 0 when it cannot be had. */
static int trash(char *dir, size_t size)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(dir, size, "%s/Trash", data);
    else if (home && *home) snprintf(dir, size, "%s/.local/share/Trash", home);
    else return 0;
    char sub[4096];
    mkdir(dir, 0700);
    snprintf(sub, sizeof sub, "%s/files", dir); mkdir(sub, 0700);
    snprintf(sub, sizeof sub, "%s/info", dir); mkdir(sub, 0700);
    struct stat st;
    return stat(sub, &st) == 0 && S_ISDIR(st.st_mode);
}

/* rename, or copy and remove when the Trash is on another file system. */
static int move(const char *from, const char *to)
{
    if (rename(from, to) == 0) return 0;
    if (errno != EXDEV) return errno;
    int in = open(from, O_RDONLY), out = in < 0 ? -1 : open(to, O_WRONLY | O_CREAT | O_EXCL, 0600);
    char buf[65536];
    ssize_t got = 0;
    while (out >= 0 && (got = read(in, buf, sizeof buf)) > 0)
        if (write(out, buf, got) != got) { got = -1; break; }
    int rc = in < 0 || out < 0 || got < 0 ? (errno ? errno : EIO) : 0;
    if (in >= 0) close(in);
    if (out >= 0) close(out);
    if (rc == 0) rc = unlink(from) == 0 ? 0 : errno;
    else if (out >= 0) unlink(to);
    return rc;
}

static int to_trash(const char *path)
{
    char dir[4096], info[4096 + 64], dest[4096 + 64], full[4096];
    if (!trash(dir, sizeof dir) || !realpath(path, full)) return ENOENT;
    const char *slash = strrchr(full, '/'), *name = slash ? slash + 1 : full;
    /* A name already in the Trash gets a number, as file managers do. The info file is
       claimed first, so two deletions cannot take one name. */
    int fd = -1;
    for (int i = 1; fd < 0 && i < 10000; i++) {
        if (i == 1) snprintf(info, sizeof info, "%s/info/%s.trashinfo", dir, name);
        else snprintf(info, sizeof info, "%s/info/%s.%d.trashinfo", dir, name, i);
        fd = open(info, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return errno;
        if (fd >= 0) {
            if (i == 1) snprintf(dest, sizeof dest, "%s/files/%s", dir, name);
            else snprintf(dest, sizeof dest, "%s/files/%s.%d", dir, name, i);
        }
    }
    if (fd < 0) return EEXIST;
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    dprintf(fd, "[Trash Info]\nPath=");
    for (const unsigned char *p = (const unsigned char *)full; *p; p++)
        if ((*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || strchr("/-_.~", *p))
            dprintf(fd, "%c", *p);
        else
            dprintf(fd, "%%%02X", *p);
    dprintf(fd, "\nDeletionDate=%s\n", when);
    close(fd);
    int rc = move(full, dest);
    if (rc) unlink(info);
    return rc;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE || !op->pFrom) return EINVAL;
    op->fAnyOperationsAborted = 0;
    const uint16_t *w = op->pFrom;
    int rc = 0;
    while (*w && rc == 0) {
        char *path = utf8(w, &w);
        rc = op->fFlags & FOF_ALLOWUNDO ? to_trash(path) : (unlink(path) == 0 ? 0 : errno);
        free(path);
    }
    return rc;
}

int SHQueryRecycleBinW(const uint16_t *root, SHQUERYRBINFO *info)
{
    char dir[4096], files[4096 + 8];
    (void)root; /* One Trash serves every folder of the home's file system and the others. */
    if (!info || !trash(dir, sizeof dir)) return E_FAIL;
    info->i64Size = info->i64NumItems = 0;
    snprintf(files, sizeof files, "%s/files", dir);
    DIR *d = opendir(files);
    if (!d) return E_FAIL;
    for (struct dirent *e; (e = readdir(d));) {
        struct stat st;
        char p[8192];
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(p, sizeof p, "%s/%s", files, e->d_name);
        if (lstat(p, &st) == 0) { info->i64NumItems++; info->i64Size += st.st_size; }
    }
    closedir(d);
    return 0;
}
