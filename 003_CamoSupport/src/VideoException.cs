using System;

namespace CamoSupport
{
    /// <summary>
    /// Exception derived class to throw for video device issues.
    /// </summary>
    public class VideoException : Exception
    {
        /// <summary>
        /// Wraps a lower-level failure, keeping the original as the inner exception.
        /// </summary>
        public VideoException(string message, Exception innerException) : base(message, innerException)
        {

        }
        public VideoException(string message) : base(message)
        {

        }
    }
}
