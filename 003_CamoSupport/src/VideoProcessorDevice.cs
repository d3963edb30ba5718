/*
 * Wraps a Direct3D 11 video processor built on a caller's device and context, together with a
 * shared BGRA render-target texture the same size as the input. The constructor adds its own
 * references to the device and context, queries the video interfaces, creates an enumerator from a
 * content description and a processor from that enumerator, then creates the texture and reads its
 * shared handle. Any failure there releases whatever was already gathered and rethrows. Destroy is
 * the one teardown path for both the finalizer and Dispose; it releases in reverse order of
 * creation and nulls each pointer, so repeat calls do nothing.
 */
using System;
using System.Runtime.ExceptionServices;

namespace CamoSupport
{
    public unsafe partial class VideoProcessorDevice : IDisposable
    {
        /// <summary>
        /// The constructor sets these to the input size, so output and input dimensions always
        /// match and the processor is set up without scaling.
        /// </summary>
        int Width;
        int Height;

        /// <summary>
        /// The output texture (BGRA) width
        /// </summary>
        public int OutputWidth
        {
            get
            {
                return Width;
            }
        }

        /// <summary>
        /// The output texture (BGRA) height
        /// </summary>
        public int OutputHeight
        {
            get
            {
                return Height;
            }
        }

        ID3D11Device* Device = null;
        ID3D11DeviceContext* DeviceContext = null;
        ID3D11VideoDevice* VideoDevice = null;
        ID3D11VideoContext* VideoContext = null;
        /// <summary>
        /// Each of these always equals the matching output value here; they are kept as separate
        /// fields when filling the content description.
        /// </summary>
        int InputWidth;
        int InputHeight;
        ID3D11VideoProcessorEnumerator* Enumerator = null;
        ID3D11VideoProcessor* VideoProcessor = null;

        ID3D11Texture2D* OutputTexture = null;
        void* OutputTextureHandle = null;
        /// <summary>
        /// The output texture (BGRA); contains the debayered result
        /// </summary>
        public int SharedSurfaceHandle
        {
            get
            {
                // Narrows the native handle to 32 bits; any high bits of a 64-bit value are
                // dropped.
                return (int)this.OutputTextureHandle;
            }
        }

        bool DidInitializeSwapChain = false;

        /// <summary>
        /// Build the video processor for a width x height input on the given device, with a shared
        /// BGRA output texture of the same size
        /// </summary>
        internal VideoProcessorDevice(ID3D11Device* device, ID3D11DeviceContext* deviceContext, int width, int height)
        {
            Device = device;
            DeviceContext = deviceContext;
            // Destroy releases Device and DeviceContext, so these extra references keep the
            // creator's own references intact when this object is torn down.
            Device->AddRef();
            DeviceContext->AddRef();
            InputWidth = Width = width;
            InputHeight = Height = height;
            // If any Check throws partway through, the catch block's Destroy releases only the
            // pointers already stored, because the rest are still null.
            try
            {
                ID3D11VideoDevice* videoDevice;
                Check(Device->QueryInterface(&videoDevice), "Could not get the video device");
                VideoDevice = videoDevice;
                ID3D11VideoContext* videoContext;
                Check(DeviceContext->QueryInterface(&videoContext), "Could not get the video context");
                VideoContext = videoContext;

                D3D11_VIDEO_PROCESSOR_CONTENT_DESC contentDesc;
                contentDesc.InputWidth = (uint)InputWidth;
                contentDesc.InputHeight = (uint)InputHeight;
                contentDesc.OutputWidth = (uint)Width;
                contentDesc.OutputHeight = (uint)Height;
                ID3D11VideoProcessorEnumerator* enumerator;
                Check(VideoDevice->CreateVideoProcessorEnumerator(&contentDesc, &enumerator), "Could not create the video processor enumerator");
                Enumerator = enumerator;
                ID3D11VideoProcessor* videoProcessor;
                // Index 0 selects the first rate-conversion capability that the enumerator
                // reports.
                Check(VideoDevice->CreateVideoProcessor(Enumerator, 0, &videoProcessor), "Could not create the video processor");
                VideoProcessor = videoProcessor;

                D3D11_TEXTURE2D_DESC textureDesc = new D3D11_TEXTURE2D_DESC();
                textureDesc.Width = (uint)Width;
                textureDesc.Height = (uint)Height;
                textureDesc.Format = DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM;
                textureDesc.Usage = D3D11.D3D11_USAGE_DEFAULT;
                textureDesc.BindFlags = D3D11.D3D11_BIND_RENDER_TARGET;
                // The shared flag is what allows GetSharedHandle below to succeed for this
                // texture.
                textureDesc.MiscFlags = D3D11.D3D11_RESOURCE_MISC_SHARED;
                ID3D11Texture2D* outputTexture;
                Check(Device->CreateTexture2D(&textureDesc, null, &outputTexture), "Could not create the output texture");
                OutputTexture = outputTexture;
                IDXGIResource* resource;
                Check(OutputTexture->QueryInterface(&resource), "Could not get the output texture's resource");
                void* handle;
                // The resource is released before the result is checked, so a failing call does
                // not leak the interface.
                int hr = resource->GetSharedHandle(&handle);
                resource->Release();
                Check(hr, "Could not get the output texture's shared handle");
                OutputTextureHandle = handle;
            }
            catch
            {
                Destroy();
                throw;
            }
        }

        /// <summary>
        /// A negative HRESULT means failure; for example, E_INVALIDARG (0x80070057) read as an int
        /// is negative, so it throws with the system exception from GetExceptionForHR as the inner
        /// exception.
        /// </summary>
        static void Check(int hr, string message)
        {
            if (hr < 0)
            {
                throw new VideoException(message, System.Runtime.InteropServices.Marshal.GetExceptionForHR(hr));
            }
        }

        private void Destroy()
        {
            // The handle belongs to the texture and is only cleared here, so SharedSurfaceHandle
            // returns 0 after teardown.
            OutputTextureHandle = null;
            if (OutputTexture != null) { OutputTexture->Release(); OutputTexture = null; }
            if (VideoProcessor != null) { VideoProcessor->Release(); VideoProcessor = null; }
            if (Enumerator != null) { Enumerator->Release(); Enumerator = null; }
            if (VideoContext != null) { VideoContext->Release(); VideoContext = null; }
            if (VideoDevice != null) { VideoDevice->Release(); VideoDevice = null; }
            if (DeviceContext != null) { DeviceContext->Release(); DeviceContext = null; }
            if (Device != null) { Device->Release(); Device = null; }
        }

        // Destructor
        ~VideoProcessorDevice()
        {
            // Only this object's own references are released here, so the caller's VideoDevice
            // keeps its own device and context.
            Destroy();
        }

        [HandleProcessCorruptedStateExceptions]
        /// <summary>
        /// Dispose the resources
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Both branches run the same Destroy, so cleanup does not depend on whether the call
            // came from Dispose or the finalizer.
            if (disposing)
            {
                Destroy();
            }
            else
            {
                this.Destroy();
            }
        }

        /// <summary>
        /// Proper way to manually call dispose logic 
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
    }
}
