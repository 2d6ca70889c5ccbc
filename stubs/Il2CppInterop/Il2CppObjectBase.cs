// Stand-in for Il2CppInterop's object wrappers (the IL2CPP runtime isn't on these machines): each managed object is its own wrapper.
namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    public IntPtr Pointer { get; }

    public Il2CppObjectBase() : this(IntPtr.Zero) { }

    // Zero asks for a fresh native object, as an injected type's constructor does.
    public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer != IntPtr.Zero ? pointer : IL2CPP.NewObject();

    public T TryCast<T>() where T : Il2CppObjectBase => this as T;
}
