/*
 * Owns one device-context pointer. It hands the pointer out raw, calls Release on it once when
 * disposed, and clears it so that later Dispose calls do nothing.
 */
using System;
using System.Runtime.CompilerServices;

namespace msclr._detail
{
    internal partial class DeviceContextHandle : IDisposable
    {
        private unsafe ID3D11DeviceContext* ptr;

        public unsafe DeviceContextHandle(ID3D11DeviceContext* p)
        {
            ptr = p;
        }

        [SpecialName]
        public unsafe ID3D11DeviceContext* op_MemberSelection()
        {
            return ptr;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ahm();
            }
        }

        private unsafe void ahm()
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
