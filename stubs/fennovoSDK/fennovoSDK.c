/* Stand-in for the native usage-telemetry SDK that GARNOVIO's RUISDK loads
   (fennovoSDK_5.4.0.x64.dll; built here as fennovoSDK_5.4.0.x64.so), written from RUISDK's calls.
   It keeps the configuration and session state it is given, in memory and in the configuration
   file; appends each tracked event and exception, and each sync, to a local record beside that
   file ("<configuration file>.events", one tab-separated line each); has no reach-out messages to
   give; and refuses every licence key. It sends nothing anywhere: TestConnection only opens a TCP
   connection, and only to a loopback server address.
   Results: 0 is success; 1 wrong state, 2 invalid argument, 3 file error, 4 opted out,
   5 no connection, 6 licence key refused, 7 no such session.
   States: 0 created, 1 configured, 2 running, 3 stopped. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include <netdb.h>
#include <sys/socket.h>
#include <netinet/in.h>

#define EXPORT __attribute__((visibility("default")))

enum { OK = 0, WRONG_STATE = 1, INVALID_ARGUMENT = 2, FILE_ERROR = 3, OPTED_OUT = 4,
       NO_CONNECTION = 5, KEY_REFUSED = 6, NO_SESSION = 7 };
enum { CREATED = 0, CONFIGURED = 1, RUNNING = 2, STOPPED = 3 };

typedef struct { const char *name; const char *value; } NameValuePair;
typedef struct { const char *className; const char *methodName; const char *exceptionMessage; const char *stackTrace; } ExceptionEvent;
typedef void (*ReachOutHandler)(void *arg, const char *width, const char *height, int position, const char *message);
typedef void (*ReachOutCloser)(void *arg);
typedef int (*ReachOutGetReadyForNext)(void *arg);

typedef struct {
    unsigned int shimTypeID;
    int graphicalReachOutHandler;
    int state;
    char *configPath, *recordPath;
    char *productID, *appName, *serverURL, *aesKeyHex;
    int protocol, multiSession, reachOutOnAutoSync, optedOut;
    char clientID[37];
    char *proxyAddress, *proxyUsername, *proxyPassword;
    unsigned short proxyPort;
    char *edition, *language, *version, *buildNumber;
    int licenseData[5];
    char *licenseSession;
    unsigned int *propertyIDs;
    char **propertyValues;
    int propertyCount;
    char **sessions;
    int sessionCount;
    ReachOutHandler handler;
    ReachOutCloser closer;
    ReachOutGetReadyForNext getReadyForNext;
    void *handlerArg;
    int unsynced;
} Sdk;

static void set(char **field, const char *value)
{
    free(*field);
    *field = strdup(value ? value : "");
}

static int empty(const char *s) { return s == NULL || *s == '\0'; }

/* Writes a value on one line: backslash, tab, CR and LF are escaped. */
static void put(FILE *f, const char *s)
{
    for (; s && *s; s++) {
        switch (*s) {
        case '\\': fputs("\\\\", f); break;
        case '\t': fputs("\\t", f); break;
        case '\n': fputs("\\n", f); break;
        case '\r': fputs("\\r", f); break;
        default: fputc(*s, f);
        }
    }
}

static void putKey(FILE *f, const char *key, const char *value)
{
    fprintf(f, "%s=", key);
    put(f, value);
    fputc('\n', f);
}

static int saveConfig(Sdk *sdk)
{
    FILE *f = fopen(sdk->configPath, "w");
    if (f == NULL)
        return FILE_ERROR;
    putKey(f, "clientid", sdk->clientID);
    putKey(f, "productid", sdk->productID);
    putKey(f, "appname", sdk->appName);
    putKey(f, "serverurl", sdk->serverURL);
    fprintf(f, "protocol=%d\nmultisession=%d\nreachoutonautosync=%d\noptedout=%d\n",
            sdk->protocol, sdk->multiSession, sdk->reachOutOnAutoSync, sdk->optedOut);
    putKey(f, "aeskey", sdk->aesKeyHex);
    putKey(f, "proxyaddress", sdk->proxyAddress);
    fprintf(f, "proxyport=%u\n", sdk->proxyPort);
    putKey(f, "proxyusername", sdk->proxyUsername);
    putKey(f, "productedition", sdk->edition);
    putKey(f, "productlanguage", sdk->language);
    putKey(f, "productversion", sdk->version);
    putKey(f, "productbuildnumber", sdk->buildNumber);
    fprintf(f, "licensedata=%d,%d,%d,%d,%d\n", sdk->licenseData[0], sdk->licenseData[1],
            sdk->licenseData[2], sdk->licenseData[3], sdk->licenseData[4]);
    putKey(f, "licensesession", sdk->licenseSession);
    for (int i = 0; i < sdk->propertyCount; i++) {
        fprintf(f, "property%u=", sdk->propertyIDs[i]);
        put(f, sdk->propertyValues[i]);
        fputc('\n', f);
    }
    return fclose(f) == 0 ? OK : FILE_ERROR;
}

/* A configuration written earlier keeps its client ID and opt-out. */
static void loadConfig(Sdk *sdk)
{
    char line[256];
    FILE *f = fopen(sdk->configPath, "r");
    if (f == NULL)
        return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (strncmp(line, "clientid=", 9) == 0 && strlen(line + 9) == 36)
            strcpy(sdk->clientID, line + 9);
        else if (strncmp(line, "optedout=", 9) == 0)
            sdk->optedOut = atoi(line + 9);
    }
    fclose(f);
}

static int newClientID(Sdk *sdk)
{
    unsigned char b[16];
    FILE *f = fopen("/dev/urandom", "rb");
    if (f == NULL || fread(b, 1, sizeof b, f) != sizeof b) {
        if (f)
            fclose(f);
        return FILE_ERROR;
    }
    fclose(f);
    b[6] = (b[6] & 0x0f) | 0x40;
    b[8] = (b[8] & 0x3f) | 0x80;
    snprintf(sdk->clientID, sizeof sdk->clientID,
             "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    return OK;
}

static int configured(Sdk *sdk) { return sdk->state != CREATED; }

static int sessionIndex(Sdk *sdk, const char *sessionID)
{
    for (int i = 0; i < sdk->sessionCount; i++)
        if (strcmp(sdk->sessions[i], sessionID) == 0)
            return i;
    return -1;
}

/* Opens the record for one more line, which starts with the time and the kind of entry. */
static FILE *openRecord(Sdk *sdk, const char *kind)
{
    char stamp[32];
    time_t now = time(NULL);
    FILE *f = fopen(sdk->recordPath, "a");
    if (f == NULL)
        return NULL;
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    fprintf(f, "%s\t%s", stamp, kind);
    return f;
}

static int closeRecord(Sdk *sdk, FILE *f)
{
    fputc('\n', f);
    if (fclose(f) != 0)
        return FILE_ERROR;
    sdk->unsynced++;
    return OK;
}

static void field(FILE *f, const char *value)
{
    fputc('\t', f);
    put(f, value);
}

/* Checks that usage may be tracked and starts its record line: kind, session, category, name. */
static int beginTrack(Sdk *sdk, const char *kind, const char *category, const char *name, const char *sessionID, FILE **f)
{
    if (sdk->state != RUNNING)
        return WRONG_STATE;
    if (sdk->optedOut)
        return OPTED_OUT;
    if (!empty(sessionID) && sessionIndex(sdk, sessionID) < 0)
        return NO_SESSION;
    if (category != NULL && (empty(category) || empty(name)))
        return INVALID_ARGUMENT;
    if ((*f = openRecord(sdk, kind)) == NULL)
        return FILE_ERROR;
    field(*f, sessionID);
    if (category != NULL) {
        field(*f, category);
        field(*f, name);
    }
    return OK;
}

static int syncRecord(Sdk *sdk)
{
    FILE *f = openRecord(sdk, "sync");
    if (f == NULL)
        return FILE_ERROR;
    fprintf(f, "\t%d\n", sdk->unsynced);
    if (fclose(f) != 0)
        return FILE_ERROR;
    sdk->unsynced = 0;
    return OK;
}

static void endSessions(Sdk *sdk)
{
    for (int i = 0; i < sdk->sessionCount; i++)
        free(sdk->sessions[i]);
    sdk->sessionCount = 0;
}

/* Instance */

EXPORT Sdk *fennovoCreateInstanceShimToShim(unsigned int shimTypeID, int registerDefaultGraphicalReachOutHandler)
{
    Sdk *sdk = calloc(1, sizeof(Sdk));
    if (sdk == NULL)
        return NULL;
    sdk->shimTypeID = shimTypeID;
    sdk->graphicalReachOutHandler = registerDefaultGraphicalReachOutHandler;
    for (int i = 0; i < 5; i++)
        sdk->licenseData[i] = -1;
    return sdk;
}

EXPORT int fennovoDestroyInstance(Sdk *sdk)
{
    char **strings[] = { &sdk->configPath, &sdk->recordPath, &sdk->productID, &sdk->appName, &sdk->serverURL,
                         &sdk->aesKeyHex, &sdk->proxyAddress, &sdk->proxyUsername, &sdk->proxyPassword,
                         &sdk->edition, &sdk->language, &sdk->version, &sdk->buildNumber, &sdk->licenseSession };
    for (size_t i = 0; i < sizeof strings / sizeof strings[0]; i++)
        free(*strings[i]);
    for (int i = 0; i < sdk->propertyCount; i++)
        free(sdk->propertyValues[i]);
    free(sdk->propertyIDs);
    free(sdk->propertyValues);
    endSessions(sdk);
    free(sdk->sessions);
    free(sdk);
    return OK;
}

EXPORT int fennovoFree(void *arg)
{
    free(arg);
    return OK;
}

/* Status */

EXPORT int fennovoGetSDKVersion(Sdk *sdk, char **sdkVersion)
{
    (void)sdk;
    *sdkVersion = strdup("5.4.0");
    return OK;
}

EXPORT int fennovoGetState(Sdk *sdk)
{
    return sdk->state;
}

EXPORT int fennovoGetClientID(Sdk *sdk, char **clientID)
{
    *clientID = NULL;
    if (!configured(sdk))
        return WRONG_STATE;
    *clientID = strdup(sdk->clientID);
    return OK;
}

/* Only a loopback server is tried, so that nothing goes out of this machine. */
EXPORT int fennovoTestConnection(Sdk *sdk)
{
    char host[256], port[8];
    const char *p, *end;
    size_t n;
    struct addrinfo hints, *res;
    int result = NO_CONNECTION;

    if (!configured(sdk))
        return WRONG_STATE;
    p = strstr(sdk->serverURL, "://");
    p = p ? p + 3 : sdk->serverURL;
    n = strcspn(p, ":/");
    if (n == 0 || n >= sizeof host)
        return INVALID_ARGUMENT;
    memcpy(host, p, n);
    host[n] = '\0';
    end = p + n;
    if (*end == ':')
        snprintf(port, sizeof port, "%.*s", (int)strcspn(end + 1, "/"), end + 1);
    else
        strcpy(port, strncasecmp(sdk->serverURL, "https:", 6) == 0 ? "443" : "80");
    if (strcasecmp(host, "localhost") == 0)
        strcpy(host, "127.0.0.1");

    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = AI_NUMERICHOST | AI_NUMERICSERV;
    if (getaddrinfo(host, port, &hints, &res) != 0)
        return NO_CONNECTION;
    if ((res->ai_family == AF_INET
         && (ntohl(((struct sockaddr_in *)res->ai_addr)->sin_addr.s_addr) >> 24) == 127)
        || (res->ai_family == AF_INET6
            && IN6_IS_ADDR_LOOPBACK(&((struct sockaddr_in6 *)res->ai_addr)->sin6_addr))) {
        int s = socket(res->ai_family, SOCK_STREAM, 0);
        if (s >= 0) {
            if (connect(s, res->ai_addr, res->ai_addrlen) == 0)
                result = OK;
            close(s);
        }
    }
    freeaddrinfo(res);
    return result;
}

/* Configuration */

EXPORT int fennovoCreateConfig(Sdk *sdk, const char *configFilePath, const char *productID, const char *appName,
                               const char *serverURL, int protocol, const char *aesKeyHex,
                               int multiSessionEnabled, int reachOutOnAutoSync)
{
    int result;
    if (sdk->state == RUNNING)
        return WRONG_STATE;
    if (empty(configFilePath) || empty(productID) || empty(serverURL))
        return INVALID_ARGUMENT;
    set(&sdk->configPath, configFilePath);
    free(sdk->recordPath);
    sdk->recordPath = malloc(strlen(configFilePath) + sizeof ".events");
    if (sdk->recordPath == NULL)
        return FILE_ERROR;
    strcpy(sdk->recordPath, configFilePath);
    strcat(sdk->recordPath, ".events");
    set(&sdk->productID, productID);
    set(&sdk->appName, appName);
    set(&sdk->serverURL, serverURL);
    set(&sdk->aesKeyHex, aesKeyHex);
    sdk->protocol = protocol;
    sdk->multiSession = multiSessionEnabled != 0;
    sdk->reachOutOnAutoSync = reachOutOnAutoSync != 0;
    sdk->clientID[0] = '\0';
    sdk->optedOut = 0;
    loadConfig(sdk);
    if (sdk->clientID[0] == '\0' && (result = newClientID(sdk)) != OK)
        return result;
    if ((result = saveConfig(sdk)) != OK)
        return result;
    sdk->state = CONFIGURED;
    return OK;
}

EXPORT int fennovoSetProxy(Sdk *sdk, const char *address, unsigned short port, const char *username, const char *password)
{
    if (!configured(sdk))
        return WRONG_STATE;
    set(&sdk->proxyAddress, address);
    sdk->proxyPort = port;
    set(&sdk->proxyUsername, username);
    set(&sdk->proxyPassword, password);
    return saveConfig(sdk);
}

EXPORT int fennovoSetReachOutOnAutoSync(Sdk *sdk, int reachOutOnAutoSyncSetting)
{
    if (!configured(sdk))
        return WRONG_STATE;
    sdk->reachOutOnAutoSync = reachOutOnAutoSyncSetting != 0;
    return saveConfig(sdk);
}

EXPORT int fennovoSetProductData(Sdk *sdk, const char *productEdition, const char *productLanguage,
                                 const char *productVersion, const char *productBuildNum)
{
    if (!configured(sdk))
        return WRONG_STATE;
    set(&sdk->edition, productEdition);
    set(&sdk->language, productLanguage);
    set(&sdk->version, productVersion);
    set(&sdk->buildNumber, productBuildNum);
    return saveConfig(sdk);
}

static int setProductField(Sdk *sdk, char **field, const char *value)
{
    if (!configured(sdk))
        return WRONG_STATE;
    set(field, value);
    return saveConfig(sdk);
}

EXPORT int fennovoSetProductEdition(Sdk *sdk, const char *v) { return setProductField(sdk, &sdk->edition, v); }
EXPORT int fennovoSetProductLanguage(Sdk *sdk, const char *v) { return setProductField(sdk, &sdk->language, v); }
EXPORT int fennovoSetProductVersion(Sdk *sdk, const char *v) { return setProductField(sdk, &sdk->version, v); }
EXPORT int fennovoSetProductBuildNumber(Sdk *sdk, const char *v) { return setProductField(sdk, &sdk->buildNumber, v); }

EXPORT int fennovoSetLicenseData(Sdk *sdk, int keyType, int keyExpired, int keyActivated, int keyBlacklisted,
                                 int keyWhitelisted, const char *sessionID)
{
    if (!configured(sdk))
        return WRONG_STATE;
    if (!empty(sessionID) && sessionIndex(sdk, sessionID) < 0)
        return NO_SESSION;
    sdk->licenseData[0] = keyExpired;
    sdk->licenseData[1] = keyActivated;
    sdk->licenseData[2] = keyBlacklisted;
    sdk->licenseData[3] = keyWhitelisted;
    sdk->licenseData[4] = keyType;
    set(&sdk->licenseSession, sessionID);
    return saveConfig(sdk);
}

EXPORT int fennovoSetCustomProperty(Sdk *sdk, unsigned int customPropertyID, const char *customValue)
{
    int i;
    if (!configured(sdk))
        return WRONG_STATE;
    for (i = 0; i < sdk->propertyCount && sdk->propertyIDs[i] != customPropertyID; i++)
        ;
    if (i == sdk->propertyCount) {
        unsigned int *ids = realloc(sdk->propertyIDs, (i + 1) * sizeof *ids);
        char **values;
        if (ids == NULL)
            return FILE_ERROR;
        sdk->propertyIDs = ids;
        values = realloc(sdk->propertyValues, (i + 1) * sizeof *values);
        if (values == NULL)
            return FILE_ERROR;
        sdk->propertyValues = values;
        sdk->propertyIDs[i] = customPropertyID;
        sdk->propertyValues[i] = NULL;
        sdk->propertyCount++;
    }
    set(&sdk->propertyValues[i], customValue);
    return saveConfig(sdk);
}

EXPORT int fennovoSetReachOutHandler(Sdk *sdk, ReachOutHandler handler, ReachOutCloser closer,
                                     ReachOutGetReadyForNext getReadyForNext, void *arg)
{
    sdk->handler = handler;
    sdk->closer = closer;
    sdk->getReadyForNext = getReadyForNext;
    sdk->handlerArg = arg;
    return OK;
}

/* Running */

EXPORT int fennovoStartSDK(Sdk *sdk)
{
    if (!configured(sdk) || sdk->state == RUNNING)
        return WRONG_STATE;
    sdk->state = RUNNING;
    return OK;
}

EXPORT int fennovoStopSDK(Sdk *sdk, int doSync)
{
    if (sdk->state != RUNNING)
        return WRONG_STATE;
    endSessions(sdk);
    sdk->state = STOPPED;
    return doSync == 1 ? syncRecord(sdk) : OK;
}

/* There is no server: a sync closes off in the record what was tracked since the last one.
   There are no reach-out messages to fetch. */
EXPORT int fennovoSync(Sdk *sdk, int getReachOut)
{
    (void)getReachOut;
    if (!configured(sdk))
        return WRONG_STATE;
    return syncRecord(sdk);
}

EXPORT int fennovoStartSession(Sdk *sdk, const char *sessionID)
{
    char **sessions;
    if (sdk->state != RUNNING || (!sdk->multiSession && sdk->sessionCount > 0))
        return WRONG_STATE;
    if (empty(sessionID) || sessionIndex(sdk, sessionID) >= 0)
        return INVALID_ARGUMENT;
    sessions = realloc(sdk->sessions, (sdk->sessionCount + 1) * sizeof *sessions);
    if (sessions == NULL)
        return FILE_ERROR;
    sdk->sessions = sessions;
    sdk->sessions[sdk->sessionCount++] = strdup(sessionID);
    return OK;
}

EXPORT int fennovoStopSession(Sdk *sdk, const char *sessionID)
{
    int i = empty(sessionID) ? -1 : sessionIndex(sdk, sessionID);
    if (i < 0)
        return NO_SESSION;
    free(sdk->sessions[i]);
    sdk->sessions[i] = sdk->sessions[--sdk->sessionCount];
    return OK;
}

EXPORT int fennovoOptOut(Sdk *sdk)
{
    if (!configured(sdk))
        return WRONG_STATE;
    sdk->optedOut = 1;
    return saveConfig(sdk);
}

/* Tracking */

EXPORT int fennovoTrackEvent(Sdk *sdk, const char *eventCategory, const char *eventName, const char *sessionID)
{
    FILE *f;
    int result = beginTrack(sdk, "event", eventCategory, eventName, sessionID, &f);
    return result != OK ? result : closeRecord(sdk, f);
}

EXPORT int fennovoTrackEventNumeric(Sdk *sdk, const char *eventCategory, const char *eventName, double customValue,
                                    const char *sessionID)
{
    FILE *f;
    int result = beginTrack(sdk, "numeric", eventCategory, eventName, sessionID, &f);
    if (result != OK)
        return result;
    fprintf(f, "\t%.17g", customValue);
    return closeRecord(sdk, f);
}

EXPORT int fennovoTrackEventText(Sdk *sdk, const char *eventCategory, const char *eventName, const char *customValue,
                                 const char *sessionID)
{
    FILE *f;
    int result = beginTrack(sdk, "text", eventCategory, eventName, sessionID, &f);
    if (result != OK)
        return result;
    field(f, customValue);
    return closeRecord(sdk, f);
}

EXPORT int fennovoTrackEventCustom(Sdk *sdk, const char *eventCategory, const char *eventName,
                                   const NameValuePair *customValues, unsigned int numValues, const char *sessionID)
{
    FILE *f;
    int result = beginTrack(sdk, "custom", eventCategory, eventName, sessionID, &f);
    if (result != OK)
        return result;
    for (unsigned int i = 0; i < numValues; i++) {
        field(f, customValues[i].name);
        fputc('=', f);
        put(f, customValues[i].value);
    }
    return closeRecord(sdk, f);
}

EXPORT int fennovoTrackException(Sdk *sdk, ExceptionEvent exceptionData, const char *sessionID)
{
    FILE *f;
    int result = beginTrack(sdk, "exception", NULL, NULL, sessionID, &f);
    if (result != OK)
        return result;
    field(f, exceptionData.className);
    field(f, exceptionData.methodName);
    field(f, exceptionData.exceptionMessage);
    field(f, exceptionData.stackTrace);
    return closeRecord(sdk, f);
}

/* Reach-out messages: the stand-in has none, so a check finds none. */

static int checkForReachOut(Sdk *sdk, char **message, int *messageCount)
{
    *message = NULL;
    *messageCount = 0;
    if (sdk->state != RUNNING)
        return WRONG_STATE;
    *message = strdup("");
    return OK;
}

EXPORT int fennovoCheckForReachOut(Sdk *sdk, char **message, int *messageCount, int *messageType)
{
    *messageType = 0;
    return checkForReachOut(sdk, message, messageCount);
}

EXPORT int fennovoCheckForReachOutOfType(Sdk *sdk, char **message, int *messageCount, int messageTypeExpected)
{
    (void)messageTypeExpected;
    return checkForReachOut(sdk, message, messageCount);
}

/* Licence keys: the stand-in has no licence server to ask, so every key is refused and none is kept. */

EXPORT int fennovoCheckLicenseKey(Sdk *sdk, const char *licenseKey, int **licenseArray)
{
    (void)sdk;
    (void)licenseKey;
    *licenseArray = NULL;
    return KEY_REFUSED;
}

EXPORT int fennovoSetLicenseKey(Sdk *sdk, const char *newKey, int **licenseArray, const char *sessionID)
{
    (void)sdk;
    (void)newKey;
    (void)sessionID;
    *licenseArray = NULL;
    return KEY_REFUSED;
}
