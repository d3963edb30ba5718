using System;
using msclr;
using System.Runtime.InteropServices;

namespace CamoFilterSupport
{
    /// <summary>
    /// Error type of the filter; the two-argument constructor keeps the underlying failure as
    /// InnerException.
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

        private readonly msclr.com.aw Device;
        private readonly msclr.com.ax DeviceContext;
        private readonly msclr.com.ay CurrentSurface;
        private readonly msclr.com.ay CurrentMemorySurface;

        public void Reserved()
        { 
        }

        /// <summary>
        /// Lets this method's handlers also see corrupted-state exceptions such as access
        /// violations.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool notFromFinalizer)
        {
            // With false nothing is released here.
            if (notFromFinalizer)
            {
                    // Nested finally blocks make each later release run even if an earlier one
                    // throws; the device goes last, after the context and both surfaces.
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
                                try
                                {
                                    Device.Dispose();
                                }
                                finally
                                {
                                }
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
    };
};
