/* Stand-in for advapi32.dll's IsTokenRestricted, which Setup.Check calls. Windows is not here:
   built with gcc into libadvapi32.so beside Uninstall.exe, it answers "not restricted". */
int IsTokenRestricted(void *token) {
    (void)token;
    return 0;
}
