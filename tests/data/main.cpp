// The 64-bit sample EXE: imports from lib.dll, with and without __declspec(dllimport).
extern "C" __declspec(dllimport) int lib_sum(int, int);
extern "C" __declspec(dllimport) long lib_sum3(long, long, long);
extern "C" int lib_get();
int main() { return lib_sum(1, 2) + (int)lib_sum3(1, 2, 3) + lib_get(); }
