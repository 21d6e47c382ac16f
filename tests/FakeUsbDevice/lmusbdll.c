/* Test double of the TI USB bulk DLL (lmusbdll) for the SOLRADEX DFU tests: a DFU loader behind
   the USB boot device, built by the tests as liblmusbdll.so beside the tool's assembly. It answers
   HCT_USB's frames: FlashCmd (byte 4 = 0x77), Write_N (byte 5 = 0x10), Read_N (byte 5 = 0x03;
   status group: done flag, CRC of the data it took, FPGA type), ReadDevID (byte 5 = 0x67), and
   acknowledges each data block by echoing its first byte. FakeSetFault makes it answer a wrong
   CRC (1) or a wrong acknowledgement (2). */
#include <stdint.h>
#include <string.h>

enum { CPU1 = 0x01, CPU2 = 0x02, FPGA = 0x03, DFU1 = 0x04, PROGRAM_WRITE = 0x11, PROGRAM_VERIFY = 0x14 };

static uint8_t reply[256];
static uint16_t args[8];
static uint16_t stored_crc[8];
static uint16_t crc = 0xFFFF;
static long expect;
static int target;
static int fault;

void FakeSetFault(int f) { fault = f; }

static uint16_t crc16(uint16_t c, const uint8_t *d, uint32_t n)
{
    for (uint32_t i = 0; i < n; i++) {
        c ^= d[i];
        for (int j = 0; j < 8; j++) c = (c & 1) ? (c >> 1) ^ 0xA001 : c >> 1;
    }
    return c;
}

void *InitializeDevice(uint16_t vid, uint16_t pid, void *guid, int *installed) { *installed = 1; return (void *)1; }

int TerminateDevice(void *h) { return 1; }

int WriteUSBPacket(void *h, const uint8_t *buf, uint32_t size, uint32_t *written)
{
    *written = size;
    memset(reply, 0, sizeof reply);
    if (expect > 0) {
        crc = crc16(crc, buf, size);
        expect -= size;
        if (expect <= 0) stored_crc[target] = crc;
        reply[0] = buf[0] ^ (fault == 2 ? 0xFF : 0);
        return 1;
    }
    switch (buf[1]) {
    case 0x77:
        if (buf[3] == CPU1 || buf[3] == CPU2 || buf[3] == FPGA || buf[3] == DFU1) target = buf[3];
        if (buf[3] == PROGRAM_WRITE) {
            expect = target == FPGA ? ((long)args[2] << 16 | args[3]) : ((long)args[0] << 16 | args[1]);
            crc = 0xFFFF;
        }
        if (buf[3] == PROGRAM_VERIFY) crc = stored_crc[target];
        reply[4] = 0x77;
        break;
    case 0x10:
        for (int i = 0; i < buf[5] && i < 8; i++) args[i] = (uint16_t)(buf[7 + 2 * i] << 8 | buf[8 + 2 * i]);
        reply[5] = 0x10;
        break;
    case 0x03:
        reply[5] = 0x03;
        for (int i = 0; i < buf[5]; i++) {
            int index = (buf[3] >> 1) + i;
            uint16_t value = index == 0 ? 1 : index == 1 ? (uint16_t)(crc ^ (fault == 1)) : index == 2 ? 1 : 0;
            reply[7 + 2 * i] = value >> 8;
            reply[8 + 2 * i] = value & 0xFF;
        }
        break;
    case 0x67:
        reply[5] = 0x67;
        reply[11] = 0x12;
        reply[12] = 0x34;
        break;
    }
    return 1;
}

uint32_t ReadUSBPacket(void *h, uint8_t *buf, uint32_t size, uint32_t *read, uint32_t timeout, void *brk)
{
    memcpy(buf, reply, size < sizeof reply ? size : sizeof reply);
    *read = size;
    return 0;
}
