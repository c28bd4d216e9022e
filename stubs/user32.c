/* Stand-in for Windows' user32.dll, for running QuanoFen under Mono: the window has no system menu. */
void *GetSystemMenu(void *hWnd, int bRevert) { return 0; }
int EnableMenuItem(void *hMenu, int uIDEnableItem, int uEnable) { return -1; }
int GetMenuItemCount(void *hMenu) { return -1; }
