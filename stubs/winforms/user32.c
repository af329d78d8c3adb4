/*
 * Stand-in for the Windows user32.dll functions NativeWindowActivation calls (IsIconic,
 * ShowWindow, SetForegroundWindow), for running under Mono, which looks for user32.dll as
 * libuser32.so beside the assembly. Mono's windows are not Windows windows, so there is nothing to
 * restore or bring forward: each call reports that nothing was minimised and that it succeeded,
 * and the program's own Activate call does the work.
 * FileAgent.WinForms.csproj builds it with gcc when not building on Windows.
 */
#include <stdint.h>

int IsIconic(intptr_t window)
{
    (void)window;
    return 0;
}

int ShowWindow(intptr_t window, int command)
{
    (void)window;
    (void)command;
    return 0;
}

int SetForegroundWindow(intptr_t window)
{
    (void)window;
    return 1;
}
