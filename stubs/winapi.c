/* Stand-in for Windows' own dwmapi.dll, uxtheme.dll and user32.dll, which Mono on Linux lacks.
   Built with gcc into libdwmapi.so, libuxtheme.so and libuser32.so (found through LD_LIBRARY_PATH).
   It answers the four calls the launcher makes, doing nothing and answering 0, so PrintWindow draws nothing. */
int DwmSetWindowAttribute(void *hwnd, int attr, void *value, int size) { return 0; }
int SetWindowTheme(void *hwnd, const void *app, const void *idList) { return 0; }
int PrintWindow(void *hwnd, void *hdc, unsigned flags) { return 0; }
void *SendMessage(void *hwnd, int msg, void *wparam, const void *lparam) { return 0; }
