/*
 * Stand-in for the J-Link library with a probe and a Cortex-M3 target attached.
 * It is not SEGGER's library: it holds only the calls that Program.cs makes.
 * The target's memory is 128 KiB from address 0, kept for the life of the process.
 * Setting JLINK_NO_PROBE in the environment leaves the probe unattached.
 */
#include <stdint.h>
#include <stdlib.h>

#define MEMORY_WORDS (128 * 1024 / 4)

static uint32_t memory[MEMORY_WORDS];
static int is_open = 0;
static int is_connected = 0;
static int is_halted = 0;

void JLINKARM_Open(void)
{
    is_open = getenv("JLINK_NO_PROBE") == NULL;
}

void JLINKARM_Close(void)
{
    is_open = 0;
    is_connected = 0;
}

int JLINKARM_IsOpen(void)
{
    return is_open;
}

int JLINKARM_IsConnected(void)
{
    return is_connected;
}

int JLINK_Connect(void)
{
    is_connected = is_open;
    return is_connected;
}

uint32_t JLINK_TIF_Select(uint32_t tif)
{
    return 0;
}

void JLINKARM_SetMaxSpeed(void)
{
}

int JLINKARM_Halt(void)
{
    is_halted = is_connected;
    return is_halted;
}

int JLINKARM_IsHalted(void)
{
    return is_halted;
}

void JLINKARM_WriteU32(uint32_t addr, uint32_t dat)
{
    if (addr / 4 < MEMORY_WORDS)
    {
        memory[addr / 4] = dat;
    }
}

uint32_t JLINKARM_ReadMemU32(uint32_t addr, uint32_t leng, uint32_t *buf, uint8_t *status)
{
    for (uint32_t i = 0; i < leng; i++)
    {
        uint32_t word = addr / 4 + i;
        buf[i] = word < MEMORY_WORDS ? memory[word] : 0;
        status[i] = word < MEMORY_WORDS ? 0 : 1;
    }
    return 0;
}
