/*
 * Stand-in for the PC/SC library (WinScard.dll / winscard.dll) and a contactless reader with a
 * card on it, for machines without one. Only the functions SmartCard.WinSCard.GetCardNo calls,
 * with the argument types it declares. A reader name is the path of a file that holds, in hex,
 * the UID of the card on that reader; without such a file the reader has no card.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define SCARD_S_SUCCESS             0
#define SCARD_E_INVALID_HANDLE      ((int32_t)0x80100003)
#define SCARD_E_INVALID_PARAMETER   ((int32_t)0x80100004)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_NO_SMARTCARD        ((int32_t)0x8010000C)
#define SCARD_E_PROTO_MISMATCH      ((int32_t)0x8010000F)

#define SCARD_SHARE_DIRECT          3
#define SCARD_PROTOCOL_UNDEFINED    0
#define SCARD_PROTOCOL_T1           2

#define MAX_UID 32

typedef struct
{
    uint32_t dwProtocol;
    uint32_t cbPciLength;
} SCARD_IO_REQUEST;

typedef struct
{
    unsigned char uid[MAX_UID];
    uint32_t uidLength;
    uint32_t protocol;
} Card;

static int context_marker;

int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    if (context == NULL)
        return SCARD_E_INVALID_PARAMETER;

    *context = (intptr_t)&context_marker;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(intptr_t context)
{
    return context == (intptr_t)&context_marker ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

/* Reads the UID of the card on the reader from the file named by the reader. The card speaks T=1;
 * in direct mode no protocol is negotiated, so the active protocol stays undefined. */
int32_t SCardConnect(intptr_t context, const char *readerName, uint32_t shareMode, uint32_t preferredProtocols,
                     intptr_t *card, intptr_t *activeProtocol)
{
    if (context != (intptr_t)&context_marker)
        return SCARD_E_INVALID_HANDLE;
    if (readerName == NULL || card == NULL || activeProtocol == NULL)
        return SCARD_E_INVALID_PARAMETER;

    if (shareMode != SCARD_SHARE_DIRECT && (preferredProtocols & SCARD_PROTOCOL_T1) == 0)
        return SCARD_E_PROTO_MISMATCH;

    FILE *file = fopen(readerName, "r");
    if (file == NULL)
        return SCARD_E_NO_SMARTCARD;

    Card *connected = calloc(1, sizeof(Card));
    int high = -1;
    int c;
    while ((c = fgetc(file)) != EOF && connected->uidLength < MAX_UID)
    {
        if (!isxdigit(c))
            continue;

        int nibble = isdigit(c) ? c - '0' : tolower(c) - 'a' + 10;
        if (high < 0)
        {
            high = nibble;
        }
        else
        {
            connected->uid[connected->uidLength++] = (unsigned char)(high << 4 | nibble);
            high = -1;
        }
    }
    fclose(file);

    if (connected->uidLength == 0)
    {
        free(connected);
        return SCARD_E_NO_SMARTCARD;
    }

    connected->protocol = shareMode == SCARD_SHARE_DIRECT ? SCARD_PROTOCOL_UNDEFINED : SCARD_PROTOCOL_T1;
    *card = (intptr_t)connected;
    *activeProtocol = connected->protocol;
    return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(intptr_t card, int32_t disposition)
{
    if (card == 0)
        return SCARD_E_INVALID_HANDLE;

    free((Card *)card);
    return SCARD_S_SUCCESS;
}

/* Answers GET DATA (FF CA 00 00 00) with the UID and 90 00; any other command with 6D 00. A send
 * request that is not for the card's active protocol is refused. */
int32_t SCardTransmit(intptr_t card, SCARD_IO_REQUEST *sendPci, const unsigned char *sendBuffer, uint32_t sendLength,
                      SCARD_IO_REQUEST *receivePci, unsigned char *receiveBuffer, uint32_t *receiveLength)
{
    static const unsigned char getData[] = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
    Card *connected = (Card *)card;

    if (connected == NULL)
        return SCARD_E_INVALID_HANDLE;
    if (sendPci == NULL || sendBuffer == NULL || receiveBuffer == NULL || receiveLength == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (connected->protocol == SCARD_PROTOCOL_UNDEFINED || sendPci->dwProtocol != connected->protocol)
        return SCARD_E_PROTO_MISMATCH;

    if (sendLength == sizeof(getData) && memcmp(sendBuffer, getData, sizeof(getData)) == 0)
    {
        if (*receiveLength < connected->uidLength + 2)
            return SCARD_E_INSUFFICIENT_BUFFER;

        memcpy(receiveBuffer, connected->uid, connected->uidLength);
        receiveBuffer[connected->uidLength] = 0x90;
        receiveBuffer[connected->uidLength + 1] = 0x00;
        *receiveLength = connected->uidLength + 2;
        return SCARD_S_SUCCESS;
    }

    if (*receiveLength < 2)
        return SCARD_E_INSUFFICIENT_BUFFER;

    receiveBuffer[0] = 0x6D;
    receiveBuffer[1] = 0x00;
    *receiveLength = 2;
    return SCARD_S_SUCCESS;
}
