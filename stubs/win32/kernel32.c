/* Stand-in for the profile calls of Windows' kernel32 where the program runs under Mono:
 * GetPrivateProfileString and WritePrivateProfileString over a plain INI text file, with Windows'
 * rules for the calls the program makes: sections and keys match without regard to case, a
 * missing section is added at the end, a missing key at the end of its section, a missing key
 * reads as the default, a value is cut to the buffer, and a null section writes nothing. Mono
 * finds it as libkernel32.so on LD_LIBRARY_PATH. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char **items; size_t count; } Lines;

static void add_line(Lines *lines, size_t at, const char *text, size_t length)
{
    lines->items = realloc(lines->items, (lines->count + 1) * sizeof(char *));
    memmove(lines->items + at + 1, lines->items + at, (lines->count - at) * sizeof(char *));
    lines->items[at] = strndup(text, length);
    lines->count++;
}

/* Opens path as Windows would: a backslash separates folders. */
static FILE *open_file(const char *path, const char *mode)
{
    char *unix_path = strdup(path);
    for (char *c = unix_path; *c; c++)
        if (*c == '\\') *c = '/';
    FILE *file = fopen(unix_path, mode);
    free(unix_path);
    return file;
}

static Lines read_lines(const char *path)
{
    Lines lines = { NULL, 0 };
    FILE *file = open_file(path, "rb");
    if (!file) return lines;
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    while ((length = getline(&line, &capacity, file)) >= 0) {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r')) length--;
        add_line(&lines, lines.count, line, (size_t)length);
    }
    free(line);
    fclose(file);
    return lines;
}

static void free_lines(Lines *lines)
{
    for (size_t i = 0; i < lines->count; i++) free(lines->items[i]);
    free(lines->items);
}

/* Compares text[0..length) with name, spaces around text left out, without regard to case. */
static int same_name(const char *text, size_t length, const char *name)
{
    while (length > 0 && isspace((unsigned char)*text)) { text++; length--; }
    while (length > 0 && isspace((unsigned char)text[length - 1])) length--;
    return strlen(name) == length && strncasecmp(text, name, length) == 0;
}

static int is_header(const char *line)
{
    while (isspace((unsigned char)*line)) line++;
    return *line == '[' && strchr(line, ']') != NULL;
}

static int is_section(const char *line, const char *section)
{
    if (!is_header(line)) return 0;
    const char *open = strchr(line, '[');
    return same_name(open + 1, (size_t)(strchr(open, ']') - open - 1), section);
}

/* The line of key within the section that starts at line start, or -1; *end is where the section ends. */
static long find_key(const Lines *lines, size_t start, const char *key, size_t *end)
{
    long found = -1;
    size_t i = start;
    for (; i < lines->count && !is_header(lines->items[i]); i++) {
        const char *equals = strchr(lines->items[i], '=');
        if (found < 0 && equals && same_name(lines->items[i], (size_t)(equals - lines->items[i]), key)) found = (long)i;
    }
    *end = i;
    return found;
}

static long find_section(const Lines *lines, const char *section)
{
    for (size_t i = 0; i < lines->count; i++)
        if (is_section(lines->items[i], section)) return (long)i;
    return -1;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *fallback, char *buffer,
                                     unsigned int size, const char *path)
{
    Lines lines = read_lines(path);
    const char *value = fallback ? fallback : "";
    size_t length = strlen(value), end;
    long header = section && key ? find_section(&lines, section) : -1;
    long line = header >= 0 ? find_key(&lines, (size_t)header + 1, key, &end) : -1;
    if (line >= 0) {
        value = strchr(lines.items[line], '=') + 1;
        while (isspace((unsigned char)*value)) value++;
        length = strlen(value);
        while (length > 0 && isspace((unsigned char)value[length - 1])) length--;
    }
    if (size == 0) { free_lines(&lines); return 0; }
    if (length > size - 1) length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    free_lines(&lines);
    return (unsigned int)length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    if (!section || !key || !value) return 0;
    Lines lines = read_lines(path);
    size_t entryLength = strlen(key) + strlen(value) + 2, end;
    char *entry = malloc(entryLength);
    snprintf(entry, entryLength, "%s=%s", key, value);
    long header = find_section(&lines, section);
    if (header < 0) {
        size_t headerLength = strlen(section) + 3;
        char *newHeader = malloc(headerLength);
        snprintf(newHeader, headerLength, "[%s]", section);
        add_line(&lines, lines.count, newHeader, headerLength - 1);
        add_line(&lines, lines.count, entry, entryLength - 1);
        free(newHeader);
    } else {
        long line = find_key(&lines, (size_t)header + 1, key, &end);
        if (line >= 0) {
            free(lines.items[line]);
            lines.items[line] = strdup(entry);
        } else {
            while (end > (size_t)header + 1 && lines.items[end - 1][strspn(lines.items[end - 1], " \t")] == '\0') end--;
            add_line(&lines, end, entry, entryLength - 1);
        }
    }
    free(entry);
    FILE *file = open_file(path, "wb");
    for (size_t i = 0; file && i < lines.count; i++) fprintf(file, "%s\r\n", lines.items[i]);
    if (file) fclose(file);
    free_lines(&lines);
    return file != NULL;
}
