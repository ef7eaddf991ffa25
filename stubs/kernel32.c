/* Stand-in for Windows' kernel32.dll, with only GetNativeSystemInfo: it sets
 * wProcessorArchitecture, the first field of SYSTEM_INFO, for the machine it is built on. */
void GetNativeSystemInfo(unsigned short *lpSystemInfo)
{
#if defined(__x86_64__)
    *lpSystemInfo = 9;
#elif defined(__aarch64__)
    *lpSystemInfo = 12;
#elif defined(__i386__)
    *lpSystemInfo = 0;
#else
    *lpSystemInfo = 0xffff;
#endif
}
