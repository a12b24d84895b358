/* Stand-in for the Windows shell's shell32 on machines that have no Windows shell (Mono on Linux).
   SHChangeNotify tells Explorer that file associations changed; with no Explorer to tell, it does
   nothing. Built as libshell32.so beside CPod.App.exe, where Mono finds DllImport("shell32.dll"). */
void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId; (void)flags; (void)item1; (void)item2;
}
