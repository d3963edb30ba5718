// Stand-in for DirectShow's filter base classes and its memory allocator, which don't exist on
// these machines: filters with pins, a source pin's streaming thread that fills samples and
// hands them downstream, and samples in unmanaged memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Sonic;

namespace DirectShow
{
    public interface IAMFilterMiscFlags
    {
        int GetMiscFlags();
    }

    public interface IAMStreamConfig
    {
        int GetNumberOfCapabilities(out int iCount, out int iSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, out VideoStreamConfigCaps _caps);
    }

    public interface IAMLatency
    {
        int GetLatency(out long prtLatency);
    }

    public interface IAMBufferNegotiation
    {
        int SuggestAllocatorProperties(AllocatorProperties pprop);
        int GetAllocatorProperties(AllocatorProperties pprop);
    }

    public class AllocatorProperties
    {
        public int cBuffers;
        public int cbBuffer;
        public int cbAlign;
        public int cbPrefix;
    }

    public class IMediaSampleImpl
    {
        readonly IntPtr m_Buffer;
        readonly int m_Size;
        int m_Actual;

        internal IMediaSampleImpl(int size)
        {
            m_Size = m_Actual = size;
            m_Buffer = Marshal.AllocHGlobal(size);
        }

        ~IMediaSampleImpl()
        {
            Marshal.FreeHGlobal(m_Buffer);
        }

        internal void Reset()
        {
            m_Actual = m_Size;
        }

        public int GetPointer(out IntPtr ppBuffer)
        {
            ppBuffer = m_Buffer;
            return (int)COMHelper.S_OK;
        }

        public int GetSize()
        {
            return m_Size;
        }

        public int GetActualDataLength()
        {
            return m_Actual;
        }

        public int SetActualDataLength(int len)
        {
            if (len < 0 || len > m_Size)
                return (int)COMHelper.VFW_E_BUFFER_OVERFLOW;
            m_Actual = len;
            return (int)COMHelper.S_OK;
        }
    }

    public class IMemAllocatorImpl
    {
        readonly List<IMediaSampleImpl> m_Samples = new List<IMediaSampleImpl>();
        int m_Next;

        public int SetProperties(AllocatorProperties pRequest, AllocatorProperties pActual)
        {
            if (pRequest.cbBuffer <= 0 || pRequest.cBuffers <= 0)
                return (int)COMHelper.E_INVALIDARG;
            m_Samples.Clear();
            for (int i = 0; i < pRequest.cBuffers; i++)
                m_Samples.Add(new IMediaSampleImpl(pRequest.cbBuffer + pRequest.cbPrefix));
            pActual.cBuffers = pRequest.cBuffers;
            pActual.cbBuffer = pRequest.cbBuffer;
            pActual.cbAlign = pRequest.cbAlign;
            pActual.cbPrefix = pRequest.cbPrefix;
            return (int)COMHelper.S_OK;
        }

        /// <summary>Hands out the next sample, its actual data length reset to its whole size.</summary>
        public int GetBuffer(out IMediaSampleImpl ppBuffer)
        {
            // Samples are handed out in turn whether or not their last holder is done with them,
            // with no waiting and no commit check. DirectShow's IMemAllocator::GetBuffer instead
            // blocks until a sample is free and fails with VFW_E_NOT_COMMITTED before Commit.
            ppBuffer = m_Samples[m_Next++ % m_Samples.Count];
            ppBuffer.Reset();
            return (int)COMHelper.S_OK;
        }
    }
}

namespace DirectShow.BaseClasses
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AMovieSetupAttribute : Attribute
    {
        public readonly Merit Merit;
        public readonly Guid Category;

        public AMovieSetupAttribute(Merit merit, string category)
        {
            Merit = merit;
            Category = new Guid(category);
        }
    }

    public abstract class BaseFilter
    {
        protected readonly object m_Lock = new object();
        public readonly string Name;
        public readonly List<BasePin> Pins = new List<BasePin>();
        bool m_PinsInitialized;
        bool m_Active;

        protected BaseFilter(string name)
        {
            Name = name;
        }

        protected void AddPin(BasePin pin)
        {
            Pins.Add(pin);
        }

        protected virtual int OnInitializePins()
        {
            return (int)COMHelper.S_OK;
        }

        /// <summary>Runs OnInitializePins once, before any pin of the filter connects.</summary>
        internal int InitializePins()
        {
            if (m_PinsInitialized)
                return (int)COMHelper.S_OK;
            m_PinsInitialized = true;
            return OnInitializePins();
        }

        public virtual int Pause()
        {
            if (!m_Active)
            {
                m_Active = true;
                foreach (var pin in Pins)
                    (pin as SourceStream)?.Active();
            }
            return (int)COMHelper.S_OK;
        }

        /// <summary>
        /// tStart is ignored in this stub. DirectShow's IMediaFilter::Run takes it as the reference
        /// time that stream times are offset from.
        /// </summary>
        public virtual int Run(long tStart)
        {
            return Pause();
        }

        public virtual int Stop()
        {
            m_Active = false;
            foreach (var pin in Pins)
                (pin as SourceStream)?.Inactive();
            return (int)COMHelper.S_OK;
        }
    }

    public abstract class BaseSourceFilter : BaseFilter
    {
        protected BaseSourceFilter(string name) : base(name)
        {
        }
    }

    public abstract class BasePin
    {
        public readonly string Name;
        public readonly BaseFilter Filter;
        public AMMediaType CurrentMediaType { get; private set; } = new AMMediaType();
        public BasePin ConnectedTo { get; internal set; }

        protected BasePin(string name, BaseFilter filter)
        {
            Name = name;
            Filter = filter;
        }

        public virtual int CheckMediaType(AMMediaType pmt)
        {
            return (int)COMHelper.S_OK;
        }

        /// <summary>Keeps the type as CurrentMediaType.</summary>
        public virtual int SetMediaType(AMMediaType pmt)
        {
            CurrentMediaType = pmt;
            return (int)COMHelper.S_OK;
        }

        public virtual int GetMediaType(int iPosition, ref AMMediaType pMediaType)
        {
            return (int)COMHelper.VFW_S_NO_MORE_ITEMS;
        }
    }

    /// <summary>An input pin: what it is connected to hands it each sample.</summary>
    public abstract class BaseInputPin : BasePin
    {
        protected BaseInputPin(string name, BaseFilter filter) : base(name, filter)
        {
        }

        public abstract int Receive(IMediaSampleImpl pSample);
    }

    /// <summary>A source's output pin: while active, its thread fills samples and delivers them.</summary>
    public abstract class SourceStream : BasePin
    {
        IMemAllocatorImpl m_Allocator;
        Thread m_Thread;
        volatile bool m_Stopping;

        protected SourceStream(string name, BaseSourceFilter filter) : base(name, filter)
        {
        }

        public abstract int DecideBufferSize(ref IMemAllocatorImpl pAlloc, ref AllocatorProperties prop);

        public abstract int FillBuffer(ref IMediaSampleImpl pSample);

        internal int DecideAllocator()
        {
            var allocator = new IMemAllocatorImpl();
            var properties = new AllocatorProperties();
            int hr = DecideBufferSize(ref allocator, ref properties);
            if (hr >= 0)
                m_Allocator = allocator;
            return hr;
        }

        internal void Active()
        {
            if (ConnectedTo == null || m_Thread != null)
                return;
            m_Stopping = false;
            m_Thread = new Thread(ThreadProc) { IsBackground = true, Name = Name };
            m_Thread.Start();
        }

        internal void Inactive()
        {
            if (m_Thread == null)
                return;
            m_Stopping = true;
            m_Thread.Join();
            m_Thread = null;
        }

        void ThreadProc()
        {
            var input = (BaseInputPin)ConnectedTo;
            while (!m_Stopping)
            {
                m_Allocator.GetBuffer(out var sample);
                // Any result other than S_OK just ends the thread and sends nothing downstream.
                // DirectShow's CSourceStream delivers end-of-stream on S_FALSE and reports an
                // error to the graph on failure.
                if (FillBuffer(ref sample) != (int)COMHelper.S_OK)
                    break;
                input.Receive(sample);
            }
        }
    }
}
