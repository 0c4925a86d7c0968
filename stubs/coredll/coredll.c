/*
 * A stand-in for the device's system library coredll.dll, for running on Mono: only the two
 * calls WinCE.Dialogs makes. A desktop under Mono's Windows Forms has no window handle to hand
 * back, so GetCapture answers none and SetForegroundWindow has nothing to do; Mono's own
 * Windows Forms keeps the dialog in front.
 */
#include <stddef.h>

void *GetCapture(void)
{
	return NULL;
}

int SetForegroundWindow(void *hwnd)
{
	return hwnd != NULL;
}
