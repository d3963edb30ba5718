using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace CamoSupport
{
    /// <summary>
    /// Exception derived class to throw for audio buffer sink issues.
    /// </summary>
    public class AudioSinkException : Exception
    {
        public AudioSinkException(string message, Exception innerException) : base(message, innerException)
        {

        }
        public AudioSinkException(string message) : base(message)
        {

        }
    }

    /// <summary>
    /// Abstract an audio driver to output with low latency (for sync).
    /// </summary>
    public unsafe partial class AudioSink : IDisposable
    {
        /// <summary>
        /// Native pointers owned by this instance; they are released through Close(), which both
        /// Dispose and the finalizer call.
        /// </summary>
        private KsDriver* _driver = null;
        private KsServicePin* _pin = null;
        private UInt32 _packageSize = 0;
        private byte* _buffer = null;
        private void* _event = null;
        private int _bufferDuration = 0;

        private bool _running = false;
        /// <summary>
        /// Will be true when the sink is running and ready for data.
        /// </summary>
        public bool Running
        {
            get
            {
                return _running;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(void* handle);

        /// <summary>
        /// Stop and release the pin, the driver, the buffer and the event, each once.
        /// </summary>
        private void Close()
        {
            _running = false;
            if (_pin != null) { _pin->Release(); _pin = null; }
            if (_driver != null) { _driver->Release(); _driver = null; }
            if (_buffer != null) { Marshal.FreeHGlobal((IntPtr)_buffer); _buffer = null; }
            if (_event != null) { CloseHandle(_event); _event = null; }
        }

        [DllImport("kernel32.dll")]
        private static extern UInt32 WaitForSingleObject(void* handle, UInt32 milliseconds);

        /// <summary>
        /// Wait for the event to be signaled, ready for more data.
        /// </summary>
        public void WaitForWriteTime()
        {
            // The wait is infinite, so this blocks until the event is signalled; any result other
            // than zero (signalled) is treated as a failure. When not running, it returns at once
            // without waiting.
            if (_running && WaitForSingleObject(_event, UInt32.MaxValue) != 0)
            {
                throw new AudioSinkException("Unexpected result waiting for audio event.");
            }
            // Keeps this object reachable until the native wait returns, so the finalizer cannot
            // close the event while it is still in use.
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Used to release the underlying unsafe resources in case Dispose() wasn't called by the user
        /// </summary>
        ~AudioSink()
        {
            // Runs on the finalizer thread, so Close() must cope with being reached without a
            // prior Dispose and must not rely on other managed objects.
            Dispose(false);
        }

        [HandleProcessCorruptedStateExceptions]
        /// <summary>
        /// Dispose the resources
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Both branches call Close(), so disposing and finalizing release the same native
            // resources.
            if (disposing)
            {
                // Make sure this is already called if possible to clean up the stream back
                Close();
            }
            else
            {
                Close();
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
