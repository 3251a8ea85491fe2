/*
 * Keeps one trace reference; while DRIState is true each Execute call replaces it with the passed
 * trace, otherwise Execute leaves it unchanged.
 */
namespace Agilent.SA.GPSA
{
	public class DRITraceHandler
	{
		private ISpectrum		m_driTrace;
		private bool			m_driState;

		public DRITraceHandler(ISpectrum trace)
		{
			m_driTrace = trace;
		}

		public void Execute(ISpectrum trace)
		{
			if (m_driState)
			{
				m_driTrace = trace; // the new DRI trace
			}
		}

		public ISpectrum DRITrace
		{
			get
			{
				return m_driTrace;
			}
		}

		public bool DRIState
		{
			get
			{
				return m_driState;
			}
			set
			{
				m_driState = value;
			}
		}
	}
}
