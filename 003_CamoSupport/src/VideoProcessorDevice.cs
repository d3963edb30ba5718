using System;
using System.Runtime.ExceptionServices;

namespace CamoSupport
{
    public unsafe partial class VideoProcessorDevice : IDisposable
    {
        /// <summary>
        /// Width and Height give the BGRA output size; they are kept separate from InputWidth and
        /// InputHeight.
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
                // Narrows the native handle to 32 bits through long; any high bits of a 64-bit
                // value are dropped.
                return (int)(long)this.OutputTextureHandle;
            }
        }

        bool DidInitializeSwapChain = false;

        // Destructor
        ~VideoProcessorDevice()
        {
            // Also reached from Dispose, so Destroy must tolerate a second call after
            // GC.SuppressFinalize.
            Destroy();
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
                // Both branches run the same Destroy, so the native resources are released either
                // way.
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
