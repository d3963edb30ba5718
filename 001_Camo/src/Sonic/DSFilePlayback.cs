/*
 * Plays a file through a filter graph. The Open overloads store the file name and then either
 * start or only load the graph, and OnInitInterfaces renders the stored file once the graph
 * builder exists.
 */
using System.Runtime.InteropServices;

namespace Sonic
{
	[ComVisible (false)]
	public class DSFilePlayback : DSFilterGraphBase, ISourceFileSupport
	{
		public string FileName
		{
			get
			{ 
				return m_sFileName;
			}
			set
			{
				Open(value);
			}
		}

		public HRESULT Open()
		{
			return Open(true);
		}

		public HRESULT Open (bool bStart)
		{
			return Open(m_sFileName, bStart);
		}

		public HRESULT Open(string sFileName)
		{
			return Open (sFileName, true);
		}

		public virtual HRESULT Open(string sFileName, bool bStart) 
		{
			// A null or empty name returns E_POINTER and keeps the previous file name.
			if (sFileName != null && sFileName != "")
			{
				m_sFileName = sFileName;
				if (bStart)
					return Start();
				else
					return Load();
			}
			else
				return COMHelper.E_POINTER;
		}

		protected string m_sFileName = "";

		protected override HRESULT OnInitInterfaces ()
		{
			// This method assumes that the graph builder is in place.
			int hr = m_GraphBuilder.RenderFile (m_sFileName, null);

			// A negative HRESULT signals failure and is raised as an exception, so only success
			// codes are returned.
			if (hr < 0)
				Marshal.ThrowExceptionForHR (hr);

			return (HRESULT)hr;
		}
	}
}
