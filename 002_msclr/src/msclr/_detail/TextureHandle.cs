using System;
using System.Runtime.CompilerServices;

namespace msclr._detail
{
    internal partial class TextureHandle : IDisposable
    {
        private unsafe ID3D11Texture2D* ptr;

        /// <summary>
        /// Keeps the texture pointer exactly as passed, null included.
        /// </summary>
        public unsafe TextureHandle(ID3D11Texture2D* p)
        {
            ptr = p;
        }

        [SpecialName]
        public unsafe ID3D11Texture2D* op_MemberSelection()
        {
            return ptr;
        }

        /// <summary>
        /// Releases the texture held so far and keeps the one passed instead.
        /// </summary>
        public unsafe void Reset(ID3D11Texture2D* p)
        {
            Release();
            ptr = p;
        }

        private unsafe void Release()
        {
            if (ptr != null)
            {
                ptr->Release();
                ptr = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Release work runs only on explicit disposal; false leaves the pointer untouched.
            if (disposing)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
