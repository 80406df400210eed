/* Stand-in for Windows' advapi32.dll under Mono: LogonUserW resolves the user name with getpwnam
   and hands back the uid as the token, which Mono's WindowsIdentity impersonates. */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>

#define ERROR_LOGON_FAILURE 1326

int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
               int logonType, int logonProvider, intptr_t *token)
{
    char name[256];
    int i = 0;
    for (; user != 0 && user[i] != 0 && i < (int)sizeof(name) - 1; i++)
        name[i] = user[i] < 128 ? (char)user[i] : '?';
    name[i] = 0;

    struct passwd *account = getpwnam(name);
    if (account == 0)
    {
        *token = 0;
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = (intptr_t)account->pw_uid;
    return 1;
}
