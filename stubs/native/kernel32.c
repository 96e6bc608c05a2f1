/* Stand-in for Windows' kernel32.dll on Linux, mapped by Mono's <dllmap>.
 * It gives only the functions the program calls. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

#define RSMB 0x52534D42u          /* 'RSMB': the raw SMBIOS provider */
#define MAX_TABLE (1u << 20)      /* header plus structures */
#define HEADER 8                  /* Windows' RawSMBIOSData header */

/* Reads up to size bytes of a file. Returns the count read, or -1 with errno set. */
static ssize_t read_file(const char *path, uint8_t *buffer, size_t size)
{
    ssize_t total = 0, n;
    int fd = open(path, O_RDONLY | O_CLOEXEC), saved;

    if (fd < 0)
        return -1;
    do {
        n = read(fd, buffer + total, size - total);
    } while (n > 0 && (size_t)(total += n) < size);
    saved = errno;
    close(fd);
    errno = saved;
    return n < 0 ? -1 : total;
}

static int hex_digit(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Writes a type-1 (System Information) structure whose UUID is /etc/machine-id, then a type-127
 * end-of-table structure. Returns their length, or -1 with errno set. */
static ssize_t machine_id_structures(uint8_t *data)
{
    static const uint8_t end_of_table[] = { 127, 4, 0x02, 0x00, 0, 0 };
    char text[32];
    ssize_t n = read_file("/etc/machine-id", (uint8_t *)text, sizeof text);
    int i, high, low;

    if (n < 0)
        return -1;
    if (n != sizeof text) {
        errno = EINVAL;
        return -1;
    }
    memset(data, 0, 0x1B + 2);
    data[0] = 1;                  /* type */
    data[1] = 0x1B;               /* formatted length */
    data[2] = 0x01;               /* handle 0x0001; all string indexes stay 0 */
    data[0x18] = 0x02;            /* wake-up type: unknown */
    for (i = 0; i < 16; i++) {
        high = hex_digit(text[2 * i]);
        low = hex_digit(text[2 * i + 1]);
        if (high < 0 || low < 0) {
            errno = EINVAL;
            return -1;
        }
        data[8 + i] = (uint8_t)(high << 4 | low);
    }
    memcpy(data + 0x1B + 2, end_of_table, sizeof end_of_table);
    return 0x1B + 2 + sizeof end_of_table;
}

/* Builds the whole RawSMBIOSData in table. Returns its size, or 0 with errno set. */
static uint32_t build_table(uint8_t *table)
{
    uint8_t entry[32];
    ssize_t length, entry_length;

    memset(table, 0, HEADER);
    table[1] = 3;                 /* SMBIOS 3.0 unless the entry point says otherwise */
    length = read_file("/sys/firmware/dmi/tables/DMI", table + HEADER, MAX_TABLE - HEADER);
    if (length > 0 && length < MAX_TABLE - HEADER) {
        entry_length = read_file("/sys/firmware/dmi/tables/smbios_entry_point", entry,
                                 sizeof entry);
        if (entry_length >= 10 && memcmp(entry, "_SM3_", 5) == 0) {
            table[1] = entry[7];
            table[2] = entry[8];
            table[3] = entry[9];
        } else if (entry_length >= 8 && memcmp(entry, "_SM_", 4) == 0) {
            table[1] = entry[6];
            table[2] = entry[7];
        }
    } else if ((length = machine_id_structures(table + HEADER)) < 0) {
        return 0;
    }
    table[4] = (uint8_t)length;   /* little-endian length of the structures */
    table[5] = (uint8_t)(length >> 8);
    table[6] = (uint8_t)(length >> 16);
    table[7] = (uint8_t)(length >> 24);
    return (uint32_t)length + HEADER;
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t id, uint8_t *buffer, uint32_t size)
{
    uint8_t *table;
    uint32_t total;

    (void)id;
    if (provider != RSMB) {
        errno = EINVAL;
        return 0;
    }
    if (!(table = malloc(MAX_TABLE)))
        return 0;
    total = build_table(table);
    /* As on Windows, a missing or short buffer gets the size needed and nothing is written. */
    if (total && buffer && size >= total)
        memcpy(buffer, table, total);
    else if (total)
        errno = ERANGE;
    free(table);
    return total;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

void *GetModuleHandleW(const uint16_t *name)
{
    static char module;           /* any non-null value serves as the handle */

    (void)name;
    return &module;
}
