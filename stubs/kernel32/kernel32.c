/*
 * Stand-in for the Windows kernel32 functions the agent and the control panel call by P/Invoke
 * (Tool.Ini, Tool.DllWrapper). Built as libkernel32.so and libKernel32.so, because Mono resolves
 * "kernel32" and "Kernel32" case-sensitively. It does the real work: INI files with Windows'
 * semantics (sections, the empty section for keys before any header, case-insensitive names,
 * a null value deletes the key, backslash paths), module lookups through dlopen/dlsym, and the
 * real thread id.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/syscall.h>
#include <unistd.h>

static __thread int last_error;

int GetLastError(void) { return last_error; }

int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }

/* A module already loaded in the process, or NULL: Windows' GetModuleHandle never loads one. */
void *GetModuleHandle(const char *name)
{
    void *handle = dlopen(name, RTLD_LAZY | RTLD_NOLOAD);
    if (handle == NULL) last_error = 126; /* ERROR_MOD_NOT_FOUND */
    return handle;
}

void *GetProcAddress(void *module, const char *name)
{
    void *proc = dlsym(module, name);
    if (proc == NULL) last_error = 127; /* ERROR_PROC_NOT_FOUND */
    return proc;
}

static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy; *p; p++)
        if (*p == '\\') *p = '/';
    return copy;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* The whole file as lines; NULL when it cannot be read. */
static char **read_lines(const char *path, int *count)
{
    FILE *f = fopen(path, "r");
    if (f == NULL) return NULL;
    char **lines = NULL;
    char *line = NULL;
    size_t size = 0;
    ssize_t len;
    *count = 0;
    while ((len = getline(&line, &size, f)) >= 0)
    {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) line[--len] = '\0';
        lines = realloc(lines, sizeof(char *) * (*count + 1));
        lines[(*count)++] = strdup(line);
    }
    free(line);
    fclose(f);
    return lines;
}

static void free_lines(char **lines, int count)
{
    for (int i = 0; i < count; i++) free(lines[i]);
    free(lines);
}

/* Whether line i is a section header; its name is copied to name. */
static int header(const char *line, char *name, size_t size)
{
    const char *s = line;
    while (isspace((unsigned char)*s)) s++;
    if (*s != '[') return 0;
    const char *end = strchr(s, ']');
    if (end == NULL) return 0;
    snprintf(name, size, "%.*s", (int)(end - s - 1), s + 1);
    char *t = trim(name);
    memmove(name, t, strlen(t) + 1);
    return 1;
}

/* Whether the line holds key; value points into the line after '='. */
static int key_line(char *line, const char *key, char **value)
{
    char *eq = strchr(line, '=');
    if (eq == NULL) return 0;
    char *s = line;
    while (isspace((unsigned char)*s)) s++;
    if (*s == ';' || *s == '#') return 0;
    char *end = eq;
    while (end > s && isspace((unsigned char)end[-1])) end--;
    if ((size_t)(end - s) != strlen(key) || strncasecmp(s, key, end - s) != 0) return 0;
    *value = eq + 1;
    return 1;
}

/* Finds key in section: the line index, or -1. last is set to the section's last line. */
static int find(char **lines, int count, const char *section, const char *key, int *first, int *last)
{
    char name[512] = "";
    int in = section[0] == '\0';
    *first = in ? 0 : -1;
    *last = -1;
    for (int i = 0; i < count; i++)
    {
        if (header(lines[i], name, sizeof name))
        {
            if (in) return -1;
            in = strcasecmp(name, section) == 0;
            if (in) *first = i + 1;
            continue;
        }
        if (!in) continue;
        *last = i;
        char *value;
        char *copy = strdup(lines[i]);
        int found = key_line(copy, key, &value);
        free(copy);
        if (found) return i;
    }
    return -1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    if (buffer == NULL || size <= 0) return 0;
    const char *result = def ? def : "";
    char *file = unix_path(path);
    int count = 0, first, last;
    char **lines = read_lines(file, &count);
    char *value = NULL;
    if (lines != NULL && key != NULL)
    {
        int i = find(lines, count, section ? section : "", key, &first, &last);
        if (i >= 0)
        {
            key_line(lines[i], key, &value);
            value = trim(value);
            size_t len = strlen(value);
            /* Windows drops one pair of surrounding quotes. */
            if (len >= 2 && (value[0] == '"' || value[0] == '\'') && value[len - 1] == value[0])
            {
                value[len - 1] = '\0';
                value++;
            }
            result = value;
        }
    }
    else if (lines == NULL)
    {
        last_error = 2; /* ERROR_FILE_NOT_FOUND */
    }
    snprintf(buffer, size, "%s", result);
    int n = (int)strlen(buffer);
    if (lines) free_lines(lines, count);
    free(file);
    return n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    if (section == NULL) section = "";
    char *file = unix_path(path);
    int count = 0, first, last;
    char **lines = read_lines(file, &count);
    if (lines == NULL) count = 0;
    FILE *f = NULL;
    int i = key ? find(lines, count, section, key, &first, &last) : -1;
    if (key == NULL || (value == NULL && i < 0))
    {
        /* Deleting a whole section, or a key that is not there: the file stays as it is. */
        if (lines) free_lines(lines, count);
        free(file);
        return 1;
    }
    f = fopen(file, "w");
    if (f == NULL)
    {
        last_error = errno == ENOENT ? 3 : 5; /* path not found, access denied */
        if (lines) free_lines(lines, count);
        free(file);
        return 0;
    }
    /* A new key goes after the section's last line, or into a new section at the end. */
    int insert = i >= 0 ? i : (last >= 0 ? last + 1 : (first >= 0 ? first : count));
    for (int j = 0; j <= count; j++)
    {
        if (j == insert && value != NULL)
        {
            if (i < 0 && first < 0) fprintf(f, "[%s]\n", section);
            fprintf(f, "%s=%s\n", key, value);
        }
        if (j == count) break;
        if (j != i) fprintf(f, "%s\n", lines[j]);
    }
    fclose(f);
    if (lines) free_lines(lines, count);
    free(file);
    return 1;
}
