/* Stand-in for GInf2.dll, the GPU driver's Whisper Mode 2.0 interface. The GPU's state is GInf2.txt in
   $MSI_DEVICE_DIR, else the current directory: WM2splenable WM2splLimit WM2MiniFPS WM2jppEnable WM2jppLimit
   splEnablePlatform, as decimals; a missing file reads as zeros. A set stores on/off, level and fps where
   splEnablePlatform is 1. */
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
    int WM2splenable;
    unsigned WM2splLimit, WM2MiniFPS;
    int WM2jppEnable;
    unsigned WM2jppLimit;
    int splEnablePlatform;
} WM2Data;

static FILE *state(const char *mode)
{
    char path[4096];
    const char *dir = getenv("MSI_DEVICE_DIR");
    snprintf(path, sizeof path, "%s/GInf2.txt", dir ? dir : ".");
    return fopen(path, mode);
}

int GetWhisperModeStatus(WM2Data *data)
{
    FILE *file = state("r");
    WM2Data zeros = {0};
    *data = zeros;
    if (file)
    {
        if (fscanf(file, "%d %u %u %d %u %d", &data->WM2splenable, &data->WM2splLimit, &data->WM2MiniFPS,
                   &data->WM2jppEnable, &data->WM2jppLimit, &data->splEnablePlatform) != 6)
            *data = zeros;
        fclose(file);
    }
    return 1;
}

int SetWhisperModeStatus(int onoff, int mode, int fps)
{
    WM2Data data;
    FILE *file;
    GetWhisperModeStatus(&data);
    if (!data.splEnablePlatform || !(file = state("w")))
        return 0;
    fprintf(file, "%d %d %d %d %u %d\n", onoff, mode, fps, data.WM2jppEnable, data.WM2jppLimit, data.splEnablePlatform);
    fclose(file);
    return 1;
}

int RegistrWhisperModeCallback(int status)
{
    return 1;
}

int Unload2(void)
{
    return 1;
}
