/* Stand-in for Windows' user32.dll MessageBeep, the one user32 function the product calls
 * (Quavador.Utils' Sound.MessageBeep). Mono loads it as libuser32.so; it sounds the terminal's bell
 * and returns success (TRUE) for any beep type. Built by build.sh with the machine's gcc. */
#include <fcntl.h>
#include <unistd.h>

int MessageBeep(unsigned int type)
{
    (void)type;
    int tty = open("/dev/tty", O_WRONLY);
    if (tty >= 0) {
        write(tty, "\a", 1);
        close(tty);
    } else {
        write(STDERR_FILENO, "\a", 1);
    }
    return 1;
}
