/*
 * Stand-in for Windows' device APIs (setupapi.dll, cfgmgr32.dll, user32.dll) on Linux.
 * Built into libsetupapi.so, libcfgmgr32.so and libuser32.so, which Mono loads for the DllImports.
 *
 * The machine's devices are the lines of the file named by STUB_DEVICE_FILE, one device a line,
 * fields separated by tabs: class GUID, description, friendly name (may be empty), hardware ID,
 * devnode status bits (e.g. 0x200A = DN_STARTED | DN_DISABLEABLE | DN_DRIVER_LOADED).
 * A devnode is the device's line number (from 1). Each library has its own memory, so the
 * CM_* calls read and write the file itself.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_DEVICES 128
#define FIELD_LEN 256
#define DN_STARTED 0x8
#define DN_DISABLEABLE 0x2000
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0xD
#define CR_NOT_DISABLEABLE 0x21

typedef struct { unsigned int data1; unsigned short data2, data3; unsigned char data4[8]; } GUID;
typedef struct { unsigned int cbSize; GUID ClassGuid; unsigned int DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { int dbcc_size, dbcc_devicetype, dbcc_reserved; GUID dbcc_classguid; char dbcc_name[1]; } DEV_BROADCAST_DEVICEINTERFACE;

/* fields: 0 class GUID, 1 description, 2 friendly name, 3 hardware ID */
typedef struct { char field[4][FIELD_LEN]; unsigned int status; } device;
typedef struct { int count; device devices[MAX_DEVICES]; } device_set;

static int load(device_set *set)
{
    const char *path = getenv("STUB_DEVICE_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[5 * FIELD_LEN];
    if (!file) return 0;
    set->count = 0;
    while (set->count < MAX_DEVICES && fgets(line, sizeof line, file))
    {
        device *dev = &set->devices[set->count];
        char *cursor = line;
        line[strcspn(line, "\r\n")] = 0;
        if (!*line) continue;
        for (int i = 0; i < 4; i++)
        {
            size_t len = strcspn(cursor, "\t");
            snprintf(dev->field[i], FIELD_LEN, "%.*s", (int)len, cursor);
            cursor += len + (cursor[len] ? 1 : 0);
        }
        dev->status = (unsigned int)strtoul(cursor, NULL, 0);
        set->count++;
    }
    fclose(file);
    return 1;
}

static int save(const device_set *set)
{
    FILE *file = fopen(getenv("STUB_DEVICE_FILE"), "w");
    if (!file) return 0;
    for (int i = 0; i < set->count; i++)
    {
        const device *dev = &set->devices[i];
        fprintf(file, "%s\t%s\t%s\t%s\t0x%X\n", dev->field[0], dev->field[1], dev->field[2], dev->field[3], dev->status);
    }
    return fclose(file) == 0;
}

void *SetupDiGetClassDevs(const GUID *classGuid, const char *enumerator, void *parent, unsigned int flags)
{
    device_set *set = malloc(sizeof *set);
    if (set && load(set)) return set;
    free(set);
    return (void *)-1;
}

int SetupDiEnumDeviceInfo(device_set *set, unsigned int index, SP_DEVINFO_DATA *data)
{
    if (data->cbSize != sizeof *data || index >= (unsigned int)set->count) return 0;
    data->DevInst = index + 1;
    return 1;
}

int SetupDiGetDeviceRegistryProperty(device_set *set, SP_DEVINFO_DATA *data, unsigned int property,
                                     unsigned int *regType, char *buffer, unsigned int size, unsigned int *required)
{
    /* SPDRP_CLASSGUID 8, SPDRP_DEVICEDESC 0, SPDRP_FRIENDLYNAME 12, SPDRP_HARDWAREID 1 */
    int field = property == 8 ? 0 : property == 0 ? 1 : property == 12 ? 2 : property == 1 ? 3 : -1;
    const char *value;
    if (field < 0 || data->DevInst < 1 || data->DevInst > (unsigned int)set->count) return 0;
    value = set->devices[data->DevInst - 1].field[field];
    *regType = 1; /* REG_SZ */
    *required = (unsigned int)strlen(value) + 1;
    if (!*value || size < *required) return 0;
    memcpy(buffer, value, *required);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set);
    return 1;
}

int CM_Get_DevNode_Status(unsigned int *status, unsigned int *problem, unsigned int devInst, int flags)
{
    device_set set;
    if (!load(&set) || devInst < 1 || devInst > (unsigned int)set.count) return CR_NO_SUCH_DEVNODE;
    *status = set.devices[devInst - 1].status;
    *problem = 0;
    return CR_SUCCESS;
}

static int set_started(unsigned int devInst, int started)
{
    device_set set;
    device *dev;
    if (!load(&set) || devInst < 1 || devInst > (unsigned int)set.count) return CR_NO_SUCH_DEVNODE;
    dev = &set.devices[devInst - 1];
    if (!started && !(dev->status & DN_DISABLEABLE)) return CR_NOT_DISABLEABLE;
    dev->status = started ? dev->status | DN_STARTED : dev->status & ~DN_STARTED;
    return save(&set) ? CR_SUCCESS : CR_NO_SUCH_DEVNODE;
}

int CM_Disable_DevNode(unsigned int devInst, unsigned int flags)
{
    return set_started(devInst, 0);
}

int CM_Enable_DevNode(unsigned int devInst, unsigned int flags)
{
    return set_started(devInst, 1);
}

/* Notifications are only registered: device changes reach the window as WM_DEVICECHANGE sent to it. */
void *RegisterDeviceNotification(void *recipient, const DEV_BROADCAST_DEVICEINTERFACE *filter, unsigned int flags)
{
    if (!recipient || filter->dbcc_size < (int)sizeof *filter || filter->dbcc_devicetype != 5) return NULL;
    return malloc(1);
}

int UnregisterDeviceNotification(void *handle)
{
    free(handle);
    return handle != NULL;
}
