using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace CamoSupport
{
    public unsafe partial class VideoPreview : IDisposable
    {
        public bool Visible;
        readonly Object WindowLock = new Object();
        HWND__* ContainerHandle = null;
        HWND__* PreviewHandle = null;
        IDXGISwapChain1* SwapChain = null;

        public VideoPreview()
        {
        }

        /// <summary>
        /// Get the value of the preview container handle so it may be embedded in a WPF window.
        /// </summary>
        public IntPtr WindowHandle
        {
            get {
                return new IntPtr(this.ContainerHandle);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hwnd, int x, int y, int width, int height, int repaint);

        /// <summary>
        /// Send a move command to the image host window so the contained dxgi swap chain is placed correctly.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void MovePreview(int x, int y, int width, int height)
        {
            IntPtr previewHandle = new IntPtr(this.PreviewHandle);
            // Before the preview window exists, or after it is destroyed, the move is skipped.
            if (previewHandle != IntPtr.Zero)
            {
                // A zero repaint flag leaves redrawing to the swap chain presenting into the
                // window.
                MoveWindow(previewHandle, x, y, width, height, 0);
            }
            // Keeps this object alive until MoveWindow returns, so the finalizer cannot destroy
            // the window during the call.
            GC.KeepAlive(this);
        }


        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);

        /// <summary>
        /// Destroy the preview window.
        /// </summary>
        public void DestroyPreviewWindow() {
            // Shares the lock with other window code so two threads cannot both destroy a handle
            // and leave it dangling.
            lock (this.WindowLock) {
                IntPtr handle = new IntPtr(this.PreviewHandle);
                if (handle != IntPtr.Zero)
                {
                    DestroyWindow(handle);
                    // Clearing the field after destruction makes a repeated call a no-op instead
                    // of destroying a stale handle.
                    PreviewHandle = null;
                }
                // The preview is destroyed before its container, so the child goes first.
                handle = new IntPtr(this.ContainerHandle);
                if (handle != IntPtr.Zero)
                {
                    DestroyWindow(handle);
                    ContainerHandle = null;
                }
            }
            GC.KeepAlive(this);
        }

        ~VideoPreview()
        {
            // The finalizer calls the same teardown as Dispose, so Destroy must be safe to run
            // more than once.
            Destroy();
        }

        private void DestroySwapchain()
        {
            if (SwapChain != null)
            {
                SwapChain->Release();
                SwapChain = null;
            }
        }

        private void Destroy()
        {
            // The swap chain is released before the window it presents into is destroyed.
            DestroySwapchain();
            DestroyPreviewWindow();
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
