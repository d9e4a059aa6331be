/* Stand-in for Windows' dwmapi.dll and uxtheme.dll under Mono: the title bar and native control
   themes have no counterpart here, so both calls do nothing and report success. */
int DwmSetWindowAttribute(void *window, int attribute, void *value, int size) { return 0; }
int SetWindowTheme(void *window, const void *theme, const void *ids) { return 0; }
