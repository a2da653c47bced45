/* Stand-in helper shared by the stand-in drivers in this folder (no vendor code): a fixed ring of
 * frames for each channel of the one modelled adapter, so that a frame sent on a channel is read
 * back on that channel in order. Callers hold loopback_lock around every ring call. */
#ifndef LOOPBACK_H
#define LOOPBACK_H

#include <pthread.h>
#include <string.h>

#define RING_FRAMES 1024
#define RING_FRAME_MAX 24

typedef struct
{
    unsigned char frames[RING_FRAMES][RING_FRAME_MAX];
    int head;
    int count;
} ring_t;

static pthread_mutex_t loopback_lock = PTHREAD_MUTEX_INITIALIZER;

/* Queues one frame; 0 when the ring is full. */
static int ring_put(ring_t *ring, const void *frame, size_t size)
{
    if (ring->count == RING_FRAMES) return 0;
    memcpy(ring->frames[(ring->head + ring->count) % RING_FRAMES], frame, size);
    ring->count++;
    return 1;
}

/* Takes the oldest frame out; 0 when the ring is empty. */
static int ring_get(ring_t *ring, void *frame, size_t size)
{
    if (ring->count == 0) return 0;
    memcpy(frame, ring->frames[ring->head], size);
    ring->head = (ring->head + 1) % RING_FRAMES;
    ring->count--;
    return 1;
}

#endif
