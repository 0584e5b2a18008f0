/* Stand-in for the Windows gdi32.dll calls the plug-in makes (built as libgdi32.so, which Mono
   finds for DllImport("gdi32.dll")). No GDI objects are made here, so none can be deleted. */
#include <stdint.h>

int32_t DeleteObject(void *object) { (void)object; return 0; }
