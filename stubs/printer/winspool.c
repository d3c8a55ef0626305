/* Stand-in for the Windows spooler (winspool.drv) under Mono, built as libwinspool.drv.so: the
   calls that TicketPrinter makes for a RAW job. OpenPrinterW knows the CUPS queues (lpstat);
   StartDocPrinterW refuses a queue that is stopped or rejecting jobs; WritePrinter hands the bytes
   to the queue as one raw job (lp -o raw). A refusal answers 0 with a Windows error code in errno,
   which Mono reads as the last Win32 error. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_NOT_READY 1800 /* stands for a stopped queue */
#define ERROR_WRITE_FAULT 29

typedef struct { char name[256]; } Printer;

/* The UTF-16 name that Mono passes, as UTF-8 (names of queues are ASCII). */
static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++)
        out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

/* Runs a program with its arguments, feeding it input; its output goes to out when given. */
static int run(char *const argv[], const void *input, size_t length, char *out, size_t size)
{
    int in[2], res[2], status = -1;
    if (pipe(in) || pipe(res)) return -1;
    pid_t pid = fork();
    if (pid == 0) {
        dup2(in[0], 0); dup2(res[1], 1); dup2(res[1], 2);
        close(in[1]); close(res[0]);
        execvp(argv[0], argv);
        _exit(127);
    }
    close(in[0]); close(res[1]);
    if (input && length) (void)!write(in[1], input, length);
    close(in[1]);
    size_t used = 0; ssize_t n; char scratch[512];
    while ((n = read(res[0], out && used + 1 < size ? out + used : scratch,
                     out && used + 1 < size ? size - used - 1 : sizeof scratch)) > 0)
        if (out && used + 1 < size) used += (size_t)n;
    if (out) out[used] = 0;
    close(res[0]);
    waitpid(pid, &status, 0);
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int OpenPrinterW(const uint16_t *name, void **handle, void *defaults)
{
    (void)defaults;
    Printer *printer = calloc(1, sizeof *printer);
    narrow(name, printer->name, sizeof printer->name);
    char *argv[] = { "lpstat", "-p", printer->name, NULL };
    if (!printer->name[0] || run(argv, NULL, 0, NULL, 0) != 0) {
        free(printer);
        *handle = NULL;
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *handle = printer;
    return 1;
}

int ClosePrinter(void *handle) { free(handle); return 1; }

int StartDocPrinterW(void *handle, int level, void *info)
{
    (void)level; (void)info;
    Printer *printer = handle;
    char state[1024], accepting[1024];
    char *p[] = { "lpstat", "-p", printer->name, NULL };
    char *a[] = { "lpstat", "-a", printer->name, NULL };
    if (run(p, NULL, 0, state, sizeof state) != 0 || strstr(state, "disabled")
        || run(a, NULL, 0, accepting, sizeof accepting) != 0 || strstr(accepting, "not accepting")) {
        errno = ERROR_PRINTER_NOT_READY;
        return 0;
    }
    return 1;
}

int EndDocPrinter(void *handle) { (void)handle; return 1; }
int StartPagePrinter(void *handle) { (void)handle; return 1; }
int EndPagePrinter(void *handle) { (void)handle; return 1; }

int WritePrinter(void *handle, const void *bytes, int count, int *written)
{
    Printer *printer = handle;
    char *argv[] = { "lp", "-d", printer->name, "-o", "raw", "-t", "LormeMex ticket", NULL };
    char answer[512];
    *written = 0;
    if (run(argv, bytes, (size_t)count, answer, sizeof answer) != 0) {
        errno = ERROR_WRITE_FAULT;
        return 0;
    }
    *written = count;
    return 1;
}
