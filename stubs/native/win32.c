/*
 * Stand-in for the Win32 calls of AgentHelper (user32, Netapi32) and VDIPrepare (netapi32,
 * kernel32), which Windows has and these machines lack; each assembly's .config maps the DLLs
 * here. There is no last input; the machine is not joined to a domain unless the environment
 * variable TELVINO_JOINED_DOMAIN names one; joins and renames succeed.
 */
#include <stdlib.h>
#include <string.h>

#define NERR_Success 0
#define NetSetupUnjoined 1
#define NetSetupDomainName 3

int GetLastInputInfo(void *plii)
{
    return 0;
}

int NetGetJoinInformation(const void *server, char **domain, int *status)
{
    const char *joined = getenv("TELVINO_JOINED_DOMAIN");
    if (joined != NULL && *joined != '\0') {
        *domain = strdup(joined);
        *status = NetSetupDomainName;
    } else {
        *domain = NULL;
        *status = NetSetupUnjoined;
    }
    return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}

unsigned int NetJoinDomain(const void *server, const void *domain, const void *accountOU,
                           const void *account, const void *password, unsigned int options)
{
    return NERR_Success;
}

int SetComputerNameEx(int nameType, const void *name)
{
    return 1;
}
