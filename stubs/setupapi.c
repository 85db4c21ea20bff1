/* Stand-in for setupapi.dll (the calls of DeviceEnumerator): the USB devices are the plugged
 * stand-in tokens, the state files $HOME/.gardelix/tokens/<SERIAL>.jacarta and .rutoken. Each is
 * a device with instance id USB\VID_xxxx&PID_xxxx\<SERIAL> and the bus-reported description
 * "JaCarta" or "Rutoken ECP" (names MonitorThread filters on). */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NOT_FOUND 1168
#define DEVPROP_TYPE_STRING 0x12

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

/* GUID_DEVCLASS_USB and DEVPKEY_Device_BusReportedDeviceDesc. */
static const GUID usb_class = { 0x36fc9e60, 0xc465, 0x11cf, { 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00 } };
static const DEVPROPKEY bus_desc = { { 0x540b947e, 0x8b40, 0x45bc, { 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2 } }, 4 };

typedef struct { int count; struct { char id[300]; const char *desc; } dev[64]; } DEVSET;

void *SetupDiGetClassDevsW(const GUID *cls, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    DEVSET *set = calloc(1, sizeof(DEVSET));
    char dir[4096];
    struct dirent *e;
    snprintf(dir, sizeof(dir), "%s/.gardelix/tokens", getenv("HOME"));
    DIR *d = opendir(dir);
    while (d && (e = readdir(d)) && set->count < 64) {
        char *dot = strrchr(e->d_name, '.');
        const char *vidpid, *desc;
        if (!dot) continue;
        if (!strcmp(dot, ".jacarta")) { vidpid = "VID_24DC&PID_0101"; desc = "JaCarta"; }
        else if (!strcmp(dot, ".rutoken")) { vidpid = "VID_0A89&PID_0030"; desc = "Rutoken ECP"; }
        else continue;
        snprintf(set->dev[set->count].id, 300, "USB\\%s\\%.*s", vidpid, (int)(dot - e->d_name), e->d_name);
        set->dev[set->count++].desc = desc;
    }
    if (d) closedir(d);
    return set;
}

int SetupDiEnumDeviceInfo(DEVSET *set, int index, SP_DEVINFO_DATA *data)
{
    if (data->cbSize != sizeof(SP_DEVINFO_DATA)) { errno = ERROR_INVALID_USER_BUFFER; return 0; }
    if (index < 0 || index >= set->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->ClassGuid = usb_class;
    data->DevInst = index + 1;
    data->Reserved = index;
    return 1;
}

int SetupDiGetDeviceInstanceIdA(DEVSET *set, SP_DEVINFO_DATA *data, char *buf, uint32_t size, uint32_t *required)
{
    const char *id = set->dev[data->Reserved].id;
    uint32_t n = strlen(id) + 1;
    if (required) *required = n;
    if (!buf || size < n) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buf, id, n);
    return 1;
}

int SetupDiGetDevicePropertyW(DEVSET *set, SP_DEVINFO_DATA *data, const DEVPROPKEY *key, uint32_t *type,
                              uint8_t *buf, uint32_t size, uint32_t *required, uint32_t flags)
{
    const char *desc = set->dev[data->Reserved].desc;
    uint32_t i, n = (strlen(desc) + 1) * 2;
    if (memcmp(key, &bus_desc, sizeof(DEVPROPKEY))) { errno = ERROR_NOT_FOUND; return 0; }
    *type = DEVPROP_TYPE_STRING;
    if (required) *required = n;
    if (!buf || size < n) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    for (i = 0; i < n / 2; i++) { buf[2 * i] = desc[i]; buf[2 * i + 1] = 0; }
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVSET *set)
{
    free(set);
    return 1;
}
