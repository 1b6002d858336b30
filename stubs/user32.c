/* Stand-in for the two Windows calls Startup makes through [DllImport("user32.dll")]. .NET on Linux
   probes for "libuser32.dll.so", which the build makes from this file. There is no window manager
   here: the active window is a fixed handle, and switching to a window does nothing. */
#include <stdint.h>

intptr_t GetActiveWindow(void) { return 1; }

void SwitchToThisWindow(intptr_t window, int altTab) { (void)window; (void)altTab; }
