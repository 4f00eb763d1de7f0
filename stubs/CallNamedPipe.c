/* Stand-in for kernel32's CallNamedPipe to \\.\pipe\simple, the MSI service's WMI 1.0 bridge; the exe's config
   routes kernel32.dll here with a Mono dllmap. Each class is MSI_<Class>.txt in $MSI_DEVICE_DIR, else the
   current directory, one decimal a line, line = index; a missing line reads as 0.
   "root\WMI:Q:MSI_<Class>:<Class>:<index>" answers the stored value, "...:S:...:<index>:<value>" stores it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LINES 64

int CallNamedPipe(const char *name, const char *in, unsigned inLen, char *out, unsigned outLen, unsigned *read, unsigned timeout)
{
    char expression[360], path[4096], lines[LINES][32], *part[6];
    const char *dir = getenv("MSI_DEVICE_DIR");
    int parts = 0, count = 0, index;
    FILE *file;

    if (strcmp(name, "\\\\.\\pipe\\simple") != 0)
        return 0;
    snprintf(expression, sizeof expression, "%.*s", (int)inLen, in);
    for (char *token = strtok(expression, ":"); token && parts < 6; token = strtok(NULL, ":"))
        part[parts++] = token;
    if (parts < 5 || (index = atoi(part[4])) < 0 || index >= LINES)
        return 0;

    snprintf(path, sizeof path, "%s/%s.txt", dir ? dir : ".", part[2]);
    if ((file = fopen(path, "r")))
    {
        while (count < LINES && fgets(lines[count], sizeof lines[count], file))
        {
            lines[count][strcspn(lines[count], "\r\n")] = 0;
            count++;
        }
        fclose(file);
    }
    while (count <= index)
        strcpy(lines[count++], "0");

    if (strcmp(part[1], "Q") == 0)
        snprintf(out, outLen, "%s", lines[index]);
    else if (strcmp(part[1], "S") == 0 && parts == 6 && (file = fopen(path, "w")))
    {
        snprintf(lines[index], sizeof lines[index], "%s", part[5]);
        for (int line = 0; line < count; line++)
            fprintf(file, "%s\n", lines[line]);
        fclose(file);
        *out = 0;
    }
    else
        return 0;
    *read = (unsigned)strlen(out) + 1;
    return 1;
}
