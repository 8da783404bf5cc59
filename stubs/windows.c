/* Stand-in for user32.dll, dwmapi.dll and shell32.dll under Mono, where they do not exist: exactly
   the functions that Hauptfenster and Verknuepfung import. Each does nothing and answers "not
   maximised", "not minimised" or "success". src/App.config maps the three DLLs to this library. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
int GetSystemMetrics(int i) { return 0; }
int IsZoomed(void *h) { return 0; }
int ShowWindow(void *h, int befehl) { return 1; }
int SetForegroundWindow(void *h) { return 1; }
int IsIconic(void *h) { return 0; }
int DwmSetWindowAttribute(void *h, int attr, int *wert, int groesse) { return 0; }
int DwmExtendFrameIntoClientArea(void *h, void *r) { return 0; }
void SHChangeNotify(int ereignis, int art, void *a, void *b) { }
