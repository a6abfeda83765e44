/*
 * STAND-IN for WinINet's cookie store (wininet.dll), the Windows browser's, which can't be had
 * here. Built as libwininet.so beside the assemblies, where Mono finds it for the DllImport of
 * "wininet.dll". It exports only InternetGetCookieEx, and reads the cookies from a cookie file
 * in the Netscape format that curl writes, named by the environment variable
 * WININET_COOKIE_FILE.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* Splits "scheme://host[:port][/path]" into its host and path ("/" when absent). */
static void split_url(const char *url, char *host, size_t host_size, const char **path)
{
    const char *start = strstr(url, "://");
    size_t length;

    start = start ? start + 3 : url;
    length = strcspn(start, ":/?#");
    if (length >= host_size)
        length = host_size - 1;
    memcpy(host, start, length);
    host[length] = '\0';
    *path = strchr(start, '/');
    if (*path == NULL)
        *path = "/";
}

/* The cookie's domain is the host itself, or a domain that the host lies in. */
static int domain_matches(const char *domain, const char *host)
{
    size_t host_length = strlen(host);
    size_t domain_length;

    if (*domain == '.')
        domain++;
    domain_length = strlen(domain);
    if (strcasecmp(domain, host) == 0)
        return 1;
    return host_length > domain_length && host[host_length - domain_length - 1] == '.' &&
           strcasecmp(host + host_length - domain_length, domain) == 0;
}

/*
 * Writes "name=value; name2=value2" for the cookies of the URL's host and path and returns 1.
 * When the buffer is too small it sets *size to the size needed and returns 0; with no such
 * cookie it returns 0.
 */
int InternetGetCookieEx(const char *url, const char *cookie_name, char *buffer, int *size, int flags, void *reserved)
{
    const char *file_name = getenv("WININET_COOKIE_FILE");
    FILE *file = file_name ? fopen(file_name, "r") : NULL;
    char host[256];
    const char *path;
    char *line = NULL;
    size_t line_size = 0;
    char *cookies = NULL;
    size_t cookies_length = 0;
    int found = 0;

    (void)cookie_name;
    (void)flags;
    (void)reserved;
    if (file == NULL)
        return 0;
    split_url(url, host, sizeof host, &path);

    while (getline(&line, &line_size, file) != -1)
    {
        char *fields[7];
        char *entry = line;
        int count = 0;

        if (strncmp(entry, "#HttpOnly_", 10) == 0)
            entry += 10;
        else if (*entry == '#')
            continue;
        entry[strcspn(entry, "\r\n")] = '\0';
        while (count < 7 && (fields[count] = strsep(&entry, "\t")) != NULL)
            count++;
        if (count < 7 || !domain_matches(fields[0], host) ||
            strncmp(path, fields[2], strlen(fields[2])) != 0 ||
            (atoll(fields[4]) != 0 && atoll(fields[4]) < (long long)time(NULL)))
            continue;

        cookies = realloc(cookies, cookies_length + strlen(fields[5]) + strlen(fields[6]) + 4);
        cookies_length += sprintf(cookies + cookies_length, "%s%s=%s", found ? "; " : "", fields[5], fields[6]);
        found = 1;
    }
    free(line);
    fclose(file);

    if (!found)
        return 0;
    if ((int)cookies_length + 1 > *size)
    {
        *size = (int)cookies_length + 1;
        free(cookies);
        return 0;
    }
    memcpy(buffer, cookies, cookies_length + 1);
    *size = (int)cookies_length;
    free(cookies);
    return 1;
}
