/*
 * Stand-in for the CH341 and CH347 vendor libraries (CH341DLL / CH347DLL) and for the chips on
 * the adapter, to run the library on Linux. It is built twice, with -DCH341 into libCH341DLL.so
 * and with -DCH347 into libCH347DLL.so; each keeps its own state, as two adapters would, and
 * the two share the chips through the chip files.
 *
 * Settings, read at each OpenDevice:
 *   CH34X_ADAPTER   CH341 (the default), CH347 or none: the adapter that is plugged in.
 *   CH34X_SPI_CHIP  a file that is the SPI chip's memory; its length is the chip's size.
 *   CH34X_I2C_CHIP  the same for the I2C EEPROM.
 *   CH34X_I2C_NOADDR  set when that EEPROM has no device address (as the X24C01): its device
 *                   byte carries the 7-bit word address, and the data follows it.
 * A chip whose variable is unset or whose file is missing is absent. Every operation finishes
 * at once, so the busy bits always read clear.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#ifdef CH347
#define ADAPTER "CH347"
#else
#define ADAPTER "CH341"
#endif

struct chip
{
    unsigned char *mem;
    size_t size;
};

enum mode { NONE, READ, PROGRAM, REPEAT, ID };

static int opened;
static struct chip spi, i2c;
static int noaddr;

/* SPI bus and chip state */
static int selected, first;
static enum mode mode;
static size_t cur;              /* the address of the next data byte */
static unsigned char repeat;    /* the register that a REPEAT read gives */
static unsigned int dummy;      /* the don't-care bytes still due before READ data */
static unsigned char id[3];
static unsigned int idlen, idpos;
static int sst;
static size_t sst_next;
static unsigned char sr1, sr2, sr3;
static int locked;

static void chip_map(struct chip *c, const char *var)
{
    const char *path = getenv(var);
    struct stat st;
    int fd;

    c->mem = NULL;
    c->size = 0;
    if (path == NULL || (fd = open(path, O_RDWR)) < 0)
        return;
    if (fstat(fd, &st) == 0 && st.st_size > 0)
    {
        void *m = mmap(NULL, st.st_size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
        if (m != MAP_FAILED)
        {
            c->mem = m;
            c->size = st.st_size;
        }
    }
    close(fd);
}

static void chip_unmap(struct chip *c)
{
    if (c->mem != NULL)
        munmap(c->mem, c->size);
    c->mem = NULL;
    c->size = 0;
}

static void device_close(void)
{
    chip_unmap(&spi);
    chip_unmap(&i2c);
    opened = 0;
    selected = 0;
}

static intptr_t device_open(void)
{
    const char *adapter = getenv("CH34X_ADAPTER");

    device_close();
    if (adapter == NULL || *adapter == '\0')
        adapter = "CH341";
    if (strcmp(adapter, ADAPTER) != 0)
        return -1;
    chip_map(&spi, "CH34X_SPI_CHIP");
    chip_map(&i2c, "CH34X_I2C_CHIP");
    noaddr = getenv("CH34X_I2C_NOADDR") != NULL;
    opened = 1;
    sst = 0;
    return 1;
}

static void spi_select(int on)
{
    if (on && !selected)
        first = 1;
    selected = on;
}

static void spi_erase(size_t from, size_t len)
{
    if (!locked)
        memset(spi.mem + from, 0xFF, len);
}

static void spi_erase_block(size_t addr, size_t block)
{
    size_t from = addr % spi.size / block * block;

    spi_erase(from, spi.size - from < block ? spi.size - from : block);
}

static void spi_program(const unsigned char *buf, unsigned int len)
{
    unsigned int i;

    for (i = 0; i < len; i++, cur++)
    {
        if (!locked)
            spi.mem[cur % spi.size] = buf[i];
    }
}

static unsigned char log2_size(void)
{
    unsigned char n = 0;

    while (((size_t)2 << n) <= spi.size)
        n++;
    return n;
}

/* The first stream of a transaction: the opcode, then its address or values. */
static void spi_command(unsigned int len, const unsigned char *buf)
{
    unsigned char op = buf[0];
    size_t addr = 0;
    unsigned int i;

    for (i = 1; i < len; i++)
        addr = addr << 8 | buf[i];
    mode = NONE;
    cur = addr;
    dummy = 0;

    switch (op)
    {
    case 0x03:
        mode = READ;
        break;
    case 0xE8:
        /* Three address bytes, then four don't-care bytes, in this stream or the next. */
        if (len < 4)
            break;
        cur = (size_t)buf[1] << 16 | buf[2] << 8 | buf[3];
        dummy = len < 8 ? 8 - len : 0;
        mode = READ;
        break;
    case 0x02:
    case 0x82:
        mode = PROGRAM;
        break;
    case 0x0B:
    case 0x0A:
        /* A one-byte address reaches the upper 256 bytes (A8 in the opcode). */
        if (len == 2)
            cur += 256;
        mode = op == 0x0B ? READ : PROGRAM;
        break;
    case 0xAF:
    case 0xAD:
        if (len == 4)
        {
            sst = 1;
            mode = PROGRAM;
        }
        else if (sst)
        {
            cur = sst_next;
            spi_program(buf + 1, len - 1);
        }
        sst_next = cur;
        break;
    case 0x04:
        sst = 0;
        break;
    case 0xC7:
    case 0x60:
    case 0x62:
        spi_erase(0, spi.size);
        break;
    case 0x20:
        spi_erase_block(addr, 0x1000);
        break;
    case 0x52:
        spi_erase_block(addr, 0x8000);
        break;
    case 0xD8:
        spi_erase_block(addr, 0x10000);
        break;
    case 0x01:
        if (len > 1)
            sr1 = buf[1];
        if (len > 2)
            sr2 = buf[2];
        break;
    case 0x31:
        if (len > 1)
            sr2 = buf[1];
        break;
    case 0x11:
        if (len > 1)
            sr3 = buf[1];
        break;
    case 0x05:
        mode = REPEAT;
        repeat = sr1 & 0xFE;
        break;
    case 0x35:
        mode = REPEAT;
        repeat = sr2;
        break;
    case 0x15:
        mode = REPEAT;
        repeat = sr3;
        break;
    case 0xD7:
        mode = REPEAT;
        repeat = 0x80;
        break;
    case 0x7E:
        locked = 1;
        break;
    case 0x98:
        locked = 0;
        break;
    case 0x9F:
        mode = ID;
        id[0] = 0xEF;
        id[1] = 0x40;
        id[2] = log2_size();
        idlen = 3;
        break;
    case 0x90:
        mode = ID;
        id[0] = 0xEF;
        id[1] = log2_size() - 1;
        idlen = 2;
        break;
    case 0xAB:
        mode = ID;
        id[0] = log2_size() - 1;
        idlen = 1;
        break;
    }
    idpos = 0;
}

/* Every later stream of the transaction: data read from or programmed at the address. */
static void spi_data(unsigned int len, unsigned char *buf)
{
    unsigned int i;

    if (mode == PROGRAM)
    {
        spi_program(buf, len);
        if (sst)
            sst_next = cur;
    }
    for (i = 0; i < len; i++)
    {
        if (mode == READ && dummy > 0)
        {
            dummy--;
            buf[i] = 0xFF;
        }
        else if (mode == READ)
            buf[i] = spi.mem[cur++ % spi.size];
        else if (mode == REPEAT)
            buf[i] = repeat;
        else if (mode == ID && idpos < idlen)
            buf[i] = id[idpos++];
        else
            buf[i] = 0xFF;
    }
}

static int spi_stream(unsigned int len, unsigned char *buf)
{
    if (!opened)
        return 0;
    if (!selected || spi.mem == NULL || len == 0)
    {
        memset(buf, 0xFF, len);
        return 1;
    }
    if (first)
    {
        first = 0;
        spi_command(len, buf);
        memset(buf, 0xFF, len);
        return 1;
    }
    spi_data(len, buf);
    return 1;
}

static int i2c_stream(unsigned int wlen, const unsigned char *w, unsigned int rlen, unsigned char *r)
{
    unsigned int dev, bytes, i;
    size_t addr = 0;

    if (!opened || i2c.mem == NULL || wlen < 1)
        return 0;
    dev = w[0] >> 1;
    if (!noaddr && (dev < 0x50 || dev > 0x5F))
        return 0;
    /* The block bits, bits 0 to 2 of the 7-bit device address, stand above the word address. */
    bytes = noaddr ? 0 : i2c.size > 2048 ? 2 : 1;
    for (i = 1; i <= bytes && i < wlen; i++)
        addr = addr << 8 | w[i];
    addr += noaddr ? dev : (size_t)(dev & 7) << (8 * bytes);
    for (i = 1 + bytes; i < wlen; i++)
        i2c.mem[addr++ % i2c.size] = w[i];
    for (i = 0; i < rlen; i++)
        r[i] = i2c.mem[addr++ % i2c.size];
    return 1;
}

#ifdef CH347

intptr_t CH347OpenDevice(unsigned int DevI)
{
    return device_open();
}

int CH347CloseDevice(unsigned int iIndex)
{
    int was = opened;

    device_close();
    return was;
}

/* Byte 1 of the config is iClock; the CH347 has clock indexes 0 to 7. */
int CH347SPI_Init(unsigned int iIndex, const unsigned char *SpiCfg)
{
    return opened && SpiCfg[1] <= 7;
}

int CH347SPI_SetChipSelect(unsigned int iIndex, unsigned short iEnableSelect, unsigned short iChipSelect,
                           unsigned int iIsAutoDeativeCS, unsigned int iActiveDelay, unsigned int iDelayDeactive)
{
    if (!opened)
        return 0;
    if (iEnableSelect & 1)
        spi_select(iChipSelect == 0);
    return 1;
}

int CH347StreamSPI4(unsigned int iIndex, unsigned int iChipSelect, unsigned int iLength, unsigned char *ioBuffer)
{
    return spi_stream(iLength, ioBuffer);
}

int CH347I2C_Set(unsigned int iIndex, unsigned int iMode)
{
    return opened;
}

int CH347I2C_SetDelaymS(unsigned int iIndex, unsigned int iDelay)
{
    return opened;
}

int CH347StreamI2C(unsigned int iIndex, unsigned int iWriteLength, unsigned char *iWriteBuffer,
                   unsigned int iReadLength, unsigned char *oReadBuffer)
{
    return i2c_stream(iWriteLength, iWriteBuffer, iReadLength, oReadBuffer);
}

#else

intptr_t CH341OpenDevice(unsigned int iIndex)
{
    return device_open();
}

void CH341CloseDevice(unsigned int iIndex)
{
    device_close();
}

int CH341SetStream(unsigned int iIndex, unsigned int iMode)
{
    return opened;
}

int CH341SetDelaymS(unsigned int iIndex, unsigned int iDelay)
{
    return opened;
}

/* D0 is the chip select: low selects the chip. A zero direction mask releases it. */
int CH341Set_D5_D0(unsigned int iIndex, unsigned int iSetDirOut, unsigned int iSetDataOut)
{
    if (!opened)
        return 0;
    if (iSetDirOut & 1)
        spi_select(!(iSetDataOut & 1));
    else if (iSetDirOut == 0)
        spi_select(0);
    return 1;
}

int CH341StreamI2C(unsigned int iIndex, unsigned int iWriteLength, unsigned char *iWriteBuffer,
                   unsigned int iReadLength, unsigned char *oReadBuffer)
{
    return i2c_stream(iWriteLength, iWriteBuffer, iReadLength, oReadBuffer);
}

int CH341StreamSPI4(unsigned int iIndex, unsigned int iChipSelect, unsigned int iLength, unsigned char *ioBuffer)
{
    return spi_stream(iLength, ioBuffer);
}

#endif
