/* Stand-in for UEFIVaribleDll.dll, which reads and writes the notebook's UEFI variables. Each variable is a
   file in $MSI_DEVICE_DIR, else the current directory, named by its name and GUID (MsiDCVarData{DD96...}).
   A get fills the caller's box (4096 bytes, as the broker passes it) and returns the size, 0 when missing. */
#include <stdio.h>
#include <stdlib.h>

static FILE *variable(const char *name, const char *guid, const char *mode)
{
    char path[4096];
    const char *dir = getenv("MSI_DEVICE_DIR");
    snprintf(path, sizeof path, "%s/%s%s", dir ? dir : ".", name, guid);
    return fopen(path, mode);
}

int GetUEFIVariableEx(const char *name, const char *guid, unsigned char *box)
{
    FILE *file = variable(name, guid, "rb");
    int size = 0;
    if (file)
    {
        size = (int)fread(box, 1, 4096, file);
        fclose(file);
    }
    return size;
}

int SetUEFIVariableEx(const char *name, const char *guid, const unsigned char *box, int len)
{
    FILE *file = variable(name, guid, "wb");
    if (!file)
        return 0;
    fwrite(box, 1, len, file);
    fclose(file);
    return 1;
}
