/*
 * Owns one device pointer. It hands the pointer out raw, releases it once on Dispose, and then
 * nulls it so that repeated disposal is harmless.
 */
using System;
using System.Runtime.CompilerServices;

namespace msclr._detail
{
    internal partial class DeviceHandle : IDisposable
    {
        private unsafe ID3D11Device* ptr;

        public unsafe DeviceHandle(ID3D11Device* p)
        {
            ptr = p;
        }

        [SpecialName]
        public unsafe ID3D11Device* op_MemberSelection()
        {
            return ptr;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ahl();
            }
        }

        private unsafe void ahl()
        {
            if (ptr != null)
            {
                ptr->Release();
                ptr = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
