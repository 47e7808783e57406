/* Stand-in for setupapi.dll (SetupAPI and CM_Get_DevNode_Status), for running MDACheck on Mono.
 * The machine's device tree is read from the text file named by SETUPAPI_DEVICES: one device a
 * line, its class GUID in braces, a space, then its hardware ID. No variable or no file: no devices.
 * Each function sets errno, which Mono hands to Marshal.GetLastWin32Error(). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D
#define DN_STARTED 0x08

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID classGuid; uint32_t devInst; void *reserved; } SP_DEVINFO_DATA;
typedef struct { GUID classGuid; char hardwareId[256]; } Device;
typedef struct { uint32_t count; Device *devices; } DeviceList;

/* devInst is a device's place in the list, from 1; a list hands out 1 to its count. */
static uint32_t handedOut;

static int ParseDevice(const char *line, Device *device)
{
    GUID *g = &device->classGuid;
    unsigned int d4[8];
    if (sscanf(line, "{%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x} %255s", &g->data1, &g->data2, &g->data3,
               &d4[0], &d4[1], &d4[2], &d4[3], &d4[4], &d4[5], &d4[6], &d4[7], device->hardwareId) < 12)
        return 0;
    for (int i = 0; i < 8; i++)
        g->data4[i] = (uint8_t)d4[i];
    return 1;
}

void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    DeviceList *list = calloc(1, sizeof(DeviceList));
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    Device device;
    while (file && fgets(line, sizeof line, file))
    {
        if (!ParseDevice(line, &device))
            continue;
        list->devices = realloc(list->devices, (list->count + 1) * sizeof(Device));
        list->devices[list->count++] = device;
    }
    if (file)
        fclose(file);
    if (list->count > handedOut)
        handedOut = list->count;
    errno = 0;
    return list;
}

int SetupDiDestroyDeviceInfoList(DeviceList *list)
{
    free(list->devices);
    free(list);
    errno = 0;
    return 1;
}

int SetupDiEnumDeviceInfo(DeviceList *list, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (index >= list->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->classGuid = list->devices[index].classGuid;
    data->devInst = index + 1;
    errno = 0;
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(DeviceList *list, SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *regType, uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    if (property != SPDRP_HARDWAREID || data->devInst < 1 || data->devInst > list->count)
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    const char *id = list->devices[data->devInst - 1].hardwareId;
    uint32_t length = (uint32_t)strlen(id), size = (length + 2) * 2;
    if (requiredSize)
        *requiredSize = size;
    if (regType)
        *regType = REG_MULTI_SZ;
    if (bufferSize < size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(buffer, 0, size);
    for (uint32_t i = 0; i < length; i++)
        buffer[2 * i] = (uint8_t)id[i];
    errno = 0;
    return 1;
}

int32_t CM_Get_DevNode_Status(int32_t *status, int32_t *problem, uint32_t devInst, int32_t flags)
{
    errno = 0;
    if (devInst < 1 || devInst > handedOut)
        return CR_NO_SUCH_DEVNODE;
    *status = DN_STARTED;
    *problem = 0;
    return CR_SUCCESS;
}
