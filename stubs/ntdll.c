/*
 * Stand-in for ntdll.dll off Windows, built as ntdll.dll.so beside the service's binaries.
 * It replaces NtQuerySystemInformation for the one class BootIdentity asks for: class 90
 * (SystemBootEnvironmentInformation), whose first 16 bytes are the boot identifier GUID. Here that
 * GUID is Linux's /proc/sys/kernel/random/boot_id, laid out as a Windows GUID so that .NET's
 * Guid.ToString("N") prints the same 32 hex digits. Any other class, a short buffer or an
 * unreadable boot id returns a nonzero NTSTATUS.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define STATUS_SUCCESS 0
#define STATUS_UNSUCCESSFUL ((int32_t)0xC0000001)
#define STATUS_INVALID_INFO_CLASS ((int32_t)0xC0000003)
#define STATUS_INFO_LENGTH_MISMATCH ((int32_t)0xC0000004)

int32_t NtQuerySystemInformation(int32_t informationClass, void *information, int32_t length, int32_t *returnLength)
{
    if (returnLength) *returnLength = 0;
    if (informationClass != 90) return STATUS_INVALID_INFO_CLASS;
    if (information == NULL || length < 16) return STATUS_INFO_LENGTH_MISMATCH;
    FILE *file = fopen("/proc/sys/kernel/random/boot_id", "r");
    if (file == NULL) return STATUS_UNSUCCESSFUL;
    unsigned int data1, data2, data3, data4[8];
    int fields = fscanf(file, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &data1, &data2, &data3,
        &data4[0], &data4[1], &data4[2], &data4[3], &data4[4], &data4[5], &data4[6], &data4[7]);
    fclose(file);
    if (fields != 11) return STATUS_UNSUCCESSFUL;
    /* GUID layout: a 32-bit and two 16-bit fields in native (little-endian) order, then 8 bytes. */
    uint8_t guid[16];
    uint32_t first = data1;
    uint16_t second = (uint16_t)data2, third = (uint16_t)data3;
    memcpy(guid, &first, 4);
    memcpy(guid + 4, &second, 2);
    memcpy(guid + 6, &third, 2);
    for (int i = 0; i < 8; i++) guid[8 + i] = (uint8_t)data4[i];
    memcpy(information, guid, 16);
    if (returnLength) *returnLength = 16;
    return STATUS_SUCCESS;
}
