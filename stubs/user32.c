/* Stand-in for SetProcessDPIAware in Windows' user32.dll, which Linux lacks. Built into libuser32.so,
 * which Mono finds through LD_LIBRARY_PATH. Linux does not stretch the dialogs, so there is nothing to do. */
int SetProcessDPIAware(void) { return 1; }
