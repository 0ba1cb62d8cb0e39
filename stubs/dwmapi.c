/* Stand-in for Windows' dwmapi.dll, which the window calls for its dark title bar.
   It answers S_OK and draws nothing. */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    return 0;
}
