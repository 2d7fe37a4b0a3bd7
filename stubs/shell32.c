/* Stand-in for shell32.dll's SetCurrentProcessExplicitAppUserModelID, the one function the launcher
   calls from it. Mono looks for shell32.dll as libshell32.so beside the exe; a taskbar identity
   means nothing there, so the call succeeds and does nothing. */
typedef unsigned short wchar16;

int SetCurrentProcessExplicitAppUserModelID(const wchar16 *appId)
{
    (void)appId;
    return 0; /* S_OK */
}
