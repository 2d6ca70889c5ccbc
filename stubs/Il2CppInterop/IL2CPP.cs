// Stand-in for Il2CppInterop's runtime: hands out the "native" object pointers the wrappers carry.
namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
    private static long _next = 0x1000;

    public static IntPtr NewObject() => (IntPtr)Interlocked.Add(ref _next, 0x10);
}
