/*
 * Stand-in for the event camera and its USB driver EVC.dll, so that EVC.cs runs on a machine
 * without the device. Built as a shared library named EVC.dll (see tests/EBViewer.Tests).
 *
 * The camera is plugged in while the environment variable EVC_STANDIN_RAW names a readable file
 * of the words the camera sends (EVT 3.0, as in a RAW file's data after its header). Between
 * Start and Stop, ReadData hands out that file in blocks of at most MINIMUM_BUFFER_SIZE bytes.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STANDIN_HANDLE 1
#define MINIMUM_BUFFER_SIZE 131072 /* EVC.MINIMUM_BUFFER_SIZE */
#define HIGH_SPEED 3

static FILE *camera;
static int started;

static int is_open(uint64_t handle)
{
    return camera != NULL && handle == STANDIN_HANDLE;
}

/* EVC reads the names as NUL-terminated UTF-16. */
static void put_utf16(uint16_t *dest, const char *s)
{
    while ((*dest++ = (uint8_t)*s++) != 0)
    {
    }
}

int EVC_UsbOpen(uint64_t *pdFoundHandle, uint64_t *pdWinUSBHandle)
{
    const char *path = getenv("EVC_STANDIN_RAW");
    *pdFoundHandle = 0;
    *pdWinUSBHandle = 0;
    if (camera != NULL || path == NULL || (camera = fopen(path, "rb")) == NULL)
    {
        return 0;
    }
    started = 0;
    *pdFoundHandle = STANDIN_HANDLE;
    *pdWinUSBHandle = STANDIN_HANDLE;
    return 1;
}

int EVC_UsbClose(uint64_t dFoundHandle, uint64_t dWinUSBHandle)
{
    if (!is_open(dWinUSBHandle))
    {
        return 0;
    }
    fclose(camera);
    camera = NULL;
    started = 0;
    return 1;
}

int EVC_GetDeviceInfo(uint64_t handle, uint16_t *pMakerStr, uint16_t *pProductStr)
{
    if (!is_open(handle))
    {
        return 0;
    }
    put_utf16(pMakerStr, "Stand-in");
    put_utf16(pProductStr, "EVC stand-in camera");
    return 1;
}

int EVC_GetSpeed(uint64_t handle, uint8_t *pDeviceSpeed)
{
    if (!is_open(handle))
    {
        return 0;
    }
    *pDeviceSpeed = HIGH_SPEED;
    return 1;
}

int EVC_GetSerialNumber(uint64_t handle, char *pSerialStr)
{
    if (!is_open(handle))
    {
        return 0;
    }
    memcpy(pSerialStr, "00000001", 9);
    return 1;
}

int EVC_Connect(uint64_t handle)
{
    return is_open(handle);
}

int EVC_Start(uint64_t handle)
{
    if (!is_open(handle))
    {
        return 0;
    }
    started = 1;
    return 1;
}

int EVC_Stop(uint64_t handle)
{
    if (!is_open(handle))
    {
        return 0;
    }
    started = 0;
    return 1;
}

int EVC_ReadData(uint64_t handle, int *length, void *pData)
{
    *length = 0;
    if (!is_open(handle))
    {
        return 0;
    }
    if (started)
    {
        *length = (int)fread(pData, 1, MINIMUM_BUFFER_SIZE, camera);
    }
    return 1;
}
