/* Stand-in for user32.dll under Mono (not the Windows window manager): just the two calls
   that SetupForm's title-bar drag makes, so a press on the title bar leaves the program running.
   Built by src/Setup.csproj as libuser32.so beside Setup.exe. */
int ReleaseCapture(void)
{
    return 1;
}

int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
    return 0;
}
