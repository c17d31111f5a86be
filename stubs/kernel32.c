/* Stand-in for kernel32's GetShortPathName (Windows), for Uninstall.exe under Mono.
   Gives back the long path, as Windows does where 8.3 names are off.
   stubs/run builds it into kernel32.so and preloads it. */
#include <string.h>

int GetShortPathName(const char *path, char *shortPath, int shortPathLength)
{
   int length = (int)strlen(path);
   if (length >= shortPathLength)
   {
      return length + 1;
   }
   memcpy(shortPath, path, length + 1);
   return length;
}
