/*
 * Copies frames from a shared Direct3D 11 texture into a caller's buffer as tightly packed 3-byte
 * pixels. The constructor creates a device and context, each wrapped in a handle object. CopyFrame
 * opens the shared texture and a CPU-readable staging twin the first time it sees a handle, then
 * reuses both while the same handle keeps arriving. Each frame is copied to the staging texture,
 * mapped and repacked row by row. Dispose releases the staging texture, the shared texture, the
 * context and then the device.
 */
using System;
using System.Runtime.InteropServices;

namespace CamoFilterSupport
{
    /// <summary>
    /// CopyFrame reports every failure as this type, carrying the HRESULT's exception as the inner
    /// exception where there is one.
    /// </summary>
    public class FilterSupportException : Exception
    {
        public FilterSupportException(string message, Exception innerException) : base(message, innerException) { }
        public FilterSupportException(string message) : base(message) { }
    }

    public class FilterSupport : IDisposable
    {
        // Variables

        unsafe void* CurrentHandle = null;
        Int32 AdapterIDHighPart;
        UInt32 AdapterIDLowPart;

        private readonly msclr._detail.DeviceHandle Device;
        private readonly msclr._detail.DeviceContextHandle DeviceContext;
        /// <summary>
        /// Holds the texture opened from the cached handle; CurrentMemorySurface holds its staging
        /// copy with the same size and format.
        /// </summary>
        private readonly msclr._detail.TextureHandle CurrentSurface;
        private readonly msclr._detail.TextureHandle CurrentMemorySurface;

        /// <summary>
        /// Creates the device and its context that the shared textures are opened on.
        /// </summary>
        public unsafe FilterSupport()
        {
            ID3D11Device* device;
            ID3D11DeviceContext* context;
            int hr = D3D11.D3D11CreateDevice(null, &device, &context);
            // A negative HRESULT means failure, and no handle objects have been built yet, so
            // there is nothing to release.
            if (hr < 0)
            {
                throw new FilterSupportException("Could not create the D3D11 device", Marshal.GetExceptionForHR(hr));
            }
            Device = new msclr._detail.DeviceHandle(device);
            DeviceContext = new msclr._detail.DeviceContextHandle(context);
            // Both texture handles start empty and are filled by the first CopyFrame call.
            CurrentSurface = new msclr._detail.TextureHandle(null);
            CurrentMemorySurface = new msclr._detail.TextureHandle(null);
        }

        /// <summary>
        /// Only negative HRESULTs throw, so success codes such as S_FALSE pass.
        /// </summary>
        static void Check(int hr, string message)
        {
            if (hr < 0)
            {
                throw new FilterSupportException(message, Marshal.GetExceptionForHR(hr));
            }
        }

        /// <summary>
        /// Copies the shared BGRA texture behind sharedHandle into destination as width*height BGR
        /// pixels (RGB24), rows bottom-up when flip is true; returns the bytes written.
        /// </summary>
        public unsafe int CopyFrame(IntPtr sharedHandle, IntPtr destination, int width, int height, bool flip)
        {
            try
            {
                ID3D11Device* device = Device.op_MemberSelection();
                ID3D11DeviceContext* context = DeviceContext.op_MemberSelection();
                // CurrentHandle starts null, so the first real handle always opens the textures,
                // and a repeated handle reuses them without reopening.
                if (sharedHandle.ToPointer() != CurrentHandle)
                {
                    ID3D11Texture2D* surface;
                    Check(device->OpenSharedResource(sharedHandle.ToPointer(), &surface), "Could not open the shared surface");
                    CurrentSurface.Reset(surface);
                    D3D11_TEXTURE2D_DESC desc;
                    surface->GetDesc(&desc);
                    // Keeps the shared texture's width, height and format so CopyResource accepts
                    // the pair, but makes the copy a staging texture that the CPU can map for
                    // reading.
                    desc.Usage = D3D11.D3D11_USAGE_STAGING;
                    desc.BindFlags = 0;
                    desc.CPUAccessFlags = D3D11.D3D11_CPU_ACCESS_READ;
                    desc.MiscFlags = 0;
                    ID3D11Texture2D* memorySurface;
                    Check(device->CreateTexture2D(&desc, null, &memorySurface), "Could not create the memory surface");
                    CurrentMemorySurface.Reset(memorySurface);
                    // This is set only after both textures are created, so a failure earlier
                    // leaves the old handle cached and the next call tries to open again.
                    CurrentHandle = sharedHandle.ToPointer();
                }

                ID3D11Texture2D* memory = CurrentMemorySurface.op_MemberSelection();
                D3D11_TEXTURE2D_DESC size;
                memory->GetDesc(&size);
                // A larger surface is accepted, and only its top-left width by height region is
                // copied.
                if (size.Width < width || size.Height < height)
                {
                    throw new FilterSupportException($"The shared surface is {size.Width}x{size.Height}, smaller than {width}x{height}");
                }
                context->CopyResource(memory, CurrentSurface.op_MemberSelection());
                D3D11_MAPPED_SUBRESOURCE mapped;
                Check(context->Map(memory, 0, D3D11.D3D11_MAP_READ, 0, &mapped), "Could not map the memory surface");
                for (int y = 0; y < height; y++)
                {
                    // Source rows advance by RowPitch because mapped rows can be padded past
                    // Width*4, while destination rows are packed at width*3; for example, width
                    // 640 gives 1920-byte target rows, and with flip and height 480, row 0 lands
                    // in row 479.
                    byte* source = (byte*)mapped.pData + y * mapped.RowPitch;
                    byte* target = (byte*)destination + (flip ? height - 1 - y : y) * width * 3;
                    for (int x = 0; x < width; x++)
                    {
                        // Keeps the first three bytes of each 4-byte source pixel and drops the
                        // fourth.
                        target[x * 3] = source[x * 4];
                        target[x * 3 + 1] = source[x * 4 + 1];
                        target[x * 3 + 2] = source[x * 4 + 2];
                    }
                }
                context->Unmap(memory, 0);
                // For example, 640x480 returns 921600.
                return width * height * 3;
            }
            catch (FilterSupportException)
            {
                // Exceptions that are already wrapped pass through unchanged instead of being
                // wrapped twice.
                throw;
            }
            catch (Exception e)
            {
                throw new FilterSupportException("Could not copy the frame", e);
            }
        }

        public void Reserved()
        { 
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool notFromFinalizer)
        {
            if (notFromFinalizer)
            {
                    // The nested finally blocks make sure each later handle is disposed even if an
                    // earlier Dispose throws, releasing the textures before the context and the
                    // device.
                    try
                    {
                        CurrentMemorySurface.Dispose();
                    }
                    finally
                    {
                        try
                        {
                            CurrentSurface.Dispose();
                        }
                        finally
                        {
                            try
                            {
                                DeviceContext.Dispose();
                            }
                            finally
                            {
                                Device.Dispose();
                            }
                        }
                    }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
