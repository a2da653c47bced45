/* Stand-in for the TCAN driver library USB2XXX and its USB-CAN adapter (no vendor code): one
 * adapter with CAN channels 0 and 1 in loopback, so a frame sent on an initialised channel of the
 * opened adapter is read back on that same channel. ExternFlag 1 sends an extended frame; any other
 * value sends a standard frame, which carries the low 11 bits of the ID. CAN calls answer 0 or a
 * frame count, -1 on error. */
#include <stdint.h>
#include <stdlib.h>
#include "loopback.h"

#define DEVICE_HANDLE 0x2D41
#define CAN_CLOCK_HZ 48000000u

typedef struct
{
    uint32_t CAN_BRP;
    uint8_t CAN_SJW, CAN_BS1, CAN_BS2, CAN_Mode, CAN_ABOM, CAN_NART, CAN_RFLM, CAN_TXFP;
} CAN_INIT_CONFIG;

typedef struct
{
    uint32_t ID, TimeStamp;
    uint8_t RemoteFlag, ExternFlag, DataLen, Data[8], TimeStampHigh;
} CAN_MSG;

static int opened;
static CAN_INIT_CONFIG configs[2];
static int inited[2];
static ring_t rings[2];

static int channel_ok(int devHandle, uint8_t canIndex)
{
    return opened && devHandle == DEVICE_HANDLE && canIndex < 2;
}

int USB_ScanDevice(int *devHandle)
{
    if (devHandle) devHandle[0] = DEVICE_HANDLE;
    return 1;
}

int USB_OpenDevice(int devHandle)
{
    if (devHandle != DEVICE_HANDLE) return 0;
    pthread_mutex_lock(&loopback_lock);
    opened = 1;
    pthread_mutex_unlock(&loopback_lock);
    return 1;
}

int USB_CloseDevice(int devHandle)
{
    int result = 0;
    pthread_mutex_lock(&loopback_lock);
    if (opened && devHandle == DEVICE_HANDLE)
    {
        opened = 0;
        memset(inited, 0, sizeof inited);
        memset(rings, 0, sizeof rings);
        result = 1;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}

/* Finds a prescaler and 8 to 20 time quanta a bit that make the rate within 0.5 %, with the
 * sample point near 80 %. */
int CAN_GetCANSpeedArg(int devHandle, CAN_INIT_CONFIG *config, uint32_t speedBps)
{
    if (!opened || devHandle != DEVICE_HANDLE || speedBps == 0) return -1;
    for (uint32_t brp = 1; brp <= 1024; brp++)
    {
        uint32_t quanta = (CAN_CLOCK_HZ / brp + speedBps / 2) / speedBps;
        if (quanta < 8 || quanta > 20) continue;
        if (labs((long)(CAN_CLOCK_HZ / (brp * quanta)) - (long)speedBps) * 200 > (long)speedBps) continue;
        uint32_t bs2 = (quanta + 2) / 5;
        config->CAN_BRP = brp;
        config->CAN_SJW = 1;
        config->CAN_BS1 = (uint8_t)(quanta - 1 - bs2);
        config->CAN_BS2 = (uint8_t)bs2;
        return 0;
    }
    return -1;
}

int CAN_Init(int devHandle, uint8_t canIndex, const CAN_INIT_CONFIG *config)
{
    int result = -1;
    pthread_mutex_lock(&loopback_lock);
    if (channel_ok(devHandle, canIndex))
    {
        configs[canIndex] = *config;
        inited[canIndex] = 1;
        result = 0;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}

int CAN_SendMsg(int devHandle, uint8_t canIndex, const CAN_MSG *sendMsg, uint32_t sendMsgNum)
{
    int count = -1;
    pthread_mutex_lock(&loopback_lock);
    if (channel_ok(devHandle, canIndex) && inited[canIndex])
    {
        for (count = 0; (uint32_t)count < sendMsgNum; count++)
        {
            CAN_MSG frame = sendMsg[count];
            frame.ExternFlag = frame.ExternFlag == 1;
            if (!frame.ExternFlag) frame.ID &= 0x7FF;
            if (!ring_put(&rings[canIndex], &frame, sizeof frame)) break;
        }
    }
    pthread_mutex_unlock(&loopback_lock);
    return count;
}

int CAN_GetMsgWithSize(int devHandle, uint8_t canIndex, CAN_MSG *getMsg, int bufferSize)
{
    int count = -1;
    pthread_mutex_lock(&loopback_lock);
    if (channel_ok(devHandle, canIndex))
    {
        count = 0;
        while (count < bufferSize && ring_get(&rings[canIndex], &getMsg[count], sizeof(CAN_MSG))) count++;
    }
    pthread_mutex_unlock(&loopback_lock);
    return count;
}
