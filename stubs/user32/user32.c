/* Stand-in for user32.dll, which Linux does not have. TalvoTor calls these four to add DevTools to the window's
   system menu and to bring a running instance forward; Linux has no Windows system menu, so each answers success
   and does nothing. Built with gcc into libuser32.so beside TalvoTor.exe, where Mono finds it for "user32.dll". */
void *GetSystemMenu(void *window, int revert) { return window; }
int AppendMenu(void *menu, int flags, int id, const void *text) { return 1; }
int RemoveMenu(void *menu, int position, int flags) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
