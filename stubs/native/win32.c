/*
 * Stand-in for the Win32 calls of AgentHelper (user32, Netapi32) and VDIPrepare (netapi32,
 * kernel32), which Windows has and these machines lack; each assembly's .config maps the DLLs
 * here. There is no last input; the machine is not joined to a domain unless the environment
 * variable TELVINO_JOINED_DOMAIN names one; joins and renames succeed. Each join and rename is
 * appended, with its text arguments, to the file that WIN32_LOG names, when it names one.
 */
#include <stdio.h>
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

/* Writes a UTF-16 text (the Unicode declarations) as UTF-8, or (null). */
static void write_utf16(FILE *log, const unsigned short *text)
{
    if (text == NULL) {
        fputs("(null)", log);
        return;
    }
    for (; *text != 0; text++) {
        if (*text < 0x80) {
            fputc(*text, log);
        } else if (*text < 0x800) {
            fputc(0xC0 | (*text >> 6), log);
            fputc(0x80 | (*text & 0x3F), log);
        } else {
            fputc(0xE0 | (*text >> 12), log);
            fputc(0x80 | ((*text >> 6) & 0x3F), log);
            fputc(0x80 | (*text & 0x3F), log);
        }
    }
}

static FILE *open_log(void)
{
    const char *path = getenv("WIN32_LOG");
    return path != NULL && *path != '\0' ? fopen(path, "a") : NULL;
}

unsigned int NetJoinDomain(const unsigned short *server, const unsigned short *domain,
                           const unsigned short *accountOU, const unsigned short *account,
                           const unsigned short *password, unsigned int options)
{
    const unsigned short *texts[] = { server, domain, accountOU, account, password };
    FILE *log = open_log();
    if (log != NULL) {
        fputs("NetJoinDomain", log);
        for (int i = 0; i < 5; i++) {
            fputc(' ', log);
            write_utf16(log, texts[i]);
        }
        fputc('\n', log);
        fclose(log);
    }
    return NERR_Success;
}

/* Declared with CharSet.Auto, which Mono marshals here as UTF-8. */
int SetComputerNameEx(int nameType, const char *name)
{
    FILE *log = open_log();
    if (log != NULL) {
        fprintf(log, "SetComputerNameEx %d %s\n", nameType, name != NULL ? name : "(null)");
        fclose(log);
    }
    return 1;
}
