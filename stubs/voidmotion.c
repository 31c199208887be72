/* Stand-in for VOIDMOTION.exe, the program that this uninstaller removes: it stays open until it is
 * ended, so that the uninstaller can be tried against a running program. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
