/*
 * Stand-in for kernel32's GetPrivateProfileString on this machine, which has no kernel32.
 * Built by src/BLEConnector.csproj into libkernel32.so next to the program, where
 * [DllImport("kernel32")] finds it. Reads an ini file: [Section] lines and Key=Value lines.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) end--;
    *end = '\0';
    return s;
}

static int copy(const char *value, char *buffer, int size)
{
    int n = (int)strlen(value);
    if (size <= 0) return 0;
    if (n > size - 1) n = size - 1;
    memcpy(buffer, value, n);
    buffer[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    char file[4096], line[4096], current[4096] = "";
    char *p, *eq;
    FILE *f;

    /* the program builds the path with a backslash as folder separator */
    snprintf(file, sizeof file, "%s", path);
    for (p = file; *p; p++) if (*p == '\\') *p = '/';

    f = fopen(file, "r");
    if (f == NULL) return copy(def, buffer, size);
    while (fgets(line, sizeof line, f) != NULL)
    {
        p = trim(line);
        if (*p == '[')
        {
            eq = strchr(p, ']');
            if (eq != NULL) *eq = '\0';
            snprintf(current, sizeof current, "%s", trim(p + 1));
        }
        else if ((eq = strchr(p, '=')) != NULL && strcasecmp(current, section) == 0)
        {
            *eq = '\0';
            if (strcasecmp(trim(p), key) == 0)
            {
                int n = copy(trim(eq + 1), buffer, size);
                fclose(f);
                return n;
            }
        }
    }
    fclose(f);
    return copy(def, buffer, size);
}
