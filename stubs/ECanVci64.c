/* Stand-in for the GCAN driver library ECanVci64 and its USB-CAN adapter (no vendor code): one
 * adapter at device index 0 with two channels in loopback, so a frame transmitted on a started
 * channel is received on that same channel. Return values are the count of frames moved, 0 on
 * error. */
#include <stdint.h>
#include "loopback.h"

typedef struct
{
    uint32_t AccCode, AccMask, Reserved;
    uint8_t Filter, Timing0, Timing1, Mode;
} INIT_CONFIG;

typedef struct
{
    uint32_t ID, TimeStamp;
    uint8_t TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen, Data[8], Reserved[3];
} CAN_OBJ;

static int opened;
static int started[2];
static INIT_CONFIG configs[2];
static ring_t rings[2];

static int channel_ok(uint32_t devIndex, uint32_t canIndex)
{
    return opened && devIndex == 0 && canIndex < 2;
}

uint32_t OpenDevice(uint32_t devType, uint32_t devIndex, uint32_t reserved)
{
    if (devIndex != 0) return 0;
    pthread_mutex_lock(&loopback_lock);
    opened = 1;
    pthread_mutex_unlock(&loopback_lock);
    return 1;
}

uint32_t CloseDevice(uint32_t devType, uint32_t devIndex)
{
    uint32_t result = 0;
    pthread_mutex_lock(&loopback_lock);
    if (opened && devIndex == 0)
    {
        opened = 0;
        memset(started, 0, sizeof started);
        memset(rings, 0, sizeof rings);
        result = 1;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}

uint32_t InitCAN(uint32_t devType, uint32_t devIndex, uint32_t canIndex, const INIT_CONFIG *config)
{
    uint32_t result = 0;
    pthread_mutex_lock(&loopback_lock);
    if (channel_ok(devIndex, canIndex))
    {
        configs[canIndex] = *config;
        result = 1;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}

uint32_t StartCAN(uint32_t devType, uint32_t devIndex, uint32_t canIndex)
{
    uint32_t result = 0;
    pthread_mutex_lock(&loopback_lock);
    if (channel_ok(devIndex, canIndex))
    {
        started[canIndex] = 1;
        result = 1;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}

uint32_t Transmit(uint32_t devType, uint32_t devIndex, uint32_t canIndex, const CAN_OBJ *send, uint32_t length)
{
    uint32_t count = 0;
    pthread_mutex_lock(&loopback_lock);
    if (channel_ok(devIndex, canIndex) && started[canIndex])
    {
        while (count < length && ring_put(&rings[canIndex], &send[count], sizeof(CAN_OBJ))) count++;
    }
    pthread_mutex_unlock(&loopback_lock);
    return count;
}

uint32_t Receive(uint32_t devType, uint32_t devIndex, uint32_t canIndex, CAN_OBJ *receive, uint32_t length, uint32_t waitTime)
{
    uint32_t count = 0;
    pthread_mutex_lock(&loopback_lock);
    if (channel_ok(devIndex, canIndex) && started[canIndex])
    {
        while (count < length && ring_get(&rings[canIndex], &receive[count], sizeof(CAN_OBJ))) count++;
    }
    pthread_mutex_unlock(&loopback_lock);
    return count;
}
