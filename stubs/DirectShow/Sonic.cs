// Stand-in for the DirectShow .NET helper classes of the Sonic namespace, which no registry
// serves: DirectShow's HRESULT values and the base of a playback graph.
using System;

namespace Sonic
{
    public enum HRESULT : int { }

    public static class COMHelper
    {
        public const HRESULT S_OK = (HRESULT)0;
        public const HRESULT NOERROR = (HRESULT)0;
        public const HRESULT S_FALSE = (HRESULT)1;
        public const HRESULT E_POINTER = unchecked((HRESULT)0x80004003);
        public const HRESULT E_FAIL = unchecked((HRESULT)0x80004005);
        public const HRESULT E_UNEXPECTED = unchecked((HRESULT)0x8000FFFF);
        public const HRESULT E_INVALIDARG = unchecked((HRESULT)0x80070057);
        public const HRESULT VFW_E_INVALIDMEDIATYPE = unchecked((HRESULT)0x80040200);
        public const HRESULT VFW_E_ALREADY_CONNECTED = unchecked((HRESULT)0x80040204);
        public const HRESULT VFW_E_NO_ACCEPTABLE_TYPES = unchecked((HRESULT)0x80040207);
        public const HRESULT VFW_E_INVALID_DIRECTION = unchecked((HRESULT)0x80040208);
        public const HRESULT VFW_E_BUFFER_OVERFLOW = unchecked((HRESULT)0x8004020D);
        public const HRESULT VFW_E_NOT_FOUND = unchecked((HRESULT)0x80040216);
        public const HRESULT VFW_E_TYPE_NOT_ACCEPTED = unchecked((HRESULT)0x8004022A);
        public const HRESULT VFW_S_NO_MORE_ITEMS = (HRESULT)0x00040103;

        public static bool FAILED(HRESULT hr)
        {
            return hr < 0;
        }
    }

    public interface ISourceFileSupport
    {
        string FileName { get; set; }
    }

    /// <summary>A playback graph: Load builds it through OnInitInterfaces, Start runs it.</summary>
    public abstract class DSFilterGraphBase
    {
        protected DirectShow.FilterGraph m_GraphBuilder;

        protected virtual HRESULT OnInitInterfaces()
        {
            return COMHelper.NOERROR;
        }

        public HRESULT Load()
        {
            m_GraphBuilder = new DirectShow.FilterGraph();
            return OnInitInterfaces();
        }

        public HRESULT Start()
        {
            if (m_GraphBuilder == null)
            {
                HRESULT hr = Load();
                if (COMHelper.FAILED(hr))
                    return hr;
            }
            return (HRESULT)m_GraphBuilder.Run();
        }
    }
}
