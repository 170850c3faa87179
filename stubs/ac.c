/* Stand-in for ac.dll, the native client library that src/AMIPAPI.cs binds to: a working
 * replacement written from those callers, talking over UDP to the player (stubs/player.py).
 * Requests are datagrams "ID VERB ARG", answered "ID OK TEXT" (anything else is a refusal).
 * Local servers receive "EVT FLAGS" and "MSG TEXT" from the player and answer "ID PING".
 * stubs/ac.targets builds it with gcc as libac.dll.so into the build output. */
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define AC_BUFFER_SIZE 2048
#define MAX_SERVERS 16
enum { AC_ERR_NOERROR, AC_ERR_CLIENTISNULL, AC_ERR_EXCEPTION, AC_ERR_CONNECTIONFAILED, AC_ERR_SERVERNOTRUNNING };

typedef void (*msg_callback)(const char *msg);
typedef void (*evt_callback)(int evt);

struct server { int fd, port; volatile int stop; pthread_t thread; char host[AC_BUFFER_SIZE]; };

static pthread_mutex_t client_lock = PTHREAD_MUTEX_INITIALIZER, server_lock = PTHREAD_MUTEX_INITIALIZER;
static int client_on, dest_port, src_port, timeout_ms, retry_sec, retry_count, pl_size = -1, server_count;
static char dest_host[AC_BUFFER_SIZE], src_host[AC_BUFFER_SIZE], *pl_text;
static unsigned next_id;
static struct server *servers[MAX_SERVERS];
static msg_callback on_msg;
static evt_callback on_evt;

static void copy(char *out, const char *text)
{
    snprintf(out, AC_BUFFER_SIZE, "%s", text);
}

static int resolve(const char *host, int port, struct sockaddr_in *addr)
{
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_DGRAM }, *found;
    if (!host || !*host || getaddrinfo(host, NULL, &hints, &found)) return 0;
    *addr = *(struct sockaddr_in *)found->ai_addr;
    addr->sin_port = htons(port);
    freeaddrinfo(found);
    return 1;
}

/* Sends "ID VERB ARG" to host:port, from the source when from_src, and copies the text of the
 * answer into out. An unanswered request is sent again up to retries times, pause seconds apart. */
static int ask(const char *host, int port, int from_src, int timeout, int retries, int pause,
               const char *verb, const char *arg, char *out, size_t size)
{
    struct sockaddr_in to, from = { .sin_family = AF_INET, .sin_port = htons(from_src ? src_port : 0) };
    char request[AC_BUFFER_SIZE * 2], answer[65536];
    unsigned id = __sync_add_and_fetch(&next_id, 1);
    int fd, rc = AC_ERR_CONNECTIONFAILED;
    if (!resolve(host, port, &to) || (fd = socket(AF_INET, SOCK_DGRAM, 0)) < 0) return rc;
    if ((from_src && *src_host && !resolve(src_host, src_port, &from)) || bind(fd, (struct sockaddr *)&from, sizeof from)) {
        close(fd);
        return rc;
    }
    int len = snprintf(request, sizeof request, "%u %s %s", id, verb, arg ? arg : "");
    for (int attempt = 0; attempt <= retries && rc == AC_ERR_CONNECTIONFAILED; attempt++) {
        if (attempt) sleep(pause);
        sendto(fd, request, len, 0, (struct sockaddr *)&to, sizeof to);
        struct pollfd wait = { fd, POLLIN, 0 };
        while (rc == AC_ERR_CONNECTIONFAILED && poll(&wait, 1, timeout ? timeout : -1) > 0) {
            ssize_t n = recv(fd, answer, sizeof answer - 1, 0);
            if (n < 0) break;
            answer[n] = 0;
            char *space = strchr(answer, ' ');
            if (!space || strtoul(answer, NULL, 10) != id) continue; /* an answer to an earlier try */
            if (strncmp(space, " OK ", 4)) rc = AC_ERR_EXCEPTION;
            else {
                rc = AC_ERR_NOERROR;
                snprintf(out, size, "%s", space + 4);
            }
        }
    }
    close(fd);
    return rc;
}

/* One request to the player at a time, so each answer meets the request that waits for it. */
static int request(const char *verb, const char *arg, char *out, size_t size)
{
    pthread_mutex_lock(&client_lock);
    int rc = client_on ? ask(dest_host, dest_port, 1, timeout_ms, retry_count, retry_sec, verb, arg, out, size)
                       : AC_ERR_CLIENTISNULL;
    pthread_mutex_unlock(&client_lock);
    return rc;
}

int ac_init_client(const char *host, int port, int timeout, int dsec, int dcount)
{
    struct sockaddr_in addr;
    if (!resolve(host, port, &addr)) return 0;
    pthread_mutex_lock(&client_lock);
    copy(dest_host, host);
    dest_port = port;
    timeout_ms = timeout;
    retry_sec = dsec;
    retry_count = dcount;
    *src_host = 0;
    src_port = 0;
    client_on = 1;
    pthread_mutex_unlock(&client_lock);
    return 1;
}

void ac_setDestHost(const char *host) { copy(dest_host, host); }
void ac_setDestPort(int port) { dest_port = port; }
void ac_setSrcHost(const char *host) { copy(src_host, host); }
void ac_setSrcPort(int port) { src_port = port; }
void ac_setTimeout(int ms) { timeout_ms = ms; }
void ac_getDestHost(char *host) { copy(host, dest_host); }
void ac_getSrcHost(char *host) { copy(host, src_host); }
int ac_getDestPort(void) { return dest_port; }
int ac_getSrcPort(void) { return src_port; }

int ac_exec(const char *cmd)
{
    char ignored[AC_BUFFER_SIZE];
    return request("EXEC", cmd, ignored, sizeof ignored);
}

int ac_eval(const char *cmd, char *result) { return request("EVAL", cmd, result, AC_BUFFER_SIZE); }
int ac_format(const char *spec, char *result) { return request("FORMAT", spec, result, AC_BUFFER_SIZE); }

int ac_pingServer(const char *host, int port, int timeout)
{
    char ignored[AC_BUFFER_SIZE];
    return ask(host, port, 0, timeout, 0, 0, "PING", "", ignored, sizeof ignored) == AC_ERR_NOERROR;
}

void ac_register_msg_callback(msg_callback callback) { on_msg = callback; }
void ac_register_evt_callback(evt_callback callback) { on_evt = callback; }

static void *serve(void *arg)
{
    struct server *self = arg;
    char datagram[65536];
    struct pollfd wait = { self->fd, POLLIN, 0 };
    while (!self->stop) {
        if (poll(&wait, 1, 100) <= 0) continue;
        struct sockaddr_in sender;
        socklen_t sender_len = sizeof sender;
        ssize_t n = recvfrom(self->fd, datagram, sizeof datagram - 1, 0, (struct sockaddr *)&sender, &sender_len);
        if (n < 0) continue;
        datagram[n] = 0;
        char *space = strchr(datagram, ' ');
        if (!strncmp(datagram, "EVT ", 4) && on_evt) on_evt(atoi(datagram + 4));
        else if (!strncmp(datagram, "MSG ", 4) && on_msg) on_msg(datagram + 4);
        else if (space && !strncmp(space, " PING", 5)) {
            strcpy(space, " OK ");
            sendto(self->fd, datagram, strlen(datagram), 0, (struct sockaddr *)&sender, sender_len);
        }
    }
    return NULL;
}

int ac_init_server(const char *host, int port)
{
    struct sockaddr_in addr;
    struct server *made = calloc(1, sizeof *made);
    int ok = 0;
    pthread_mutex_lock(&server_lock);
    if (server_count < MAX_SERVERS && resolve(host, port, &addr) && (made->fd = socket(AF_INET, SOCK_DGRAM, 0)) >= 0) {
        if (!bind(made->fd, (struct sockaddr *)&addr, sizeof addr) && !pthread_create(&made->thread, NULL, serve, made)) {
            copy(made->host, host);
            made->port = port;
            servers[server_count++] = made;
            ok = 1;
        } else close(made->fd);
    }
    pthread_mutex_unlock(&server_lock);
    if (!ok) free(made);
    return ok;
}

void ac_stop_server(void)
{
    pthread_mutex_lock(&server_lock);
    while (server_count) {
        struct server *done = servers[--server_count];
        done->stop = 1;
        pthread_join(done->thread, NULL);
        close(done->fd);
        free(done);
    }
    pthread_mutex_unlock(&server_lock);
}

int ac_add_event_listener(const char *host, int port, int timeout, unsigned flags, unsigned fail_count)
{
    char arg[AC_BUFFER_SIZE + 64], ignored[AC_BUFFER_SIZE];
    int running = 0;
    pthread_mutex_lock(&server_lock);
    for (int i = 0; i < server_count; i++)
        running |= servers[i]->port == port && !strcmp(servers[i]->host, host);
    pthread_mutex_unlock(&server_lock);
    if (!running) return AC_ERR_SERVERNOTRUNNING;
    snprintf(arg, sizeof arg, "%s %d %u %d %u", host, port, flags, timeout, fail_count);
    return request("LISTEN", arg, ignored, sizeof ignored);
}

int ac_remove_event_listener(const char *host, int port)
{
    char arg[AC_BUFFER_SIZE + 16], ignored[AC_BUFFER_SIZE];
    snprintf(arg, sizeof arg, "%s %d", host, port);
    return request("UNLISTEN", arg, ignored, sizeof ignored);
}

/* The titles come as one answer, a line each, and stay in this copy until the next fetch. */
int ac_get_pl(void)
{
    char titles[65536];
    int rc = request("PLAYLIST", "", titles, sizeof titles);
    if (rc != AC_ERR_NOERROR) return rc;
    pthread_mutex_lock(&client_lock);
    free(pl_text);
    pl_text = strdup(titles);
    pl_size = *titles != 0;
    for (char *c = titles; *c; c++) pl_size += *c == '\n';
    pthread_mutex_unlock(&client_lock);
    return rc;
}

int ac_get_plsize(void) { return pl_size; }

int ac_get_title(unsigned index, char *buffer)
{
    pthread_mutex_lock(&client_lock);
    int found = pl_size >= 0 && index < (unsigned)pl_size;
    if (found) {
        const char *title = pl_text;
        for (unsigned i = 0; i < index; i++) title = strchr(title, '\n') + 1;
        snprintf(buffer, AC_BUFFER_SIZE, "%.*s", (int)strcspn(title, "\n"), title);
    }
    pthread_mutex_unlock(&client_lock);
    return found;
}

void ac_rehash(void) { ac_get_pl(); }

void ac_uninit(void)
{
    ac_stop_server();
    pthread_mutex_lock(&client_lock);
    client_on = 0;
    free(pl_text);
    pl_text = NULL;
    pl_size = -1;
    pthread_mutex_unlock(&client_lock);
}

int ac_version_major(void) { return 1; }
int ac_version_minor(void) { return 0; }
