/*
 * Stand-in for the one user32.dll function that DpiSupport.Enable calls, for Mono on Linux, which
 * has no user32. Under X the process is already unscaled, so there is nothing to change. It leaves
 * GetDpiForWindow out on purpose: DpiSupport.Scale then falls back to Graphics.DpiX.
 */
int SetProcessDpiAwarenessContext(void *context) { (void)context; return 1; }
