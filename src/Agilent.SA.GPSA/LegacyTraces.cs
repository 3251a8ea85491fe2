/*
 * Runs legacy-style trace math and trace commands over the first three user traces, which the code
 * treats as A, B and C (indices 0, 1 and 2). Setup binds each user trace to a source spectrum.
 * Each Execute call then works only on the points that became valid since the previous call: it
 * applies the selected math mode in place, transforms each updating trace, and optionally floors
 * and clips the results. When every point is valid it raises sweep complete. Public commands add,
 * subtract, copy or swap whole traces, and two helpers convert between levels and a display-unit
 * scale built from reference level and scale per division.
 */
using System;
using Agilent.SA.RathMath;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
	#region Legacy Trace Types
	public class LegacyUserTraceHandler: UserTraceHandler, ILegacyUserTraces
	{
		/// <summary>
		/// Display line level: added by the A−B+DL math and subtracted by ExecuteBminusDL.
		/// </summary>
		private double m_DisplayLineLevel;
		/// <summary>
		/// Floor used by ThresholdTrace; read only when m_EnableTraceThreshold is set.
		/// </summary>
		private double m_TraceThreshold;
		/// <summary>
		/// Reference level subtracted in ExecuteNormalize.
		/// </summary>
		private double m_normRefLevel;
		/// <summary>
		/// Reference position added back in ExecuteNormalize.
		/// </summary>
		private double m_normRefPos;

		/// <summary>
		/// Checked once per Execute, after all traces are transformed.
		/// </summary>
		private bool m_EnableTraceClipping;
		private bool m_EnableTraceThreshold;

		/// <summary>
		/// Selected math mode; NORM means Execute runs no math.
		/// </summary>
		private LegacyTraceMathMode m_CurrentMathMode;
		/// <summary>
		/// LOG makes the math work on the stored values directly; otherwise each value x is turned
		/// into an amplitude 10^(x/20), combined, then turned back with 20·log10.
		/// </summary>
		private ScaleType m_scaleType;

		/// <summary>
		/// One entry per user trace, each set to RMS by the constructor.
		/// </summary>
		private LegacyTraceAverageMode[] m_AverageModes;

		/// <summary>
		/// Characters 2 to 5 of this value's enum name are parsed as an integer that picks the math
		/// branch; int.Parse throws if they are not digits.
		/// </summary>
		private LegacyEmulationMode m_emulatedModel;
		/// <summary>
		/// With m_RefLvl, defines the display-unit scale of the _6668 helpers and the levels built
		/// by UpdatePeakSearchTrace.
		/// </summary>
		private double m_ScalePerDiv;
		private double m_RefLvl;

		/// <summary>
		/// Start frequency and span are read only by the UpdatePeakSearchTrace overload that maps
		/// frequencies to levels.
		/// </summary>
		private double m_startFrequency;
		private double m_span;

		public LegacyUserTraceHandler(int numUserTraces, ISpectrum[] source) : base(numUserTraces, source, null, null)
		{
			// Averaging modes are sized to the user trace count, and every entry starts as RMS.
			m_AverageModes = new LegacyTraceAverageMode[numUserTraces];
			for (int i = 0;i < m_AverageModes.Length; i++)
			{
				m_AverageModes[i] = LegacyTraceAverageMode.RMS;
			}
		}

		#region UserTraceHandler Subclass

		public override void Setup(ISpectrum[] srcTraces)
		{
			m_sourceTraces = srcTraces;
			// srcTraces must hold at least one spectrum; its point count becomes the length of
			// every user trace result.
			int srcNumPoints = m_sourceTraces[0].NumPoints;
			// Resetting the progress to zero makes the next Execute start from point 0.
			m_prevNumValidPoints[0] = 0;

			for (int i = 0; i < m_numUserTraces; i++)
			{
				// Clamps the mapping, so a user trace mapped past the end of the supplied array
				// binds to the last source.
				int mapIndex = Math.Min(m_uiToEngineMap[i], m_sourceTraces.Length - 1);
				m_userTraces[i].SourceTrace = m_sourceTraces[mapIndex];

				// Results are resized and reloaded only when their length differs, so traces of
				// matching length keep their held data.
				if (m_userTraces[i].Result.NumPoints != srcNumPoints)
				{
					m_userTraces[i].Result.Resize(srcNumPoints);
					m_userTraces[i].Load(m_sourceTraces[mapIndex]);
				}
			}
		}			

		public override void Execute()
		{
			// Progress is taken from source 0 only. Together with the stored previous count, it
			// bounds the new points to process.
			int endPos = m_sourceTraces[0].NumValidPoints;
			// Passed to the transforms as the sample count K.
			int Nsamps = m_currentCount + 1;

			// Math runs before the transforms. For an updating A, it writes into A's source data,
			// so the transform that follows picks up the math result.
			PerformMathTransformers(m_prevNumValidPoints[0], endPos);

			for (int i = 0; i < m_numUserTraces; i++)
			{
				if(m_userTraces[i].Update)
				{
					ExecuteTraceTransform(m_userTraces[i],
						endPos, m_prevNumValidPoints[0], Nsamps);

					// Thresholding runs after the transform, on the whole result of that trace.
					if (m_EnableTraceThreshold)
					{
						ThresholdTrace(m_userTraces[i]);
					}
				}
			}
			if (m_EnableTraceClipping)
				ClipTraces();

			// Stores progress so the next call continues from here. For example, valid counts of
			// 200 and then 500 process points 0–199 and then 200–499.
			m_prevNumValidPoints[0] = endPos;

			// Sweep complete fires only when the valid count reaches the full point count.
			if (m_prevNumValidPoints[0] == m_sourceTraces[0].NumPoints)
				OnSweepComplete();
		}

		private void ExecuteTraceTransform(UserTrace trace,
			int validPoints, int prevValidPoints, int K)
		{
			// Hold modes first copy metadata from the source and use a fixed count of 2. Other
			// modes pass K. The range covers only the new points and is empty when none arrived.
			if ((trace.Mode==TraceTypes.Maxhold) || (trace.Mode==TraceTypes.Minhold))
			{
				CopyTraceMetaData(trace.Result, trace.SourceTrace);
				trace.Transform(prevValidPoints,
					validPoints - prevValidPoints, 2, m_yAdjustDb, false);
			}
			else
			{
				trace.Transform(prevValidPoints,
					validPoints - prevValidPoints, K, m_yAdjustDb, false);
			}
		}

		private void PerformMathTransformers(int startPos, int endPos)
		{
			// Passes forceTraceUpdate=false, so none of the math runs while trace A is not
			// updating.
			if (m_CurrentMathMode != LegacyTraceMathMode.NORM)
			{
				if (m_CurrentMathMode == LegacyTraceMathMode.AminusB)
					ExecuteAminusB(startPos, endPos,false);
				else if (m_CurrentMathMode == LegacyTraceMathMode.AminusB_DL)
					ExecuteAminusBplusDL(startPos, endPos,false);
				else if (m_CurrentMathMode == LegacyTraceMathMode.Normalize)
					ExecuteNormalize(startPos, endPos,false);
			}
		}

		private void CopyTraceMetaData(ISpectrum target, ISpectrum image)
		{
			// Copies metadata, frequency range, sweep time, valid count and frequency log type
			// from image onto target.
			target.MetaData = image.MetaData;
			target.SetStartStop(image.StartFreq, image.StopFreq);
			target.SweepTime = image.SweepTime;
			target.NumValidPoints = image.NumValidPoints;
			target.FreqLogType = image.FreqLogType;
		}

		private void ClipTraces()
		{
			// Every updating trace is clipped over all of its points, not only the new range.
			foreach (UserTrace trace in m_userTraces)
			{
				if (trace.Update)
				{
					ISpectrum traceData = trace.Result;
					for (int i=0;i<traceData.NumPoints;++i)
					{
						// yVal is read once, so both bounds are compared with the original value.
						double yVal = traceData.Y[i];
						if (yVal > trace.MaxTraceValue)
							traceData.Y[i] = trace.MaxTraceValue;
						if (yVal < trace.MinTraceValue) 
							traceData.Y[i] = trace.MinTraceValue;
					}
				}
			}
		}

		private void ThresholdTrace(UserTrace trace)
		{
			ISpectrum traceData = trace.Result;
			for (int i=0;i<traceData.NumPoints;++i)
			{
				double yVal = traceData.Y[i];
				// Raises any value below the threshold to the threshold. For example, with a
				// threshold of −90, a value of −100 becomes −90.
				if (yVal < m_TraceThreshold)
					traceData.Y[i] = m_TraceThreshold;
			}
		}
		#endregion
	
		#region LegacyUserTraceMath Subclass

		private void ExecuteAminusB(int startPos, int endPos,bool forceTraceUpdate)
		{
			UserTrace trace1 = m_userTraces[0];
			UserTrace trace2 = m_userTraces[1];
			// Without force, nothing happens unless A is updating.
			if (forceTraceUpdate == false && trace1.Update == false)
				return;

			double[] Adata;
			// An updating trace supplies its incoming source data. A non-updating one supplies its
			// stored result. Either way the difference is written into A's array.
			if (m_userTraces[0].Update == true)
				Adata = trace1.SourceTrace.Y;
			else
				Adata = trace1.Result.Y;
			double[] Bdata;
			if (m_userTraces[1].Update == true)
				Bdata = trace2.SourceTrace.Y;
			else
				Bdata = trace2.Result.Y;

			// Parsed anew on each call.
			int modelnumber = int.Parse(m_emulatedModel.ToString().Substring(2, 4));
			if (modelnumber <= 8565)
			{
				if (m_scaleType == ScaleType.LOG)
				{
					// LOG
					for (int i = startPos; i < endPos; ++i)
					{
						// In dB terms, A = A − B.
						Adata[i] = Adata[i] - Bdata[i];
					}
				}
				else
				{
					// LIN
					for (int i = startPos; i < endPos; ++i)
					{
						// Linear subtraction. For example, A = −20 dB (0.1) and B ≈ −26.02 dB
						// (0.05) give 0.05, about −26.02 dB. A result that is not positive becomes
						// A's MinTraceValue.
						double Avalue = Math.Pow(10, Adata[i] / 20);
						double Bvalue = Math.Pow(10, Bdata[i] / 20);
						if (Avalue - Bvalue > 0.0)
							Adata[i] = Math.Log10(Avalue - Bvalue) * 20;
						else 
							Adata[i] = trace1.MinTraceValue;
					}
				}
			}
			else
			{
				if (m_scaleType == ScaleType.LOG)
				{
					for (int i = startPos; i < endPos; ++i)
					{
						// Subtracts in display units, floors at 0, then converts back. For
						// example, with ref 0 and 10 per division, −20 → 800 and −50 → 500; the
						// difference 300 becomes −70.
						double Avalue = trans2DisplayUnit_6668(Adata[i]); 
						double Bvalue = trans2DisplayUnit_6668(Bdata[i]);

						double value = Avalue - Bvalue;
						if (value < 0.0)
							value = 0;
						Adata[i] = trans2AUnit_6668(value);
					}
				}
				else
				{
					for (int i = startPos; i < endPos; ++i)
					{
						double Avalue = Math.Pow(10, Adata[i] / 20);
						double Bvalue = Math.Pow(10, Bdata[i] / 20);
						if (Avalue - Bvalue > 0.0)
							Adata[i] = Math.Log10(Avalue - Bvalue) * 20;
						else 
							Adata[i] = trace1.MinTraceValue;
					}
				}
			}
		}
	
		private void ExecuteAminusBplusDL(int startPos, int endPos, bool forceTraceUpdate)
		{
			// Same A and B selection as ExecuteAminusB. The display line level is added to the
			// difference.
			UserTrace trace1 = m_userTraces[0];
			UserTrace trace2 = m_userTraces[1];
			if (forceTraceUpdate == false && trace1.Update == false)
				return;

			double[] Adata;
			if (m_userTraces[0].Update == true)
				Adata = trace1.SourceTrace.Y;
			else
				Adata = trace1.Result.Y;
			double[] Bdata;
			if (m_userTraces[1].Update == true)
				Bdata = trace2.SourceTrace.Y;
			else
				Bdata = trace2.Result.Y;

			int modelnumber = int.Parse(m_emulatedModel.ToString().Substring(2, 4));
			if (modelnumber <= 8565)
			{
				if (m_scaleType == ScaleType.LOG)
				{
					// LOG
					for (int i = startPos; i < endPos; ++i)
					{
						Adata[i] = Adata[i] - Bdata[i] + m_DisplayLineLevel;
					}
				}
				else
				{
					// LIN
					for (int i = startPos; i < endPos; ++i)
					{
						double Avalue = Math.Pow(10, Adata[i] / 20);
						double Bvalue = Math.Pow(10, Bdata[i] / 20);
						// The amplitude of the display line is added before converting back. A sum
						// that is not positive gives A's MinTraceValue.
						double DLvalue = Math.Pow(10, m_DisplayLineLevel / 20);
						if (Avalue - Bvalue + DLvalue > 0.0)
							Adata[i] = Math.Log10(Avalue - Bvalue + DLvalue) * 20;
						else 
							Adata[i] = trace1.MinTraceValue;
					}
				}
			}
			else
			{
				if (m_scaleType == ScaleType.LOG)
				{
					// The display line is converted once, outside the loop.
					double displaylinelevel = trans2DisplayUnit_6668(m_DisplayLineLevel);
					for (int i = startPos; i < endPos; ++i)
					{
						double Avalue = trans2DisplayUnit_6668(Adata[i]); 
						double Bvalue = trans2DisplayUnit_6668(Bdata[i]);

						double value = Avalue - Bvalue + displaylinelevel;
						// The display-unit result is held between 0 and 1023 before converting
						// back.
						if (value < 0.0)
							value = 0;
						else if( value > 1023.0)
							value = 1023;

						Adata[i] = trans2AUnit_6668(value);
					}
				}
				else
				{
					for (int i = startPos; i < endPos; ++i)
					{
						double Avalue = Math.Pow(10, Adata[i] / 20);
						double Bvalue = Math.Pow(10, Bdata[i] / 20);
						double DLvalue = Math.Pow(10, m_DisplayLineLevel / 20);
						if (Avalue - Bvalue  + DLvalue > 0.0)
							Adata[i] = Math.Log10(Avalue - Bvalue  + DLvalue) * 20;
						else 
							Adata[i] = trace1.MinTraceValue;
					}
				}
			}
		}

		private void ExecuteNormalize(int startPos, int endPos, bool forceTraceUpdate)
		{
			// Normalize has no branch on the emulated model.
			UserTrace trace1 = m_userTraces[0];
			UserTrace trace2 = m_userTraces[1];
			if (forceTraceUpdate == false && trace1.Update == false)
				return;

			double[] Adata;
			if (m_userTraces[0].Update == true)
				Adata = trace1.SourceTrace.Y;
			else
				Adata = trace1.Result.Y;
			double[] Bdata;
			if (m_userTraces[1].Update == true)
				Bdata = trace2.SourceTrace.Y;
			else
				Bdata = trace2.Result.Y;

			if (m_scaleType == ScaleType.LOG)
			{
				// LOG
				for (int i = startPos; i < endPos; ++i)
				{
					// For example, A −30, B −40, reference level 0 and position −10 give −30 + 40
					// − 0 − 10 = 0.
					Adata[i] = Adata[i] - Bdata[i] - m_normRefLevel + m_normRefPos;
				}
			}
			else
			{
				// LIN
				for (int i = startPos; i < endPos; ++i)
				{
					double Avalue = Math.Pow(10, Adata[i] / 20);
					double Bvalue = Math.Pow(10, Bdata[i] / 20);
					// Each term becomes an amplitude. A combined value that is not positive gives
					// A's MinTraceValue.
					double Ref_Value = Math.Pow(10, m_normRefLevel / 20);
					double Pos_Value = Math.Pow(10, m_normRefPos / 20);
					if (Avalue - Bvalue - Ref_Value + Pos_Value > 0)
						Adata[i] = Math.Log10(Avalue - Bvalue - Ref_Value + Pos_Value) * 20;
					else 
						Adata[i] = trace1.MinTraceValue;
				}
			}
		}

		public void ExecuteBCopyToC()
		{
			// Despite the names, trace1 is B and trace2 is C. Copies B's result into C over the
			// shorter of their two source lengths.
			UserTrace trace1 = m_userTraces[1];
			UserTrace trace2 = m_userTraces[2];
			for (int i = 0; i < trace1.SourceTrace.NumPoints && i < trace2.SourceTrace.NumPoints; ++i)
			{				
				trace2.Result.Y[i] = trace1.Result.Y[i];
			}
		}

		public void ExecuteBxC()
		{
			UserTrace trace1 = m_userTraces[1];
			UserTrace trace2 = m_userTraces[2];

			// Swaps the results of B and C point by point over the shorter length.
			double index = 0.0;
			for(int i=0; i<trace1.SourceTrace.NumPoints && i<trace2.SourceTrace.NumPoints; ++i)
			{
				index  = trace2.Result.Y[i];
				trace2.Result.Y[i] = trace1.Result.Y[i];
				trace1.Result.Y[i] = index;
			}
		}


		public string ExecuteTrstat()
		{
			// Requires at least three user traces.
			UserTrace[] traces = new UserTrace[3];
			traces[0] = m_userTraces[0];
			traces[1] = m_userTraces[1];
			traces[2] = m_userTraces[2];

			string[] displaymode = new string[3];
			for (int i = 0; i < 3; i++)
			{
				string mode;
				// An updating trace reports its mode, and any mode besides the three listed
				// reports AVG. A non-updating trace reports VIEW or BLANK. An example output is
				// "CLRW A; VIEW B; BLANK C".
				if (traces[i].Update)
				{
					switch (traces[i].Mode)
					{
						case TraceTypes.Clearwrite:
							mode = "CLRW";
							break;
						case TraceTypes.Maxhold:
							mode = "MXMH";
							break;
						case TraceTypes.Minhold:
							mode = "MINH";
							break;
						default:
							mode = "AVG";
							break;
					}
				}
				else
				{
					if (traces[i].Display)
						mode = "VIEW";
					else
						mode = "BLANK";
				}
				displaymode[i] = mode;
			}
			string statusitems = displaymode[0] + " A; " +
				displaymode[1] + " B; " + displaymode[2] + " C";
			return statusitems;
		}


		public double ExecuteDr(int traceNum, int inc)
		{
			UserTrace trace1 = m_userTraces[traceNum];
			double retvalue = 0.0;

			// Returns result point inc, or 0.0 when the trace is null or inc is not below the
			// source point count.
			if((trace1 != null) && (inc < trace1.SourceTrace.NumPoints))
			{
				retvalue = trace1.Result.Y[inc];
			}
			return retvalue;
		}

		public double ScalePerDiv
		{
			get
			{
				return m_ScalePerDiv;
			}
			set
			{
				m_ScalePerDiv = value;
			}
		}

		
		public double DisplayLineLevel
		{
			get
			{
				return m_DisplayLineLevel;
			}
			set
			{
				m_DisplayLineLevel = value;
			}
		}

		public double YThreshold
		{
			get
			{
				return m_TraceThreshold;
			}
			set
			{
				m_TraceThreshold = value;
			}
		}

		public double NormalizeReferenceLevel
		{
			get
			{
				return m_normRefLevel;
			}
			set
			{
				m_normRefLevel = value;
			}
		}

		public double NormalizeReferencePosition
		{
			get
			{
				return m_normRefPos;
			}
			set
			{
				m_normRefPos = value;
			}
		}

		public bool EnableTraceClipping
		{
			get
			{
				return m_EnableTraceClipping;
			}
			set
			{
				m_EnableTraceClipping = value;
			}
		}
		
		public bool EnableTraceThreshold
		{
			get
			{
				return m_EnableTraceThreshold;
			}
			set
			{
				m_EnableTraceThreshold = value;
			}
		}

		public double RefLevel
		{
			get
			{
				return m_RefLvl;
			}
			set
			{
				m_RefLvl = value;
			}
		}


		/// <summary>
		/// Write-only; read by the frequency-mapping UpdatePeakSearchTrace.
		/// </summary>
		public double StartFrequency
		{
			set
			{
				m_startFrequency = value;
			}			
		}

		public double Span
		{
			set
			{
				m_span = value;
			}
		}

		public ScaleType LogLinMode
		{
			get
			{
				return m_scaleType;
			}
			set
			{
				m_scaleType = value;
			}
		}

		/// <summary>
		/// Write-only; read by every math branch that checks the model number.
		/// </summary>
		public LegacyEmulationMode EmulatedModel
		{
			set
			{
				m_emulatedModel = value;
			}
		}

		#endregion

		#region ILegacyUserTraces Members
		//TraceA = TraceA + TraceB;
		public void ExecuteAplusB()
		{
			// Adds B's result into A's result over A's source point count.
			UserTrace tA = m_userTraces[0];
			UserTrace tB = m_userTraces[1];
			int modelnumber = int.Parse(m_emulatedModel.ToString().Substring(2, 4));
			if (modelnumber <= 8565)
			{
				if (m_scaleType == ScaleType.LOG)
				{
					// LOG
					for (int i = 0; i < tA.SourceTrace.NumPoints; i++)
					{
						tA.Result.Y[i] += tB.Result.Y[i];
					}
				}
				else
				{
					// LIN
					for (int i = 0; i < tA.SourceTrace.NumPoints; i++)
					{
						double Avalue = Math.Pow(10, tA.Result.Y[i] / 20);
						double Bvalue = Math.Pow(10, tB.Result.Y[i] / 20);
						// Linear sum. For example, −20 dB plus −20 dB gives 0.2, about −13.98 dB.
						tA.Result.Y[i] = Math.Log10(Bvalue + Avalue) * 20;
					}
				}
			}
			else
			{
				if (m_scaleType == ScaleType.LOG)
				{
					for (int i = 0; i < tA.SourceTrace.NumPoints; i++)
					{
						// The display-unit sum is capped at 1023 but not floored.
						double value = trans2DisplayUnit_6668(tB.Result.Y[i]) + trans2DisplayUnit_6668(tA.Result.Y[i]);
						if(value > 1023)
							value = 1023;
						tA.Result.Y[i] = trans2AUnit_6668(value);
					}
				}
				else
				{
					for (int i = 0; i < tA.SourceTrace.NumPoints; i++)
					{
						double Avalue = Math.Pow(10, tA.Result.Y[i] / 20);
						double Bvalue = Math.Pow(10, tB.Result.Y[i] / 20);
						tA.Result.Y[i] = Math.Log10(Bvalue + Avalue) * 20;
					}
				}
			
			}


		}

		public void ExecuteBminusDL()
		{
			UserTrace tB = m_userTraces[1];
			int modelnumber = int.Parse(m_emulatedModel.ToString().Substring(2, 4));
			if (modelnumber <= 8565)
			{
				// DLevel is the display line capped at ref + scale/6. For example, with ref 0 and
				// 10 per division the cap is about 1.67, so a line at −50 stays −50 and a line at
				// 5 becomes 1.67.
				double yScale = m_RefLvl + m_ScalePerDiv/6;
				double DLevel = (yScale > m_DisplayLineLevel) ? m_DisplayLineLevel : yScale;

				if (m_scaleType == ScaleType.LOG)
				{
					// LOG
					for (int i = 0; i < tB.SourceTrace.NumPoints; i++)
					{
						tB.Result.Y[i] -= DLevel;
					}
				}
				else
				{
					// LIN
					for (int i = 0; i < tB.SourceTrace.NumPoints; i++)
					{
						double Bvalue = Math.Pow(10, tB.Result.Y[i] / 20);
						double DLvalue = Math.Pow(10, DLevel / 20);
						if (Bvalue - DLvalue > 0.0)
							tB.Result.Y[i] = Math.Log10(Bvalue - DLvalue) * 20;
						else
							tB.Result.Y[i] = m_userTraces[0].MinTraceValue;
					}
				}
				// Only this branch clips B to its own bounds afterwards.
				ISpectrum resultsTrace = tB.Result;
				for (int i=0;i<resultsTrace.NumPoints;++i)
				{
					double yVal = resultsTrace.Y[i];
					if (yVal > tB.MaxTraceValue)
						resultsTrace.Y[i] = tB.MaxTraceValue;
					if (yVal < tB.MinTraceValue) 
						resultsTrace.Y[i] = tB.MinTraceValue;
				}
			}
			else
			{
				if (m_scaleType == ScaleType.LOG)
				{
					// Display-unit difference, floored at 0. This branch applies no cap and no
					// clipping.
					double displaylinelevel = trans2DisplayUnit_6668(m_DisplayLineLevel);
					for (int i = 0; i < tB.SourceTrace.NumPoints; i++)
					{
						double value = trans2DisplayUnit_6668(tB.Result.Y[i]) - displaylinelevel;
						if (value < 0.0)
							value = 0;
						tB.Result.Y[i] = trans2AUnit_6668(value);
					}
				}
				else
				{
					for (int i = 0; i < tB.SourceTrace.NumPoints; i++)
					{
						double Bvalue = Math.Pow(10, tB.Result.Y[i] / 20);
						double DLvalue = Math.Pow(10, m_DisplayLineLevel / 20);
						if (Bvalue - DLvalue > 0.0)
							tB.Result.Y[i] = Math.Log10(Bvalue - DLvalue) * 20;
						else
							tB.Result.Y[i] = m_userTraces[0].MinTraceValue;
					}
				}
			}

		}

		public void SwapAB()
		{
			UserTrace tA = m_userTraces[0];
			UserTrace tB = m_userTraces[1];
			double temp;
			// Swaps A and B results over A's source point count, so B needs at least that many
			// points.
			for (int i = 0; i < tA.SourceTrace.NumPoints; i++)
			{
				temp = tA.Result.Y[i];
				tA.Result.Y[i] = tB.Result.Y[i];
				tB.Result.Y[i] = temp;
			}
		}

		public void CopyAtoC()
		{
			UserTrace tA = m_userTraces[0];
			UserTrace tC = m_userTraces[2];

			// Copies A's result into C over A's source point count.
			for (int i = 0; i < tA.SourceTrace.NumPoints; i++)
			{
				tC.Result.Y[i] = tA.Result.Y[i];
			}
		}

		public LegacyTraceMathMode LegacyMathMode
		{
			get
			{
				return m_CurrentMathMode;
			}
			set
			{
				// Clears each trace's own math mode and transformer, then applies the new legacy
				// mode once over every point. The force flag makes the result appear even when A
				// is not updating.
				m_CurrentMathMode = value;

				foreach (UserTrace trace in m_userTraces)
				{
					trace.MathMode = TraceMathMode.None;
					trace.MathTransformer = null;
				}
				if (m_CurrentMathMode == LegacyTraceMathMode.AminusB)
					ExecuteAminusB(0, m_userTraces[0].SourceTrace.NumPoints, true);
				else if (m_CurrentMathMode == LegacyTraceMathMode.AminusB_DL)
					ExecuteAminusBplusDL(0, m_userTraces[0].SourceTrace.NumPoints, true);
				else if (m_CurrentMathMode == LegacyTraceMathMode.Normalize)
					ExecuteNormalize(0, m_userTraces[0].SourceTrace.NumPoints, true);

			}
		}
		#endregion


		public override bool ModeChange(int traceIndex, TraceTypes mode)
		{
			// An unknown mode is logged and leaves the transformer unchanged, but the mode is
			// still stored.
			bool clear = false;
			switch (mode)
			{
				case TraceTypes.Clearwrite:
					m_userTraces[traceIndex].Transformer = m_copyTransformer;
					break;
				case TraceTypes.Maxhold:
					m_userTraces[traceIndex].Transformer = m_maxTransformer;
					break;
				case TraceTypes.Minhold:
					m_userTraces[traceIndex].Transformer = m_minTransformer;
					break;
				case TraceTypes.Avglog:
					m_userTraces[traceIndex].Transformer = m_avgLogPwrTransformer;
					break;
				case TraceTypes.Avgpow:
					m_userTraces[traceIndex].Transformer = m_avgPwrTransformer;
					break;
				case TraceTypes.Avgvolt:
					m_userTraces[traceIndex].Transformer = m_avgVoltTransformer;
					break;
				default:
					Console.WriteLine("User trace: invalid Mode - " + mode);
					break;
			}

			TraceTypes previousMode = m_userTraces[traceIndex].Mode;
			m_userTraces[traceIndex].Mode = mode;
			// The trace is cleared, and true returned, only when switching to clear-write from a
			// mode other than the three averaging modes. Leaving averaging for clear-write keeps
			// the data.
			if (mode == TraceTypes.Clearwrite &&
				previousMode != TraceTypes.Avglog &&
				previousMode != TraceTypes.Avgpow &&
				previousMode != TraceTypes.Avgvolt
				)
			{
				m_userTraces[traceIndex].Clear();
				clear = true;
			}
			return clear;
		}

		public override void UpdateChange(int traceIndex, bool update)
		{
			// Turning update on re-runs ModeChange with the current mode. For a clear-write trace
			// this clears it. Turning update off only drops the flag.
			if (update)
			{
				if (m_userTraces[traceIndex].Update == false)
				{
					m_userTraces[traceIndex].Update = true;
					ModeChange(traceIndex, m_userTraces[traceIndex].Mode);
				}
			}
			else
			{
				if (m_userTraces[traceIndex].Update == true)
				{
					m_userTraces[traceIndex].Update = false;
				}
			}
		}

		public void UpdatePeakSearchTrace(int destTrace)
		{
			Double[] refTraceData = m_userTraces[destTrace].SourceTrace.Y;
			double[] refTraceData2 = new double[refTraceData.Length];
			// Fills the trace with one flat level. For example, ref 0 and 10 per division give
			// 1000·(0 − 100) = −100000.
			double py0 = (1000f * (m_RefLvl - 10 * m_ScalePerDiv));
			for(int i=0; i<refTraceData2.Length; ++i)
				refTraceData2[i] = py0;
			m_userTraces[destTrace].Load(refTraceData2);
		}

		public void UpdatePeakSearchTrace(int destTrace, Double[] inputArray)
		{
			Double[] refTraceData = m_userTraces[destTrace].SourceTrace.Y;
			int length = Math.Min(inputArray.Length, refTraceData.Length);
			double[] refTraceData2 = new double[refTraceData.Length];

			// Maps a frequency linearly to a level: the start frequency maps to ref − 10·scale,
			// and start + span maps to ref. For example, ref 0, 10 per division, start 1e9, span
			// 1e8, and 1.05e9 gives −50.
			double py0 = ((10 * m_ScalePerDiv / m_span));
			for(int i=0; i<inputArray.Length; ++i)
			{
				// Rewrites the caller's array in place.
				inputArray[i] = m_RefLvl + py0 * (inputArray[i] - m_startFrequency) - 10 * m_ScalePerDiv;
			}

			for(int i=0; i< length; ++i)
			{
				refTraceData2[i] = inputArray[i];
			}
			
			// Points beyond the input repeat its last value. This needs at least one input value
			// whenever the trace has points.
			for(int i=length; i<refTraceData.Length; ++i)
			{
				refTraceData2[i] = refTraceData2[length-1];
			}
			
			m_userTraces[destTrace].Load(refTraceData2);
		}
		
		private double trans2DisplayUnit_6668(double level)
		{
			// Maps a level to display units, with the reference level at 1000 and each division
			// 100 units. For example, ref 0 and 10 per division put −20 at 800.
			double retValue = (1000.0 - 100.0 * ((m_RefLvl - level) / m_ScalePerDiv));
			return retValue;
		}

		private double trans2AUnit_6668(double unit)
		{
			// Inverse of trans2DisplayUnit_6668. For example, with ref 0 and 10 per division, 800
			// returns −20.
			double retValue = ((unit * m_ScalePerDiv) / 100.0 + m_RefLvl - (10 * m_ScalePerDiv));
			return retValue;
		}
	}
	#endregion
}
