/*
 * kebab_pty_bridge: runs one program on a pseudo-terminal for UnixPty.cs.
 *
 *   kebab_pty_bridge --cols N --rows N [--workdir DIR] -- program [args...]
 *
 * stdin carries frames [type:1][len:4 big-endian][payload]:
 *   'i' bytes to type into the terminal, 'r' resize (BE32 cols, BE32 rows), 'q' close.
 * stdout carries the raw terminal output. The exit code is the program's exit code
 * (128 + signal when it was killed by a signal).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pty.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <termios.h>
#include <unistd.h>

static pid_t child = -1;
static int master_fd = -1;
static int child_status = 0;
static int child_done = 0;

static int write_all(int fd, const unsigned char *buf, size_t len)
{
    while (len > 0) {
        ssize_t n = write(fd, buf, len);
        if (n < 0) {
            if (errno == EINTR) continue;
            if (errno == EAGAIN) {
                /* The terminal's input is full: keep its output flowing so the program can go on. */
                unsigned char spill[4096];
                ssize_t k = fd == master_fd ? read(master_fd, spill, sizeof spill) : -1;
                if (k > 0) write_all(1, spill, (size_t)k);
                struct pollfd p = { fd, POLLOUT, 0 };
                poll(&p, 1, 20);
                continue;
            }
            return -1;
        }
        buf += n;
        len -= (size_t)n;
    }
    return 0;
}

static uint32_t be32(const unsigned char *p)
{
    return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | (uint32_t)p[3];
}

static void reap(int block)
{
    if (child_done || child <= 0) return;
    int status;
    pid_t r = waitpid(child, &status, block ? 0 : WNOHANG);
    if (r == child) { child_status = status; child_done = 1; }
}

static int exit_code(void)
{
    if (WIFEXITED(child_status)) return WEXITSTATUS(child_status);
    if (WIFSIGNALED(child_status)) return 128 + WTERMSIG(child_status);
    return 1;
}

static void hang_up(void)
{
    if (child <= 0 || child_done) return;
    kill(-child, SIGHUP);
    kill(child, SIGHUP);
    for (int i = 0; i < 20 && !child_done; i++) { usleep(50000); reap(0); }
    if (!child_done) { kill(-child, SIGKILL); kill(child, SIGKILL); }
}

/* Copies whatever the terminal still holds to stdout. */
static void drain(int master)
{
    unsigned char buf[65536];
    for (;;) {
        struct pollfd p = { master, POLLIN, 0 };
        if (poll(&p, 1, 50) <= 0) return;
        ssize_t n = read(master, buf, sizeof buf);
        if (n <= 0) return;
        if (write_all(1, buf, (size_t)n) < 0) return;
    }
}

int main(int argc, char **argv)
{
    int cols = 120, rows = 30, i;
    const char *workdir = NULL;
    for (i = 1; i < argc; i++) {
        if (strcmp(argv[i], "--") == 0) { i++; break; }
        if (strcmp(argv[i], "--cols") == 0 && i + 1 < argc) cols = atoi(argv[++i]);
        else if (strcmp(argv[i], "--rows") == 0 && i + 1 < argc) rows = atoi(argv[++i]);
        else if (strcmp(argv[i], "--workdir") == 0 && i + 1 < argc) workdir = argv[++i];
        else { fprintf(stderr, "kebab_pty_bridge: unknown argument %s\n", argv[i]); return 2; }
    }
    if (i >= argc) { fprintf(stderr, "kebab_pty_bridge: no program given after --\n"); return 2; }
    if (cols < 1) cols = 1;
    if (rows < 1) rows = 1;

    struct winsize ws;
    memset(&ws, 0, sizeof ws);
    ws.ws_col = (unsigned short)cols;
    ws.ws_row = (unsigned short)rows;

    int master = -1;
    child = forkpty(&master, NULL, NULL, &ws);
    if (child < 0) { perror("kebab_pty_bridge: forkpty"); return 1; }
    if (child == 0) {
        signal(SIGPIPE, SIG_DFL);
        if (workdir && *workdir && chdir(workdir) != 0)
            fprintf(stderr, "kebab_pty_bridge: chdir %s: %s\r\n", workdir, strerror(errno));
        execvp(argv[i], &argv[i]);
        fprintf(stderr, "kebab_pty_bridge: exec %s: %s\r\n", argv[i], strerror(errno));
        _exit(127);
    }

    signal(SIGPIPE, SIG_IGN);
    fcntl(master, F_SETFL, fcntl(master, F_GETFL) | O_NONBLOCK);
    master_fd = master;

    unsigned char out[65536];
    unsigned char *frame = NULL;
    size_t have = 0, cap = 0;
    int stdin_open = 1;

    for (;;) {
        struct pollfd fds[2];
        fds[0].fd = master; fds[0].events = POLLIN; fds[0].revents = 0;
        fds[1].fd = stdin_open ? 0 : -1; fds[1].events = POLLIN; fds[1].revents = 0;
        int r = poll(fds, 2, 200);
        if (r < 0 && errno != EINTR) break;

        if (r > 0 && (fds[0].revents & (POLLIN | POLLHUP | POLLERR))) {
            ssize_t n = read(master, out, sizeof out);
            if (n > 0) {
                if (write_all(1, out, (size_t)n) < 0) { hang_up(); break; }
            } else if (n == 0 || (errno != EINTR && errno != EAGAIN)) {
                /* EIO: every slave side is closed, the program is gone. */
                break;
            }
        }

        if (r > 0 && stdin_open && (fds[1].revents & (POLLIN | POLLHUP | POLLERR))) {
            if (have + 65536 > cap) {
                cap = (have + 65536) * 2;
                frame = realloc(frame, cap);
                if (!frame) { hang_up(); break; }
            }
            ssize_t n = read(0, frame + have, cap - have);
            if (n <= 0 && !(n < 0 && (errno == EINTR || errno == EAGAIN))) {
                /* The broker went away: close the terminal like 'q'. */
                stdin_open = 0;
                hang_up();
                break;
            }
            if (n > 0) have += (size_t)n;
            int quit = 0;
            while (have >= 5) {
                uint32_t len = be32(frame + 1);
                if (have < 5 + (size_t)len) break;
                unsigned char type = frame[0];
                unsigned char *payload = frame + 5;
                if (type == 'i') {
                    if (write_all(master, payload, len) < 0) { quit = 1; }
                } else if (type == 'r' && len >= 8) {
                    ws.ws_col = (unsigned short)be32(payload);
                    ws.ws_row = (unsigned short)be32(payload + 4);
                    ioctl(master, TIOCSWINSZ, &ws);
                } else if (type == 'q') {
                    quit = 1;
                }
                memmove(frame, frame + 5 + len, have - 5 - len);
                have -= 5 + len;
                if (quit) break;
            }
            if (quit) { hang_up(); break; }
        }

        reap(0);
        if (child_done) { drain(master); break; }
    }

    drain(master);
    close(master);
    reap(1);
    free(frame);
    return child_done ? exit_code() : 1;
}
