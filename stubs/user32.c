/* Stand-in for the few Windows user32 entry points VelvaVio declares with DllImport
 * (Theme, MainForm's hotkey, ScreenEffects). Built as libuser32.so beside VelvaVio.exe, which
 * Mono loads for "user32.dll". Each answers as a machine without the feature would: no hotkey
 * can be registered, and no monitor is found (so ScreenEffects uses the desktop DPI). */
#include <stddef.h>

typedef struct { int left, top, right, bottom; } rect;

int DestroyIcon(void *icon) { (void)icon; return 1; }

/* Fails as when another program holds the key combination. */
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key)
{ (void)window; (void)id; (void)modifiers; (void)key; return 0; }

int UnregisterHotKey(void *window, int id) { (void)window; (void)id; return 1; }

void *MonitorFromRect(const rect *area, unsigned int flags) { (void)area; (void)flags; return NULL; }
