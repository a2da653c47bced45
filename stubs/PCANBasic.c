/* Stand-in for PEAK's PCAN-Basic driver library and its adapter (no vendor code): one attached
 * PCAN-USB channel, handle 0x51, available and not FD, in loopback, so a frame written to the
 * initialised channel is read back from it. */
#include <stdint.h>
#include "loopback.h"

#define PCAN_USBBUS1 0x51
#define PCAN_ERROR_OK 0x00000
#define PCAN_ERROR_QRCVEMPTY 0x00020
#define PCAN_ERROR_QXMTFULL 0x00080
#define PCAN_ERROR_ILLHW 0x01400
#define PCAN_ERROR_ILLPARAMVAL 0x08000
#define PCAN_ERROR_INITIALIZE 0x4000000
#define PCAN_ATTACHED_CHANNELS_COUNT 0x2A
#define PCAN_ATTACHED_CHANNELS 0x2B
#define PCAN_USB 5

typedef struct
{
    uint32_t ID;
    uint8_t MSGTYPE, LEN, DATA[8];
} TPCANMsg;

typedef struct
{
    uint16_t channel_handle;
    uint8_t device_type, controller_number;
    uint32_t device_features;
    char device_name[33];
    uint32_t device_id, channel_condition;
} TPCANChannelInformation;

static int initialized;
static ring_t ring;

uint32_t CAN_GetValue(uint16_t channel, uint8_t parameter, void *buffer, uint32_t length)
{
    if (parameter == PCAN_ATTACHED_CHANNELS_COUNT && length >= sizeof(uint32_t))
    {
        *(uint32_t *)buffer = 1;
        return PCAN_ERROR_OK;
    }
    if (parameter == PCAN_ATTACHED_CHANNELS && length >= sizeof(TPCANChannelInformation))
    {
        TPCANChannelInformation info = { PCAN_USBBUS1, PCAN_USB, 0, 0, "PCAN-USB", 1, 1 };
        memcpy(buffer, &info, sizeof info);
        return PCAN_ERROR_OK;
    }
    return PCAN_ERROR_ILLPARAMVAL;
}

uint32_t CAN_Initialize(uint16_t channel, uint16_t btr0btr1)
{
    if (channel != PCAN_USBBUS1) return PCAN_ERROR_ILLHW;
    pthread_mutex_lock(&loopback_lock);
    initialized = 1;
    pthread_mutex_unlock(&loopback_lock);
    return PCAN_ERROR_OK;
}

uint32_t CAN_Uninitialize(uint16_t channel)
{
    uint32_t result = PCAN_ERROR_INITIALIZE;
    pthread_mutex_lock(&loopback_lock);
    if (channel == PCAN_USBBUS1 && initialized)
    {
        initialized = 0;
        memset(&ring, 0, sizeof ring);
        result = PCAN_ERROR_OK;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}

uint32_t CAN_Read(uint16_t channel, TPCANMsg *message, void *timestamp)
{
    uint32_t result = PCAN_ERROR_INITIALIZE;
    pthread_mutex_lock(&loopback_lock);
    if (channel == PCAN_USBBUS1 && initialized)
    {
        result = ring_get(&ring, message, sizeof(TPCANMsg)) ? PCAN_ERROR_OK : PCAN_ERROR_QRCVEMPTY;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}

uint32_t CAN_Write(uint16_t channel, const TPCANMsg *message)
{
    uint32_t result = PCAN_ERROR_INITIALIZE;
    pthread_mutex_lock(&loopback_lock);
    if (channel == PCAN_USBBUS1 && initialized)
    {
        result = ring_put(&ring, message, sizeof(TPCANMsg)) ? PCAN_ERROR_OK : PCAN_ERROR_QXMTFULL;
    }
    pthread_mutex_unlock(&loopback_lock);
    return result;
}
