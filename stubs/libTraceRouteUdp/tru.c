/* Stand-in for the native UDP traceroute library libTraceRouteUdp.so: hands on to the system's traceroute. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

int init_tru(void)
{
    signal(SIGPIPE, SIG_IGN);
    return 0;
}

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

/* Runs traceroute with argv[1..argc-1]; its output comes back NUL-terminated in a malloc'ed buffer. */
int main_function(int argc, char **argv, int timeout, unsigned int *length, char **byteArray, int *exited)
{
    int out[2], err[2];
    *length = 0;
    *byteArray = NULL;
    *exited = 0;
    if (pipe(out) != 0)
        return -1;
    if (pipe2(err, O_CLOEXEC) != 0) {
        close(out[0]); close(out[1]);
        return -1;
    }
    pid_t pid = fork();
    if (pid < 0) {
        close(out[0]); close(out[1]); close(err[0]); close(err[1]);
        return -1;
    }
    if (pid == 0) {
        char **args = calloc(argc + 1, sizeof(char *));
        args[0] = "traceroute";
        for (int i = 1; i < argc; i++)
            args[i] = argv[i];
        setpgid(0, 0);
        dup2(out[1], 1);
        dup2(out[1], 2);
        close(out[0]); close(out[1]); close(err[0]);
        execvp(args[0], args);
        int e = errno;
        if (write(err[1], &e, sizeof e) < 0) { }
        _exit(127);
    }
    close(out[1]); close(err[1]);
    int e;
    ssize_t n = read(err[0], &e, sizeof e);
    close(err[0]);
    if (n == (ssize_t)sizeof e) {
        close(out[0]);
        waitpid(pid, NULL, 0);
        return -2;
    }

    size_t cap = 4096, len = 0;
    char *buf = malloc(cap);
    long deadline = now_ms() + (timeout > 0 ? timeout : 0);
    int killed = 0;
    for (;;) {
        long left = deadline - now_ms();
        if (timeout > 0 && left <= 0) {
            kill(-pid, SIGKILL);
            killed = 1;
            break;
        }
        struct pollfd p = { out[0], POLLIN, 0 };
        int r = poll(&p, 1, timeout > 0 ? (int)left : -1);
        if (r < 0 && errno == EINTR)
            continue;
        if (r <= 0)
            continue;
        if (len + 1024 > cap)
            buf = realloc(buf, cap *= 2);
        ssize_t got = read(out[0], buf + len, cap - len - 1);
        if (got <= 0)
            break;
        len += (size_t)got;
    }
    close(out[0]);
    int status = 0;
    waitpid(pid, &status, 0);
    if (!killed && (!WIFEXITED(status) || WEXITSTATUS(status) != 0))
        *exited = 1;
    buf[len] = '\0';
    *byteArray = buf;
    *length = (unsigned int)len;
    return 0;
}
