/* Stand-in for the project's own Dx11Font.dll (not in the first commit): there is no Direct3D 11
 * device here, so no font can be created. Built as libDx11Font.so. */
#include <stddef.h>

void *CreateDx11Font(void) { return NULL; }
