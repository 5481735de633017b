/*
 * Stand-in for the Windows kernel32 functions the agent and the control panel call by P/Invoke
 * (Tool.Ini, Tool.DllWrapper). Built as libkernel32.so and libKernel32.so, because Mono resolves
 * "kernel32" and "Kernel32" case-sensitively. It does the real work: INI files read and written
 * as the callers use them, key=value lines in the empty section (case-insensitive names, a null
 * value deletes the key, backslash paths), module lookups through dlopen/dlsym, and the real
 * thread id.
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

/* The value after '=' when the line holds key, or NULL. */
static char *value_of(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (eq == NULL) return NULL;
    char *s = line, *end = eq;
    while (isspace((unsigned char)*s)) s++;
    while (end > s && isspace((unsigned char)end[-1])) end--;
    if ((size_t)(end - s) != strlen(key) || strncasecmp(s, key, end - s) != 0) return NULL;
    return eq + 1;
}

/* The index of the line that holds key, or -1. */
static int find(char **lines, int count, const char *key)
{
    for (int i = 0; i < count; i++)
        if (value_of(lines[i], key) != NULL) return i;
    return -1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    if (buffer == NULL || size <= 0) return 0;
    const char *result = def ? def : "";
    char *file = unix_path(path);
    int count = 0;
    char **lines = read_lines(file, &count);
    if (lines == NULL) last_error = 2; /* ERROR_FILE_NOT_FOUND */
    int i = find(lines, count, key);
    if (i >= 0) result = trim(value_of(lines[i], key));
    snprintf(buffer, size, "%s", result);
    free_lines(lines, count);
    free(file);
    return (int)strlen(buffer);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *file = unix_path(path);
    int count = 0;
    char **lines = read_lines(file, &count);
    int i = find(lines, count, key);
    FILE *f = value == NULL && i < 0 ? NULL : fopen(file, "w");
    int ok = f != NULL || (value == NULL && i < 0);
    if (!ok) last_error = errno == ENOENT ? 3 : 5; /* path not found, access denied */
    if (f != NULL)
    {
        for (int j = 0; j < count; j++)
            if (j != i) fprintf(f, "%s\n", lines[j]);
            else if (value != NULL) fprintf(f, "%s=%s\n", key, value);
        if (i < 0) fprintf(f, "%s=%s\n", key, value);
        fclose(f);
    }
    free_lines(lines, count);
    free(file);
    return ok;
}
