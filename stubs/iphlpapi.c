/* Stand-in for the Windows IP Helper library (iphlpapi.dll) on machines that lack it: the six
   functions that NativeMethods imports, over one routing table kept in memory that starts empty.
   It never touches the machine's own routes. Layouts are those of Windows x64. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint16_t Family;
    uint16_t Port;
    uint32_t Addr4OrFlowInfo;
    uint8_t Addr6[16];
    uint32_t ScopeId;
} SOCKADDR_INET;

typedef struct
{
    uint64_t InterfaceLuid;
    uint32_t InterfaceIndex;
    SOCKADDR_INET DestPrefix;
    uint8_t DestPrefixLength;
    SOCKADDR_INET NextHop;
    uint8_t SitePrefixLength;
    uint32_t ValidLifetime;
    uint32_t PreferredLifetime;
    uint32_t Metric;
    uint32_t Protocol;
    uint8_t Loopback;
    uint8_t AutonomousAddress;
    uint8_t Publish;
    uint8_t Immortal;
    uint32_t Age;
    uint32_t Origin;
} MIB_IPFORWARD_ROW2;

typedef struct
{
    uint32_t dwForwardDest;
    uint32_t dwForwardMask;
    uint32_t dwForwardPolicy;
    uint32_t dwForwardNextHop;
    uint32_t dwForwardIfIndex;
    uint32_t dwForwardType;
    uint32_t dwForwardProto;
    uint32_t dwForwardAge;
    uint32_t dwForwardNextHopAS;
    uint32_t dwForwardMetric1;
    uint32_t dwForwardMetric2;
    uint32_t dwForwardMetric3;
    uint32_t dwForwardMetric4;
    uint32_t dwForwardMetric5;
} MIB_IPFORWARDROW;

_Static_assert(sizeof(SOCKADDR_INET) == 28 && sizeof(MIB_IPFORWARD_ROW2) == 104 && sizeof(MIB_IPFORWARDROW) == 56,
    "Windows x64 layouts");

#define AF_INET 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_OBJECT_ALREADY_EXISTS 5010
#define ERROR_NOT_FOUND 1168

static MIB_IPFORWARD_ROW2 *routes;
static uint32_t routeCount;

static int SameAddress(const SOCKADDR_INET *a, const SOCKADDR_INET *b)
{
    if (a->Family != b->Family)
    {
        return 0;
    }
    if (a->Family == AF_INET)
    {
        return a->Addr4OrFlowInfo == b->Addr4OrFlowInfo;
    }
    return memcmp(a->Addr6, b->Addr6, sizeof(a->Addr6)) == 0;
}

static int FindRoute(const MIB_IPFORWARD_ROW2 *row)
{
    for (uint32_t i = 0; i < routeCount; i++)
    {
        if (routes[i].InterfaceIndex == row->InterfaceIndex
            && routes[i].DestPrefixLength == row->DestPrefixLength
            && SameAddress(&routes[i].DestPrefix, &row->DestPrefix)
            && SameAddress(&routes[i].NextHop, &row->NextHop))
        {
            return (int)i;
        }
    }
    return -1;
}

void InitializeIpForwardEntry(MIB_IPFORWARD_ROW2 *row)
{
    memset(row, 0, sizeof(*row));
    row->ValidLifetime = 0xffffffff;
    row->PreferredLifetime = 0xffffffff;
}

uint32_t CreateIpForwardEntry2(const MIB_IPFORWARD_ROW2 *row)
{
    if (FindRoute(row) >= 0)
    {
        return ERROR_OBJECT_ALREADY_EXISTS;
    }
    routes = realloc(routes, (routeCount + 1) * sizeof(*routes));
    routes[routeCount++] = *row;
    return 0;
}

uint32_t DeleteIpForwardEntry2(const MIB_IPFORWARD_ROW2 *row)
{
    int index = FindRoute(row);
    if (index < 0)
    {
        return ERROR_NOT_FOUND;
    }
    routes[index] = routes[--routeCount];
    return 0;
}

uint32_t GetIpForwardTable(uint8_t *table, uint32_t *size, int32_t order)
{
    uint32_t count = 0;
    for (uint32_t i = 0; i < routeCount; i++)
    {
        count += routes[i].DestPrefix.Family == AF_INET;
    }
    uint32_t needed = 4 + count * sizeof(MIB_IPFORWARDROW);
    if (table == NULL || *size < needed)
    {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }

    memcpy(table, &count, 4);
    MIB_IPFORWARDROW *out = (MIB_IPFORWARDROW *)(table + 4);
    for (uint32_t i = 0; i < routeCount; i++)
    {
        if (routes[i].DestPrefix.Family != AF_INET)
        {
            continue;
        }
        uint8_t mask[4];
        for (int b = 0; b < 4; b++)
        {
            int bits = routes[i].DestPrefixLength - b * 8;
            mask[b] = bits >= 8 ? 0xff : bits <= 0 ? 0 : (uint8_t)(0xff << (8 - bits));
        }
        memset(out, 0, sizeof(*out));
        out->dwForwardDest = routes[i].DestPrefix.Addr4OrFlowInfo;
        memcpy(&out->dwForwardMask, mask, 4);
        out->dwForwardNextHop = routes[i].NextHop.Addr4OrFlowInfo;
        out->dwForwardIfIndex = routes[i].InterfaceIndex;
        out->dwForwardMetric1 = routes[i].Metric;
        out++;
    }
    return 0;
}

uint32_t GetIpForwardTable2(uint16_t family, uint8_t **table)
{
    *table = malloc(8 + routeCount * sizeof(MIB_IPFORWARD_ROW2));
    uint32_t count = 0;
    for (uint32_t i = 0; i < routeCount; i++)
    {
        if (family == 0 || routes[i].DestPrefix.Family == family)
        {
            memcpy(*table + 8 + count++ * sizeof(MIB_IPFORWARD_ROW2), &routes[i], sizeof(MIB_IPFORWARD_ROW2));
        }
    }
    memcpy(*table, &count, 4);
    return 0;
}

void FreeMibTable(void *memory)
{
    free(memory);
}
