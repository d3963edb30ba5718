using System;
using System.Runtime.ExceptionServices;

namespace CamoSupport
{
    public unsafe partial class VideoDevice : IDisposable
    {

        ID3D11Device* Device = null;
        ID3D11DeviceContext* DeviceContext = null;

        /// <summary>
        /// Create the d3d device, its immediate context and read the adapter's description
        /// </summary>
        public VideoDevice()
        {
            ID3D11Device* device;
            ID3D11DeviceContext* context;
            int hr = D3D11.D3D11CreateDevice(null, &device, &context);
            if (hr < 0)
            {
                throw new VideoException("Could not create the D3D11 device", System.Runtime.InteropServices.Marshal.GetExceptionForHR(hr));
            }
            Device = device;
            DeviceContext = context;

            IDXGIDevice* dxgiDevice;
            IDXGIAdapter* adapter;
            DXGI_ADAPTER_DESC desc;
            if (Device->QueryInterface(&dxgiDevice) < 0 || dxgiDevice->GetAdapter(&adapter) < 0)
            {
                Destroy();
                throw new VideoException("Could not get the D3D11 device's adapter");
            }
            adapter->GetDesc(&desc);
            Description = new string(desc.Description);
            adapter->Release();
            dxgiDevice->Release();
        }
        /// <summary>
        /// Get the native d3d device handle so an (unsafe) pointer can be constructed in C#
        /// </summary>
        public IntPtr DeviceHandle
        {
            get
            {
                // Returns the raw pointer without taking a reference; it is only valid while this
                // object has not been destroyed.
                return new IntPtr(this.Device);
            }
        }

        /// <summary>
        /// Get the native d3d device context handle so an (unsafe) pointer can be constructed in C#
        /// </summary>
        public IntPtr DeviceContextHandle
        {
            get
            {
                // Like DeviceHandle, this is the raw pointer with no extra reference held.
                return new IntPtr(this.DeviceContext);
            }
        }

        string Description;
        /// <summary>
        /// Get the D3D device description/identification
        /// </summary>
        public string DeviceDescription
        {
            get
            {
                return this.Description;
            }
        }

        /// <summary>
        /// Construct a video processor from this video device
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public VideoProcessorDevice CreateVideoProcessor(int width, int height)
        {
            // The processor gets this device's raw device and context pointers and builds on them,
            // so this VideoDevice should outlive any processor it creates.
            return new VideoProcessorDevice(Device, DeviceContext, width, height);
        }

        // Destructor
        ~VideoDevice()
        {
            // The finalizer and Dispose both go through Destroy, so it has to handle an
            // already-released device.
            Destroy();
        }

        private void Destroy()
        {
            if (DeviceContext != null)
            {
                DeviceContext->Release();
                DeviceContext = null;
            }
            if (Device != null)
            {
                Device->Release();
                Device = null;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        /// <summary>
        /// Dispose the resources
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                // Make sure the resources ARE destroyed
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
