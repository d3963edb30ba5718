// Stand-in for Direct3D 11 and DXGI, which don't exist on these machines: a device whose
// textures keep their BGRA pixels in memory. A texture created as shared lives in a mapped file
// named after its shared handle, so another process can open it by that handle.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

public enum DXGI_FORMAT : uint { DXGI_FORMAT_B8G8R8A8_UNORM = 87 }

public struct D3D11_TEXTURE2D_DESC
{
    public uint Width, Height;
    public DXGI_FORMAT Format;
    public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
}

public unsafe struct D3D11_MAPPED_SUBRESOURCE
{
    public void* pData;
    public uint RowPitch, DepthPitch;
}

public struct D3D11_VIDEO_PROCESSOR_CONTENT_DESC
{
    public uint InputWidth, InputHeight, OutputWidth, OutputHeight;
}

public unsafe struct DXGI_ADAPTER_DESC
{
    public fixed char Description[128];
}

public static unsafe class D3D11
{
    public const int S_OK = 0;
    public const int E_INVALIDARG = unchecked((int)0x80070057);
    public const uint D3D11_USAGE_DEFAULT = 0, D3D11_USAGE_STAGING = 3;
    public const uint D3D11_BIND_RENDER_TARGET = 0x20;
    public const uint D3D11_CPU_ACCESS_READ = 0x20000;
    public const uint D3D11_RESOURCE_MISC_SHARED = 0x2;
    public const uint D3D11_MAP_READ = 1;

    /// <summary>
    /// This ignores pAdapter and takes none of the driver, flag or feature-level arguments of the
    /// real D3D11CreateDevice, and it always succeeds with a fresh device and context.
    /// </summary>
    public static int D3D11CreateDevice(IDXGIAdapter* pAdapter, ID3D11Device** ppDevice, ID3D11DeviceContext** ppImmediateContext)
    {
        *ppDevice = Com.New<ID3D11Device>();
        *ppImmediateContext = Com.New<ID3D11DeviceContext>();
        return S_OK;
    }
}

/// <summary>Reference counting shared by the stand-in's objects: each starts with its count.</summary>
static unsafe class Com
{
    internal static T* New<T>() where T : unmanaged
    {
        var p = (T*)Marshal.AllocHGlobal(sizeof(T));
        *p = default(T);
        *(int*)p = 1;
        return p;
    }

    internal static uint AddRef(void* p) => (uint)++*(int*)p;

    internal static uint Release(void* p)
    {
        int count = --*(int*)p;
        if (count == 0)
            Marshal.FreeHGlobal((IntPtr)p);
        return (uint)count;
    }
}

public unsafe struct ID3D11Device
{
    int RefCount;

    public uint AddRef() { fixed (void* p = &this) return Com.AddRef(p); }
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }

    /// <summary>
    /// Each call allocates a new, separate object with a count of one, whereas Direct3D returns
    /// another interface on the same device and adds a reference.
    /// </summary>
    public int QueryInterface(ID3D11VideoDevice** pp) { *pp = Com.New<ID3D11VideoDevice>(); return D3D11.S_OK; }
    public int QueryInterface(IDXGIDevice** pp) { *pp = Com.New<IDXGIDevice>(); return D3D11.S_OK; }

    /// <summary>
    /// pInitialData is ignored and only B8G8R8A8_UNORM is accepted, so an unshared texture starts
    /// as uninitialized memory; Direct3D fills the texture from initial data when it is given and
    /// supports many formats.
    /// </summary>
    public int CreateTexture2D(D3D11_TEXTURE2D_DESC* pDesc, void* pInitialData, ID3D11Texture2D** ppTexture2D)
    {
        if (pDesc->Width == 0 || pDesc->Height == 0 || pDesc->Format != DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM)
            return D3D11.E_INVALIDARG;
        var texture = Com.New<ID3D11Texture2D>();
        if ((pDesc->MiscFlags & D3D11.D3D11_RESOURCE_MISC_SHARED) != 0)
        {
            texture->SharedHandle = new Random().Next(1, int.MaxValue);
            SharedMemory.Map(texture, pDesc, FileMode.CreateNew);
        }
        else
        {
            texture->Desc = *pDesc;
            texture->Pixels = (byte*)Marshal.AllocHGlobal((int)(pDesc->Width * pDesc->Height * 4));
        }
        *ppTexture2D = texture;
        return D3D11.S_OK;
    }

    public int OpenSharedResource(void* hResource, ID3D11Texture2D** ppResource)
    {
        var texture = Com.New<ID3D11Texture2D>();
        texture->SharedHandle = (int)(long)hResource;
        try
        {
            SharedMemory.Map(texture, null, FileMode.Open);
        }
        catch (IOException)
        {
            Com.Release(texture);
            return D3D11.E_INVALIDARG;
        }
        *ppResource = texture;
        return D3D11.S_OK;
    }
}

public unsafe struct ID3D11DeviceContext
{
    int RefCount;

    public uint AddRef() { fixed (void* p = &this) return Com.AddRef(p); }
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }

    public int QueryInterface(ID3D11VideoContext** pp) { *pp = Com.New<ID3D11VideoContext>(); return D3D11.S_OK; }

    public void CopyResource(ID3D11Texture2D* pDstResource, ID3D11Texture2D* pSrcResource)
    {
        if (pDstResource->Desc.Width == pSrcResource->Desc.Width && pDstResource->Desc.Height == pSrcResource->Desc.Height)
            Buffer.MemoryCopy(pSrcResource->Pixels, pDstResource->Pixels, pDstResource->Size, pSrcResource->Size);
    }

    /// <summary>
    /// DstSubresource, pDstBox and SrcDepthPitch are ignored and every row is always rewritten,
    /// whereas Direct3D updates only the given box when pDstBox is not null.
    /// </summary>
    public void UpdateSubresource(ID3D11Texture2D* pDstResource, uint DstSubresource, void* pDstBox, void* pSrcData, uint SrcRowPitch, uint SrcDepthPitch)
    {
        uint rowBytes = pDstResource->Desc.Width * 4;
        for (uint y = 0; y < pDstResource->Desc.Height; y++)
            Buffer.MemoryCopy((byte*)pSrcData + y * SrcRowPitch, pDstResource->Pixels + y * rowBytes, rowBytes, rowBytes);
    }

    public int Map(ID3D11Texture2D* pResource, uint Subresource, uint MapType, uint MapFlags, D3D11_MAPPED_SUBRESOURCE* pMappedResource)
    {
        if ((pResource->Desc.CPUAccessFlags & D3D11.D3D11_CPU_ACCESS_READ) == 0)
            return D3D11.E_INVALIDARG;
        pMappedResource->pData = pResource->Pixels;
        pMappedResource->RowPitch = pResource->Desc.Width * 4;
        pMappedResource->DepthPitch = (uint)pResource->Size;
        return D3D11.S_OK;
    }

    /// <summary>
    /// This does nothing, so the pointer from Map stays usable here, unlike Direct3D, where it is
    /// invalid once Unmap returns.
    /// </summary>
    public void Unmap(ID3D11Texture2D* pResource, uint Subresource) { }
}

public unsafe struct ID3D11Texture2D
{
    int RefCount;
    internal D3D11_TEXTURE2D_DESC Desc;
    internal byte* Pixels;
    internal int SharedHandle;
    internal long Size => Desc.Width * Desc.Height * 4L;

    public uint Release()
    {
        fixed (ID3D11Texture2D* p = &this)
        {
            if (RefCount == 1)
            {
                if (SharedHandle != 0)
                    SharedMemory.Unmap(p);
                else
                    Marshal.FreeHGlobal((IntPtr)Pixels);
            }
            return Com.Release(p);
        }
    }

    public void GetDesc(D3D11_TEXTURE2D_DESC* pDesc) { *pDesc = Desc; }

    public int QueryInterface(IDXGIResource** pp)
    {
        *pp = Com.New<IDXGIResource>();
        (*pp)->SharedHandle = SharedHandle;
        return D3D11.S_OK;
    }
}

/// <summary>The files behind shared textures: the description first, then the pixels.</summary>
static unsafe class SharedMemory
{
    static readonly Dictionary<IntPtr, MemoryMappedViewAccessor> Views = new Dictionary<IntPtr, MemoryMappedViewAccessor>();
    static readonly Dictionary<IntPtr, string> CreatedFiles = new Dictionary<IntPtr, string>();

    static string PathOf(int handle) => Path.Combine(Path.GetTempPath(), "dxgi-shared-" + handle);

    internal static void Map(ID3D11Texture2D* texture, D3D11_TEXTURE2D_DESC* desc, FileMode mode)
    {
        string path = PathOf(texture->SharedHandle);
        long size = desc == null ? new FileInfo(path).Length : sizeof(D3D11_TEXTURE2D_DESC) + desc->Width * desc->Height * 4L;
        using (var file = MemoryMappedFile.CreateFromFile(path, mode, null, size, MemoryMappedFileAccess.ReadWrite))
        {
            var view = file.CreateViewAccessor(0, size);
            byte* data = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref data);
            if (desc != null)
                *(D3D11_TEXTURE2D_DESC*)data = *desc;
            texture->Desc = *(D3D11_TEXTURE2D_DESC*)data;
            texture->Pixels = data + sizeof(D3D11_TEXTURE2D_DESC);
            lock (Views)
            {
                Views[(IntPtr)texture] = view;
                if (desc != null)
                    CreatedFiles[(IntPtr)texture] = path;
            }
        }
    }

    internal static void Unmap(ID3D11Texture2D* texture)
    {
        lock (Views)
        {
            var view = Views[(IntPtr)texture];
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            view.Dispose();
            Views.Remove((IntPtr)texture);
            if (CreatedFiles.TryGetValue((IntPtr)texture, out var path))
            {
                File.Delete(path);
                CreatedFiles.Remove((IntPtr)texture);
            }
        }
    }
}

public unsafe struct IDXGIResource
{
    int RefCount;
    internal int SharedHandle;

    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
    public int GetSharedHandle(void** pSharedHandle) { *pSharedHandle = (void*)SharedHandle; return D3D11.S_OK; }
}

public unsafe struct IDXGIDevice
{
    int RefCount;

    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
    public int GetAdapter(IDXGIAdapter** pAdapter) { *pAdapter = Com.New<IDXGIAdapter>(); return D3D11.S_OK; }
}

public unsafe struct IDXGIAdapter
{
    int RefCount;

    public uint Release() { fixed (void* p = &this) return Com.Release(p); }

    public int GetDesc(DXGI_ADAPTER_DESC* pDesc)
    {
        string name = "Memory adapter (stand-in)";
        for (int i = 0; i < name.Length; i++)
            pDesc->Description[i] = name[i];
        pDesc->Description[name.Length] = '\0';
        return D3D11.S_OK;
    }
}

public unsafe struct ID3D11VideoDevice
{
    int RefCount;

    public uint Release() { fixed (void* p = &this) return Com.Release(p); }

    public int CreateVideoProcessorEnumerator(D3D11_VIDEO_PROCESSOR_CONTENT_DESC* pDesc, ID3D11VideoProcessorEnumerator** ppEnum)
    {
        if (pDesc->InputWidth == 0 || pDesc->InputHeight == 0)
            return D3D11.E_INVALIDARG;
        *ppEnum = Com.New<ID3D11VideoProcessorEnumerator>();
        return D3D11.S_OK;
    }

    public int CreateVideoProcessor(ID3D11VideoProcessorEnumerator* pEnum, uint RateConversionIndex, ID3D11VideoProcessor** ppVideoProcessor)
    {
        *ppVideoProcessor = Com.New<ID3D11VideoProcessor>();
        return D3D11.S_OK;
    }
}

public unsafe struct ID3D11VideoContext
{
    int RefCount;
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
}

public unsafe struct ID3D11VideoProcessorEnumerator
{
    int RefCount;
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
}

public unsafe struct ID3D11VideoProcessor
{
    int RefCount;
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
}

public unsafe struct IDXGISwapChain1
{
    int RefCount;
    public uint Release() { fixed (void* p = &this) return Com.Release(p); }
}
