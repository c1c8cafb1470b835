/* Stand-in for the two Win32 profile calls that src/Util/IniFile.cs imports from "kernel32"
   (GetPrivateProfileString, WritePrivateProfileString), so that the program runs under Mono on
   Linux. Not Windows' code: it reads and rewrites a plain INI file of [section] and key=value
   lines, matching section and key names without regard to case. Built as libkernel32.so:
   gcc -shared -fPIC -o libkernel32.so kernel32.c */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The file's lines without their line ends; none when the file is missing. */
static char **read_lines(const char *path, int *count)
{
    char **lines = NULL, *line = NULL;
    size_t cap = 0;
    ssize_t len;
    FILE *f = fopen(path, "r");
    *count = 0;
    while (f && (len = getline(&line, &cap, f)) >= 0)
    {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
            line[--len] = '\0';
        lines = realloc(lines, (*count + 1) * sizeof(char *));
        lines[(*count)++] = strdup(line);
    }
    free(line);
    if (f)
        fclose(f);
    return lines;
}

static void free_lines(char **lines, int count)
{
    while (count > 0)
        free(lines[--count]);
    free(lines);
}

/* Whether the text from s to end, blanks around it left out, is name. */
static int same_name(const char *s, const char *end, const char *name)
{
    while (s < end && isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        end--;
    return (size_t)(end - s) == strlen(name) && strncasecmp(s, name, end - s) == 0;
}

/* The line of the section's header, or -1; *end is the line where the next section starts. */
static int find_section(char **lines, int count, const char *section, int *end)
{
    int i, found = -1;
    for (i = 0; i < count; i++)
    {
        char *s = lines[i] + strspn(lines[i], " \t"), *close = strchr(s, ']');
        if (*s != '[' || close == NULL)
            continue;
        if (found >= 0)
            break;
        if (same_name(s + 1, close, section))
            found = i;
    }
    *end = i;
    return found;
}

/* The line that holds the key between the lines from and to, or -1. */
static int find_key(char **lines, int from, int to, const char *key)
{
    for (; from < to; from++)
    {
        char *equals = strchr(lines[from], '=');
        if (equals != NULL && lines[from][0] != ';' && same_name(lines[from], equals, key))
            return from;
    }
    return -1;
}

/* Copies the key's value, or def when the section or key is missing, into ret, cut to size - 1
   characters; returns how many characters were copied. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret,
                            int size, const char *path)
{
    int count, end, line = -1, section_line, len;
    char **lines = read_lines(path, &count);
    const char *value = def ? def : "";
    if (size <= 0)
        return 0;
    section_line = find_section(lines, count, section, &end);
    if (section_line >= 0)
        line = find_key(lines, section_line + 1, end, key);
    if (line >= 0)
        value = strchr(lines[line], '=') + 1;
    value += strspn(value, " \t");
    len = strlen(value);
    while (len > 0 && isspace((unsigned char)value[len - 1]))
        len--;
    if (len > size - 1)
        len = size - 1;
    memcpy(ret, value, len);
    ret[len] = '\0';
    free_lines(lines, count);
    return len;
}

/* Sets key=val in the section, adding the section or the key where missing; a null key removes
   the whole section and a null val removes the key. Returns 0 on failure. */
long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *path)
{
    int count, end, i, line = -1, insert;
    char **lines;
    FILE *f;
    if (section == NULL)
        return 0;
    lines = read_lines(path, &count);
    i = find_section(lines, count, section, &end);
    if (i >= 0 && key != NULL)
        line = find_key(lines, i + 1, end, key);
    /* A new key goes after the section's last line that is not blank. */
    for (insert = end; i >= 0 && insert > i + 1 && lines[insert - 1][strspn(lines[insert - 1], " \t")] == '\0'; insert--)
        ;
    if ((f = fopen(path, "w")) == NULL)
    {
        free_lines(lines, count);
        return 0;
    }
    for (int n = 0; n <= count; n++)
    {
        if (i >= 0 && n == insert && key != NULL && val != NULL && line < 0)
            fprintf(f, "%s=%s\n", key, val);
        if (n == count || (i >= 0 && key == NULL && n >= i && n < end))
            continue;
        if (n == line)
        {
            if (val != NULL)
                fprintf(f, "%s=%s\n", key, val);
            continue;
        }
        fprintf(f, "%s\n", lines[n]);
    }
    if (i < 0 && key != NULL && val != NULL)
        fprintf(f, "[%s]\n%s=%s\n", section, key, val);
    fclose(f);
    free_lines(lines, count);
    return 1;
}
