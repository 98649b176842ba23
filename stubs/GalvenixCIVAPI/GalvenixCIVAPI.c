/*
 * Stand-in for the Galvenix CIV API library and the card behind it.
 * The vendor's library and a card can't be had here: this plain model of one
 * card per nonzero handle lets the wrapper's loading, mapping and marshalling
 * run for real. Built by the test project: gcc -shared -fPIC -> libGalvenixCIVAPI.so
 *
 * Return codes of every export:
 *   0 success
 *   1 invalid card handle
 *   2 authentication failed
 *   3 authenticator malformed
 *   4 PIN or PUK blocked
 *   5 invalid key reference
 *   6 object not found
 *   7 buffer too small
 *   8 log file can't be opened
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { RC_OK, RC_INVALID_HANDLE, RC_AUTH_FAILED, RC_AUTH_MALFORMED, RC_BLOCKED,
       RC_INVALID_KEYREF, RC_NOT_FOUND, RC_BUFFER_TOO_SMALL, RC_LOG_OPEN_FAILED };

enum { SEVERITY_NONE = 0, SEVERITY_INFO = 4, SEVERITY_DEBUG = 5 };

#define MAX_TRIES 3
#define MAX_CARDS 64
#define SLOTS 24

typedef struct { uint8_t value[8]; uint32_t len; int tries; int verified; } pin_t;
typedef struct { int hasKey; char cert[16]; } container_t;
typedef struct { uint32_t handle; pin_t pins[3]; container_t slots[SLOTS]; } card_t;

static card_t cards[MAX_CARDS];
static FILE *logFile;
static int logSeverity;

/* Slot order: 9A, 9C, 9D, 9E, then the retired keys 82 to 95. */
static const int keyRefs[4] = { 0x9A, 0x9C, 0x9D, 0x9E };
/* Certificate object tags 5FC1xx, in the same order; the retired keys' run from 0D. */
static const int certTags[4] = { 0x05, 0x0A, 0x0B, 0x01 };

/* The slot of a key reference or certificate tag: named holds the first four, the rest run from firstRetired. */
static int slot_of(const int named[4], int firstRetired, int value)
{
    for (int i = 0; i < SLOTS; i++)
        if ((i < 4 ? named[i] : firstRetired + i - 4) == value)
            return i;
    return -1;
}

static void set_pin(pin_t *pin, const uint8_t *value, uint32_t len)
{
    memcpy(pin->value, value, len);
    pin->len = len;
    pin->tries = MAX_TRIES;
}

/* The card of that handle, in factory state on its first use; NULL for handle 0. */
static card_t *card_of(uint32_t hCard)
{
    if (hCard == 0)
        return NULL;
    for (int i = 0; i < MAX_CARDS; i++)
        if (cards[i].handle == hCard)
            return &cards[i];
    for (int i = 0; i < MAX_CARDS; i++) {
        card_t *card = &cards[i];
        if (card->handle != 0)
            continue;
        memset(card, 0, sizeof *card);
        card->handle = hCard;
        set_pin(&card->pins[0], (const uint8_t *)"123456", 6);
        set_pin(&card->pins[1], (const uint8_t *)"123456", 6);
        set_pin(&card->pins[2], (const uint8_t *)"12345678", 8);
        for (int s = 0; s < 4; s++) {
            card->slots[s].hasKey = 1;
            snprintf(card->slots[s].cert, sizeof card->slots[s].cert, "CERT-%02X", keyRefs[s]);
        }
        return card;
    }
    return NULL;
}

/* 80 local PIN, 00 global PIN, 81 PUK. */
static pin_t *pin_of(card_t *card, int ref)
{
    return ref == 0x80 ? &card->pins[0] : ref == 0x00 ? &card->pins[1] : ref == 0x81 ? &card->pins[2] : NULL;
}

static int check_pin(pin_t *pin, const uint8_t *value, uint32_t len)
{
    if (pin->tries == 0)
        return RC_BLOCKED;
    if (len != pin->len || memcmp(value, pin->value, len) != 0) {
        pin->tries--;
        pin->verified = 0;
        return RC_AUTH_FAILED;
    }
    pin->tries = MAX_TRIES;
    pin->verified = 1;
    return RC_OK;
}

/* Authenticator: 67 L { 83 01 keyRef, 81 L value }. */
static int parse_auth(const uint8_t *auth, uint32_t len, int *keyRef, const uint8_t **value, uint32_t *valueLen)
{
    if (!auth || len < 7 || auth[0] != 0x67 || auth[1] != len - 2 || auth[2] != 0x83 || auth[3] != 0x01
        || auth[5] != 0x81 || auth[6] != len - 7)
        return RC_AUTH_MALFORMED;
    *keyRef = auth[4];
    *value = auth + 7;
    *valueLen = len - 7;
    return RC_OK;
}

static int log_call(const char *name, uint32_t hCard, int rc, const uint8_t *cmd, uint32_t cmdLen, int useSM)
{
    if (logFile && logSeverity >= SEVERITY_INFO) {
        fprintf(logFile, "%s hCard=%u rc=%d", name, hCard, rc);
        if (cmd) {
            fprintf(logFile, " useSM=%d", useSM);
            if (logSeverity >= SEVERITY_DEBUG) {
                fprintf(logFile, " apdu=");
                for (uint32_t i = 0; i < cmdLen; i++)
                    fprintf(logFile, "%02X", cmd[i]);
            }
        }
        fprintf(logFile, "\n");
        fflush(logFile);
    }
    return rc;
}

/* Checks the authenticator (of keyRef authRef, or any PIN when -1) and sets the PIN
 * targetRef (the authenticator's own when -1) to newPin. */
static int replace_pin(card_t *card, int authRef, int targetRef, const uint8_t *auth, uint32_t authLen,
                       const uint8_t *newPin, uint32_t newPinLen)
{
    int keyRef, rc;
    const uint8_t *value;
    uint32_t valueLen;
    if ((rc = parse_auth(auth, authLen, &keyRef, &value, &valueLen)) != RC_OK)
        return rc;
    pin_t *pin = pin_of(card, keyRef), *target = pin_of(card, targetRef < 0 ? keyRef : targetRef);
    if (!pin || !target || (authRef >= 0 && keyRef != authRef))
        return RC_INVALID_KEYREF;
    if (!newPin || newPinLen < 6 || newPinLen > 8)
        return RC_AUTH_MALFORMED;
    if ((rc = check_pin(pin, value, valueLen)) != RC_OK)
        return rc;
    set_pin(target, newPin, newPinLen);
    return RC_OK;
}

int pivChangeAuthenticator(uint32_t hCard, const uint8_t *auth, uint32_t authLen, const uint8_t *newPin, uint32_t newPinLen)
{
    card_t *card = card_of(hCard);
    int rc = card ? replace_pin(card, -1, -1, auth, authLen, newPin, newPinLen) : RC_INVALID_HANDLE;
    return log_call("pivChangeAuthenticator", hCard, rc, NULL, 0, 0);
}

int pivUnblockAuthenticator(uint32_t hCard, int pinRef, const uint8_t *auth, uint32_t authLen, const uint8_t *newPin, uint32_t newPinLen)
{
    card_t *card = card_of(hCard);
    int rc = !card ? RC_INVALID_HANDLE : pinRef != 0x80 && pinRef != 0x00 ? RC_INVALID_KEYREF
           : replace_pin(card, 0x81, pinRef, auth, authLen, newPin, newPinLen);
    return log_call("pivUnblockAuthenticator", hCard, rc, NULL, 0, 0);
}

int pivMoveContainer(uint32_t hCard, int srcKeyRef, int dstKeyRef, int moveCertificate)
{
    card_t *card = card_of(hCard);
    int rc = RC_INVALID_HANDLE, src = slot_of(keyRefs, 0x82, srcKeyRef), dst = slot_of(keyRefs, 0x82, dstKeyRef);
    if (card) {
        rc = RC_OK;
        if (src < 0 || dst < 0)
            rc = RC_INVALID_KEYREF;
        else if (!card->slots[src].hasKey)
            rc = RC_NOT_FOUND;
        else {
            card->slots[src].hasKey = 0;
            card->slots[dst].hasKey = 1;
            if (moveCertificate) {
                memcpy(card->slots[dst].cert, card->slots[src].cert, sizeof card->slots[dst].cert);
                card->slots[src].cert[0] = '\0';
            }
        }
    }
    return log_call("pivMoveContainer", hCard, rc, NULL, 0, 0);
}

int pivKeyZeroization(uint32_t hCard, int keyRef)
{
    card_t *card = card_of(hCard);
    int rc = RC_INVALID_HANDLE, slot = slot_of(keyRefs, 0x82, keyRef);
    if (card) {
        rc = slot < 0 ? RC_INVALID_KEYREF : card->slots[slot].hasKey ? RC_OK : RC_NOT_FOUND;
        if (rc == RC_OK)
            card->slots[slot].hasKey = 0;
    }
    return log_call("pivKeyZeroization", hCard, rc, NULL, 0, 0);
}

/* Answers one short APDU into out, returns the response length. */
static uint32_t answer_apdu(card_t *card, const uint8_t *cmd, uint32_t cmdLen, uint8_t *out)
{
    uint32_t dataLen = cmdLen > 4 ? cmd[4] : 0, n = 0;
    const uint8_t *data = cmd + 5;
    if (cmdLen < 4 || (cmdLen > 4 && cmdLen < 5 + dataLen)) {
        out[0] = 0x67, out[1] = 0x00;
        return 2;
    }
    if (cmd[1] == 0x20 && cmd[2] == 0x00 && (cmd[3] == 0x80 || cmd[3] == 0x00)) {
        pin_t *pin = pin_of(card, cmd[3]);
        int rc = dataLen ? check_pin(pin, data, dataLen) : pin->verified ? RC_OK : RC_AUTH_FAILED;
        out[0] = rc == RC_OK ? 0x90 : rc == RC_BLOCKED ? 0x69 : 0x63;
        out[1] = rc == RC_OK ? 0x00 : rc == RC_BLOCKED ? 0x83 : 0xC0 | pin->tries;
        return 2;
    }
    if (cmd[1] == 0xCB && cmd[2] == 0x3F && cmd[3] == 0xFF) {
        int slot = dataLen == 5 && data[0] == 0x5C && data[1] == 0x03 && data[2] == 0x5F && data[3] == 0xC1
                 ? slot_of(certTags, 0x0D, data[4]) : -1;
        if (slot < 0 || card->slots[slot].cert[0] == '\0') {
            out[0] = 0x6A, out[1] = 0x82;
            return 2;
        }
        const char *cert = card->slots[slot].cert;
        size_t certLen = strlen(cert);
        out[n++] = 0x53;
        out[n++] = (uint8_t)certLen;
        memcpy(out + n, cert, certLen);
        n += certLen;
        out[n++] = 0x90, out[n++] = 0x00;
        return n;
    }
    out[0] = 0x6D, out[1] = 0x00;
    return 2;
}

int pivSendApdu(uint32_t hCard, const uint8_t *cmd, uint32_t cmdLen, uint8_t *resp, uint32_t *respLen, int useSM)
{
    card_t *card = card_of(hCard);
    int rc = RC_INVALID_HANDLE;
    if (!cmd)
        cmdLen = 0;
    if (card) {
        uint8_t out[32];
        uint32_t n = answer_apdu(card, cmd, cmdLen, out);
        rc = !resp || !respLen || *respLen < n ? RC_BUFFER_TOO_SMALL : RC_OK;
        if (rc == RC_OK)
            memcpy(resp, out, n);
        if (respLen)
            *respLen = n;
    }
    return log_call("pivSendApdu", hCard, rc, cmd, cmdLen, useSM);
}

int pivInitializeLogger(int severity, const char *logPath)
{
    if (logFile)
        fclose(logFile);
    logFile = NULL;
    logSeverity = severity;
    if (severity == SEVERITY_NONE)
        return RC_OK;
    logFile = logPath ? fopen(logPath, "a") : NULL;
    return logFile ? RC_OK : RC_LOG_OPEN_FAILED;
}
