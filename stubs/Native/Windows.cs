// Stand-in for the Win32 window handle and the kernel-streaming audio driver objects, which
// don't exist on these machines: unmanaged objects that a window host or driver would hand out.
public struct HWND__
{
}

public unsafe struct KsDriver
{
    int RefCount;
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
}

public unsafe struct KsServicePin
{
    int RefCount;
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
}
