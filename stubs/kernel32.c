/* Stand-in for Windows' kernel32.dll: LoadLibrary through dlopen. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
	return dlopen(fileName, RTLD_NOW);
}
