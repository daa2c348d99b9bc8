// The 64-bit sample DLL: exports, data of each kind, and two overloads of add.
struct Point { int x; int y; };
extern "C" unsigned int _tls_index = 0;
int global_counter = 7;
static int file_static = 3;
const int answer = 42;
static const int limit = 100;
thread_local int tls_value = 1;
int *global_pointer = &global_counter;
int global_array[4] = {1, 2, 3, 4};
Point origin = {0, 0};
int add(int a, int b) { return a + b + file_static; }
long add(long a, long b, long c) { return a + b + c + answer + limit; }
extern "C" __declspec(dllexport) int lib_sum(int first, int second) { return add(first, second); }
extern "C" __declspec(dllexport) long lib_sum3(long x, long y, long z) { return add(x, y, z) + tls_value; }
extern "C" __declspec(dllexport) int lib_get() { static int calls = 0; return ++calls + *global_pointer + global_array[1] + origin.x; }
