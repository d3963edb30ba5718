/*
 * Forwards each media-type, buffer-size, sample-fill, capability, latency and allocator call of a
 * DirectShow source pin to the CamoFilter it was built with. The pin itself keeps no state but
 * that filter reference. SetMediaType is the only call that adds a step of its own.
 */
using System.Runtime.InteropServices;

namespace Camo {
    /// <summary>
    /// The filter's capture pin: hands each of the pin's calls to the filter.
    /// </summary>
    [ComVisible(false)]
    public class CamoStream : DirectShow.BaseClasses.SourceStream, DirectShow.IAMStreamConfig, DirectShow.IAMLatency, DirectShow.IAMBufferNegotiation {
        private readonly CamoFilter m_Filter;

        /// <summary>
        /// The same filter is passed to the base constructor as owner and kept here, so the pin can
        /// reach CamoFilter's own methods.
        /// </summary>
        public CamoStream(string name, CamoFilter filter) : base(name, filter) {
            m_Filter = filter;
        }

        public override int CheckMediaType(DirectShow.AMMediaType pmt) {
            return m_Filter.CheckMediaType(pmt);
        }

        public override int SetMediaType(DirectShow.AMMediaType pmt) {
            // The base class handles the type first. A negative HRESULT from it is returned at
            // once, so the filter is only told about types the base accepted.
            int hr = base.SetMediaType(pmt);
            return hr < 0 ? hr : m_Filter.SetMediaType(pmt);
        }

        public override int GetMediaType(int iPosition, ref DirectShow.AMMediaType pMediaType) {
            return m_Filter.GetMediaType(iPosition, ref pMediaType);
        }

        public override int DecideBufferSize(ref DirectShow.IMemAllocatorImpl pAlloc, ref DirectShow.AllocatorProperties prop) {
            return m_Filter.DecideBufferSize(ref pAlloc, ref prop);
        }

        public override int FillBuffer(ref DirectShow.IMediaSampleImpl pSample) {
            return m_Filter.FillBuffer(ref pSample);
        }

        public int GetNumberOfCapabilities(out int iCount, out int iSize) {
            return m_Filter.GetNumberOfCapabilities(out iCount, out iSize);
        }

        public int GetStreamCaps(int iIndex, out DirectShow.AMMediaType ppmt, out DirectShow.VideoStreamConfigCaps _caps) {
            return m_Filter.GetStreamCaps(iIndex, out ppmt, out _caps);
        }

        public int GetLatency(out long prtLatency) {
            return m_Filter.GetLatency(out prtLatency);
        }

        public int SuggestAllocatorProperties(DirectShow.AllocatorProperties pprop) {
            return m_Filter.SuggestAllocatorProperties(pprop);
        }

        public int GetAllocatorProperties(DirectShow.AllocatorProperties pprop) {
            return m_Filter.GetAllocatorProperties(pprop);
        }
    }
}
