// Stand-in for DirectShow's filter graph manager and its sample grabber, which don't exist on
// these machines: the graph connects an output pin to an input pin as DirectShow does and runs
// and stops its filters; it decodes no media, so RenderFile only finds the file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DirectShow.BaseClasses;
using Sonic;

namespace DirectShow
{
    public class FilterGraph
    {
        readonly List<BaseFilter> m_Filters = new List<BaseFilter>();

        public int AddFilter(BaseFilter pFilter, string pName)
        {
            m_Filters.Add(pFilter);
            return pFilter.InitializePins();
        }

        /// <summary>
        /// Offers the output pin's types in turn; the first that both pins accept is set on both,
        /// then the output pin decides its buffers.
        /// </summary>
        public int Connect(BasePin ppinOut, BasePin ppinIn)
        {
            var output = ppinOut as SourceStream;
            var input = ppinIn as BaseInputPin;
            if (output == null || input == null)
                return (int)COMHelper.VFW_E_INVALID_DIRECTION;
            if (output.ConnectedTo != null || input.ConnectedTo != null)
                return (int)COMHelper.VFW_E_ALREADY_CONNECTED;
            output.Filter.InitializePins();
            for (int i = 0; ; i++)
            {
                var mt = new AMMediaType();
                if (output.GetMediaType(i, ref mt) != (int)COMHelper.S_OK)
                    return (int)COMHelper.VFW_E_NO_ACCEPTABLE_TYPES;
                if (output.CheckMediaType(mt) == (int)COMHelper.S_OK && input.CheckMediaType(mt) == (int)COMHelper.S_OK)
                {
                    output.SetMediaType(mt);
                    input.SetMediaType(mt);
                    output.ConnectedTo = input;
                    input.ConnectedTo = output;
                    return output.DecideAllocator();
                }
                mt.Free();
            }
        }

        public int RenderFile(string lpcwstrFile, string lpcwstrPlayList)
        {
            return File.Exists(lpcwstrFile) ? (int)COMHelper.S_OK : (int)COMHelper.VFW_E_NOT_FOUND;
        }

        public int Run()
        {
            foreach (var filter in m_Filters)
                filter.Run(0);
            return (int)COMHelper.S_OK;
        }

        public int Stop()
        {
            foreach (var filter in m_Filters)
                filter.Stop();
            return (int)COMHelper.S_OK;
        }
    }

    public interface ISampleGrabberCB
    {
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    /// <summary>A renderer that accepts any type and hands each sample's data to its callback.</summary>
    public class SampleGrabber : BaseFilter
    {
        ISampleGrabberCB m_Callback;
        readonly Stopwatch m_Clock = new Stopwatch();

        public SampleGrabber() : base("SampleGrabber")
        {
            AddPin(new InputPin(this));
        }

        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            m_Callback = pCallback;
            return (int)COMHelper.S_OK;
        }

        public override int Run(long tStart)
        {
            m_Clock.Restart();
            return base.Run(tStart);
        }

        class InputPin : BaseInputPin
        {
            readonly SampleGrabber m_Grabber;

            public InputPin(SampleGrabber grabber) : base("Input", grabber)
            {
                m_Grabber = grabber;
            }

            public override int Receive(IMediaSampleImpl pSample)
            {
                pSample.GetPointer(out var buffer);
                return m_Grabber.m_Callback?.BufferCB(m_Grabber.m_Clock.Elapsed.TotalSeconds, buffer, pSample.GetActualDataLength())
                    ?? (int)COMHelper.S_OK;
            }
        }
    }
}
