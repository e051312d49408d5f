/* Stand-in for Windows' user32.dll on machines without Windows: only the two DPI calls that
   RabbitPickerProgram.EnablePhysicalPixels makes. There is no DPI scaling to switch off here, so
   both answer true (a Win32 BOOL). Built into libuser32.so beside RabbitPicker.exe. */
int SetProcessDpiAwarenessContext(void *value) { (void)value; return 1; }
int SetProcessDPIAware(void) { return 1; }
