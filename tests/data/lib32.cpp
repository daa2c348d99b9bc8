// The 32-bit sample DLL.
int scale = 3;
extern "C" __declspec(dllexport) int lib32_triple(int value) { return value * scale; }
extern "C" __declspec(dllexport) int lib32_scale() { return scale; }
