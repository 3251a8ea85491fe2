using System;
using System.Diagnostics;
using Agilent.SA.MacUtilities;
using Agilent.SA.Utils;
using Agilent.SA.Types;
using Agilent.SAPhysics.Interfaces;
using Agilent.SAPhysics.Interfaces3;
using Agilent.SAPhysics.Interfaces8;
using Agilent.SAPhysics.Interfaces13;
using Keysight.NativeMemory.Arrays;

namespace Agilent.SA.GPSA
{
   /// <summary>
   /// One trace plus optional history slots. Slot 0 is the live trace held in this object (m_amp
   /// and the active start and stop times). Slots above 0 live in the shared TraceStorage under
   /// _storageIndex; without storage they read as NaN and writes to them are dropped.
   /// </summary>
   public class SpectrumCollection : ITimePlots, ISpectrum, IXYData, IXYZData, IZData
   {
      #region Members
      private double[] m_time;
      private double[] m_freq;
      private double[] m_amp;
      private double[] m_searchTime;
      private double[] m_alternateAmp;
      private int m_length;
      private int m_slots;
      private int m_numValidPoints;
      private int m_currentSlot;
      private int m_generation;
      private bool m_freqLogType;
      private TraceStorage m_traceStorage;
      private DoubleArray m_spannedAmp;
      private double _timeStartReference;
      private bool _storageOn;
      private bool m_directAccessStorage;
      private bool m_freqInitialized;
      private const int SIZE_DOUBLE = sizeof(double);
      private double _activeStartTime = double.NaN;
      private double _activeStopTime = double.NaN;

      public SpectrumMetaData m_metaData;
      protected TraceSwitch m_debug;
      private const string m_name = "GpsaSpectrumCollection";
      #endregion

      #region Events and handlers

      public event EventHandler ClearedTraceHistory;
      #endregion

      #region Constructor
      /// <summary>
      /// Init must run before the sweep time and frequency setters, because FillTime and FillFreq
      /// lock and write the arrays Init allocates.
      /// </summary>
      public SpectrumCollection(int numSlots, int numPoints, double sweepTime, double cf, double span)
      {
         Init(numSlots, numPoints);

         SweepTime = sweepTime;
         Span = span;
         CenterFreq = cf;

         m_debug = new TraceSwitch(m_name, "GpsaSpectrum");
      }

      public SpectrumCollection(int numSlots, ISpectrum traceSource)
      {
         Init(numSlots, traceSource.NumPoints);

         // The copy runs after Init so the source's points, frequencies and metadata land in
         // arrays sized to match.
         traceSource.Copy(this, 0, traceSource.NumPoints - 1);

         m_debug = new TraceSwitch(m_name, "GpsaSpectrum");
      }

      public SpectrumCollection(int numSlots, ISpectrum traceSource, TraceStorage storage, int storageIndex)
      {
         // Storage and its index are set before Init, because Init initializes the storage entry
         // for that index.
         m_traceStorage = storage;

         _storageIndex = storageIndex;
            
         Init(numSlots, traceSource.NumPoints);

         traceSource.Copy(this, 0, traceSource.NumPoints - 1);

         m_debug = new TraceSwitch(m_name, "GpsaSpectrum");
      }

      public SpectrumCollection(int numSlots, int numPoints)
      {
         Init(numSlots, numPoints);

         SweepTime = 0.0;
         SweepTimeOffset = 0.0;
         Span = 0;
         CenterFreq = 0;

         m_debug = new TraceSwitch(m_name, "GpsaSpectrum");
      }

      public SpectrumCollection(int numSlots, int numPoints, TraceStorage storage, int storageIndex)
      {
         // The slot count is raised to the storage's current size when that is larger, and is
         // never lowered.
         int numberOfSlots = numSlots < storage.Size(storageIndex) ? storage.Size(storageIndex) : numSlots;

         m_traceStorage = storage;

         _storageIndex = storageIndex;


         Init(numberOfSlots, numPoints);

         SweepTime = 0.0;
         SweepTimeOffset = 0.0;
         Span = 0;
         CenterFreq = 0;

         m_debug = new TraceSwitch(m_name, "GpsaSpectrum");
      }
      #endregion


      #region Copy traces

      public virtual void Copy(int slotNum, ISpectrum desTrace, int start, int end, bool toAlternateY = false)
      {
         Copy(slotNum, desTrace, start, end, 0.0, toAlternateY);
      }

      public virtual void Copy(int slotNum, ISpectrum desTrace, int start, int end, double yAdjust, bool toAlternateY = false)
      {
         if (end < start)
            return;

         // A point-count mismatch still copies metadata, frequency and time settings below; only
         // the Y data is skipped.
         if (NumPoints != desTrace.NumPoints)
            Trace.WriteLineIf(m_debug.TraceWarning, "soure trace points != user trace points", "GpsaSpectrum");
         bool updateFreq = (desTrace.StartFreq != StartFreq) ||
                         (desTrace.StopFreq != StopFreq);
         bool updateTime = desTrace.SweepTime != SweepTime;
         bool validPointsChanged = (desTrace.NumValidPoints != NumValidPoints);
         // A time-domain destination whose first two time values are equal gets its sweep time
         // rewritten even when sweep time and point count already match.
         bool updateTimeForVNASingleMeas = !desTrace.IsFreqDomain &&
                                           desTrace.NumValidPoints > 0 &&
                                           desTrace.Time.Length > 1 &&
                                           desTrace.Time[1] - desTrace.Time[0] == 0.0;
         bool tgFreqInit = desTrace.FreqInitialized;
         desTrace.MetaData = MetaData;
         // Frequencies are refilled when they changed, when the valid point count changed, or when
         // the destination never filled its frequency array.
         if (updateFreq || (validPointsChanged) || !(tgFreqInit))
         {
            desTrace.SetStartStop(StartFreq, StopFreq);
         }
         if (updateTime || validPointsChanged || updateTimeForVNASingleMeas)
         {
            desTrace.SweepTime = SweepTime;
         }
         desTrace.NumValidPoints = NumValidPoints;
         desTrace.FreqLogType = FreqLogType;
         desTrace.Generation = Generation;

         if (NumPoints != desTrace.NumPoints)
            return;

			var destDataArray = toAlternateY ? desTrace.AlternateY : desTrace.Y;
			
         if (slotNum == 0)
         {
            if (yAdjust == 0.0)
            {
               if (end < start)
                  return;
               // Buffer.BlockCopy takes byte offsets. Example: start 2 and end 4 copy 24 bytes
               // starting at byte 16.
               int byteStart = start * SIZE_DOUBLE;
               int byteLength = (end - start + 1) * SIZE_DOUBLE;
               Buffer.BlockCopy(m_amp, byteStart, destDataArray, byteStart, byteLength);
            }
            else
            {
               // just add a constant to all active points
               for (int i = start; i <= end; i++)
               {
                  destDataArray[i] = m_amp[i] + yAdjust;
               }
            }
         }
         else
         {
				// Stored slots are read from storage, with yAdjust added to each point.
				var storedArray = FindYArrayFromZIndex(slotNum);
				
            for (int i = start; i <= end; i++)
            {
					destDataArray[i] = storedArray[i] + yAdjust;
            }
         }
      }

      public virtual void Copy(ISpectrum desTrace, int start, int end, bool toAlternateY = false)
      {
         Copy(0, desTrace, start, end, toAlternateY);
      }

      public virtual void Copy(ISpectrum desTrace, int start, int end, double yAdjust, bool toAlternateY = false)
      {
         Copy(0, desTrace, start, end, yAdjust, toAlternateY);
      }
      #endregion

      #region Initialization
      /// <summary>
      /// Allocate arrays based on the desird number of points and resets current data
      /// </summary>
      /// <param name="numPoints"></param>
      private void Init(int numSlots, int numPoints)
      {
         // Skips all work when neither size changes. Otherwise the scan history is cleared below,
         // even when the arrays are reused.
         bool slotsChanged = (numSlots != m_slots);

         if ((numPoints == m_length) && !slotsChanged)
            return;

         if (m_traceStorage != null)
         {
            // Storage is set up when the slot count changes, or on first use with more than one
            // slot.
            if ((!m_traceStorage.StorageInitialized(_storageIndex) && numSlots > 1) ||
               slotsChanged)
            {
               m_traceStorage.InitializeStorage(_storageIndex, numSlots, m_maxStorageWidth);
            }
         }

         m_length = numPoints;
         m_slots = numSlots;
         m_currentSlot = 0;

         // When reallocation is not forced, existing arrays are kept if they are long enough, so
         // arrays can be longer than m_length. Loops must use m_length, not Length.
         // AlwaysReallocOnResize defaults to true.
         if (!m_forceCorrectLength && !slotsChanged && (m_time != null) && (m_time.Length >= numPoints))
         {
            ClearScans();
            return;
         }

         // A fresh frequency array counts as uninitialized until FillFreq runs.
         m_time = new double[numPoints];
         m_freq = new double[numPoints];
         m_freqInitialized = false;
         m_amp = new double[numPoints];
         // The spanned buffer only ever grows.
         if (m_spannedAmp != null)
         {
				if (m_amp.Length > m_spannedAmp.Length)
				{
					m_spannedAmp.Dispose();
					m_spannedAmp = new DoubleArray(m_amp.Length);
				}
         }
         else
            m_spannedAmp = new DoubleArray(numPoints);

         m_searchTime = new double[numPoints];
         // The alternate array is only recreated when one was already in use; otherwise it stays
         // null.
         if (m_alternateAmp != null)
            m_alternateAmp = new double[numPoints];

         ClearScans();
      }
      #endregion

      #region Data Properties

      public virtual double[] X
      {
         get { return IsFreqDomain ? m_freq : m_time; }
         set { if (IsFreqDomain) m_freq = value; else m_time = value; }
      }

		/// <summary>
		/// Assigning a longer array grows the spanned buffer so FindYArrayFromZIndex can still copy
		/// it.
		/// </summary>
		public virtual double[] Y
		{
			get { return m_amp; }
			set
			{
				m_amp = value;
				if (m_amp.Length > m_spannedAmp.Length)
				{
					m_spannedAmp.Dispose();
					m_spannedAmp = new DoubleArray(m_amp.Length);
				}
			}
		}

      public virtual double[] Z
      {
          // Requires storage; the setter ignores its value.
          get { return m_traceStorage.GetStartArray(_storageIndex); }
          set { return; } // cannot set this array here - must allocate deeper in call chain
      }

      public int NumSlots
      {
         get { return m_slots; }
         set
         {
            // Changing the slot count reinitializes storage and clears the scan history.
            if (m_slots != value)
            {
               Init(value, m_length);
            }
         }
      }


      public virtual double StartTimeForSlot(int indexOfSlot)
      {
         double value;
         if (indexOfSlot == 0)
         {
            value = _activeStartTime;
         }
         else
         {
            // Slots above 0 read the local start array here, while GetStartTimeAtIndex reads the
            // other start array.
            value = (m_traceStorage == null) ? double.NaN : m_traceStorage.GetLocalStartArrayValueAtIndex(_storageIndex, indexOfSlot);
         }
         return value;
      }

      public virtual double StopTimeForSlot(int indexOfSlot)
      {
         double value;
         if (indexOfSlot == 0)
         {
            value = _activeStopTime;
         }
         else
         {
            value = (m_traceStorage == null) ? double.NaN : m_traceStorage.GetLocalStopArrayValueAtIndex(_storageIndex, indexOfSlot);
         }
         return value;
      }

      public void SetStartTimeForSlot(int indexOfSlot, double valueAtSlot)
      {
         if (indexOfSlot == 0)
         {
            _activeStartTime = valueAtSlot;
         }
         else
         {
            if (m_traceStorage != null)
            {
               m_traceStorage.SetStartArrayValueAtIndex(_storageIndex, indexOfSlot, valueAtSlot);
            }
         }
      }

      public void SetStopTimeForSlot(int indexOfSlot, double valueAtSlot)
      {
         if (indexOfSlot == 0)
         {
            _activeStopTime = valueAtSlot;
         }
         else
         {
            if (m_traceStorage != null)
            {
                  m_traceStorage.SetStopArrayValueAtIndex(_storageIndex, indexOfSlot, valueAtSlot);
               
            }
         }
      }


      /// <summary>
      /// Only the first NumValidPoints entries count; with none, the result is NaN.
      /// </summary>
      public double MinY()
      {
         if (m_numValidPoints <= 0)
            return double.NaN;
         double val = double.MaxValue;
         for (int i = 0; i < m_numValidPoints; i++)
            val = Math.Min(val, m_amp[i]);
         return val;
      }

      public double MaxY()
      {
         if (m_numValidPoints <= 0)
            return double.NaN;
         double val = double.MinValue;
         for (int i = 0; i < m_numValidPoints; i++)
            val = Math.Max(val, m_amp[i]);
         return val;
      }

      public int NumValidSlots
      {
         get
         {
            // Counts the live slot plus the stored ones until storage is full. Example: size 10
            // with 3 stored gives 4; with 10 stored it gives 10. Without storage the count is 1.
            // Assigning does nothing.
            int validNumber = 1;

            if (m_traceStorage != null)
            {
               validNumber = (m_traceStorage.NumOfItemsStored(_storageIndex) < m_traceStorage.Size(_storageIndex)) ? 
                       m_traceStorage.NumOfItemsStored(_storageIndex) + 1 : m_traceStorage.NumOfItemsStored(_storageIndex);
               
            }

            return validNumber;
         }

         set
         {
            return;
         }
      }

      public int NumLocalValidSlots
      {
         get
         {
            int validNumber = 1;

            if (m_traceStorage != null)
            {
               validNumber = (m_traceStorage.LocalItemsStored(_storageIndex) < m_traceStorage.Size(_storageIndex)) ?
                       m_traceStorage.LocalItemsStored(_storageIndex) + 1 : m_traceStorage.LocalItemsStored(_storageIndex);
            }

            return validNumber;
         }

         set
         {
            return;
         }
      }

      public bool FreqInitialized
      {
         get { return m_freqInitialized; }
      }

      public int FindYArrayIndexFromZValue(float zValue)
      {

         return FindIndexOfZ(zValue);
      }

      public double FindZValueFromYArrayIndex(int slotnum)
      {
         // Negative slots become 0, and slots past the storage size are clamped to it.
         int slotIndex = slotnum > 0 ? slotnum : 0;

         double value;
         if (m_traceStorage == null)
            value = double.NaN;
         else
         {
            if (slotIndex > m_traceStorage.Size(_storageIndex))
               slotIndex = m_traceStorage.Size(_storageIndex);


            value =  GetStartTimeAtIndex(slotIndex);
         }
         return value;
      }

      public double FindZValueFromXIndexZIndex(int xIndex, int zIndex)
      {
        return CalculateZFromIndex(xIndex, zIndex);
      }

      public DoubleArray FindYArrayFromZValue(float zValue)
      {
         DoubleArray retval;

         if (m_traceStorage == null)
            retval = FindYArrayFromZIndex(0);
         else
         {
            int mapedIndex = FindIndexOfZ(zValue);
            retval = FindYArrayFromZIndex(mapedIndex);
         }
         return retval;
      }

		/// <summary>
		/// Find the Y data stored at a given slotnum
		/// </summary>
		/// <param name="slotnum">index of data to return</param>
		/// <returns></returns>
		public virtual DoubleArray FindYArrayFromZIndex(int slotnum)
		{
			DoubleArray storedArray;
			// Slot 0, and the case without storage, return the shared m_spannedAmp buffer refilled
			// from m_amp, so a later call overwrites what an earlier caller holds. Higher slots
			// come from storage.
			if (m_traceStorage == null || slotnum <= 0)
			{
				if (m_amp.Length > m_spannedAmp.Length)
				{
					m_spannedAmp.Dispose();
					m_spannedAmp = new DoubleArray(m_amp.Length);
				}
				m_spannedAmp.CopyFrom(m_amp);
				storedArray = m_spannedAmp;
			}
			else
				m_traceStorage.GetArrayFromIndex(_storageIndex, slotnum, out storedArray);
			return storedArray;
		}

      /// <summary>
      /// inverse of x value
      /// </summary>
      /// <param name="dataValue"></param>
      /// <returns>double value of foundtime, NaN if not found</returns>
      public double FindZ(double dataValue)
      {
         // Maps a time value to the nearest point time inside the matching slot. Returns NaN when
         // that slot's start time is unknown.
         int length = m_length;
         
         // find the hardware mapping index that matches the x value given
         int mapedIndex = FindIndexOfZ(dataValue);
         
         // find the absolute 
         int absoluteIndex = m_traceStorage == null ? 0
            : m_traceStorage.GetStoredArrayActualIndex(_storageIndex, mapedIndex);

         double startTime;
         double stopTime;

         double xValue = dataValue;
         double foundValue = double.NaN;

         // Absolute index NumSlots is accepted as the upper end.
         if ((absoluteIndex <0) || (absoluteIndex > NumSlots))
            return foundValue;

			startTime = GetStartTimeAtIndex(mapedIndex);
         if (double.IsNaN(startTime))
            return foundValue;

			if ((MetaData.sweepType == AcquisitionTech.SWEEP) || 
				(MetaData.sweepType == AcquisitionTech.FFT) ||
                (MetaData.sweepType == AcquisitionTech.VECTOR_SWEEP))
			{
				stopTime = GetStopTimeAtIndex(mapedIndex);
				if (double.IsNaN(stopTime))
					return foundValue;
			}
			else
			{
				// For zero-span time channel power, each slot covers a single instant.
				if (MetaData.sweepType == AcquisitionTech.ZERO_SPAN_TIME_CHANNEL_POWER)
					stopTime = startTime;
				else
					stopTime = startTime + MetaData.sweepTime;
			}

         if (length > 0)
         {
            if (MetaData.sweepType == AcquisitionTech.ZERO_SPAN_TIME_CHANNEL_POWER)
            {
               foundValue = startTime;
            }
            else
            {
               double timeFactor = CalculateTimeFactor(absoluteIndex);
               if (double.IsNaN(timeFactor))
                  return foundValue;

               // move search array to match the mapedIndex
               for (int i = 0; i < length; ++i)
               {
                  // Builds the point times for the found slot. For example, start 2 s and factor
                  // 0.001 give 2.000, 2.001, 2.002 and so on.
                  m_searchTime[i] = (timeFactor * i) + startTime;
               }


               int foundIndex = FindIFromVal(xValue, m_searchTime, startTime, stopTime);
               
               
               if (foundIndex > -1)
               {
                  foundValue = m_searchTime[foundIndex];
               }
               else
               {
                  // Values outside the point times snap to the slot start, or to its stop for the
                  // last absolute index.
                  if (absoluteIndex < NumSlots)
                     foundValue = startTime;
                  else if (absoluteIndex == NumSlots)
                     foundValue = stopTime;
               }
            }
         }

         return foundValue;
      }

      protected double CalculateZFromIndex(int xIndex, int slotIndex)
      {
        int length = m_length;

        // find the absolute 
        double startTime;

        double foundValue = double.NaN;

        // xIndex must lie within the trace. The result is the start time plus xIndex point
        // spacings.
        if ((xIndex < 0) || (xIndex > (length - 1)))
          return foundValue;

        startTime = GetStartTimeAtIndex(slotIndex);
        if (double.IsNaN(startTime))
          return foundValue;

        double timeFactor = CalculateTimeFactor(slotIndex);
        if (!double.IsNaN(timeFactor))
        {
          foundValue = timeFactor * xIndex;
          foundValue += startTime;
        }

        return foundValue;
      }

      protected double CalculateTimeFactor(int slotIndex)
      {
        int length = m_length;

        double sweepTime;

        double foundValue = double.NaN;

        if ((slotIndex < 0) || (slotIndex > NumSlots))
          return foundValue;

        double startTime = GetStartTimeAtIndex(slotIndex);
        if (double.IsNaN(startTime))
          return foundValue;

        if ((MetaData.sweepType == AcquisitionTech.SWEEP) ||
                (MetaData.sweepType == AcquisitionTech.FFT) ||
                (MetaData.sweepType == AcquisitionTech.VECTOR_SWEEP))
        {
          double stopTime = GetStopTimeAtIndex(slotIndex);
          if (double.IsNaN(stopTime))
            return foundValue;

          sweepTime = stopTime - startTime;
          // A stop time before the start time gives NaN.
          if (sweepTime < 0)
            return foundValue;
        }
        else
        {
          if (MetaData.sweepType == AcquisitionTech.ZERO_SPAN_TIME_CHANNEL_POWER)
            sweepTime = 0;
          else
            sweepTime = MetaData.sweepTime;
        }

        // Point spacing is sweepTime / (length - 1); for example, 1 ms over 1001 points gives 1
        // µs. A one-point trace returns 0.5 and an empty one NaN.
        if (length == 1)
          foundValue = 0.5;

        if (length > 1)
          foundValue = sweepTime / (length - 1);

        return foundValue;
      }

      /// <summary>
      /// finds the index of the data stored in the z dimension (time)
      /// </summary>
      /// <param name="dataValue"></param>
      /// <returns></returns>
      public int FindIndexOfZ(double dataValue)
      {
         int foundValue = -1;

         int mapedIndex = 0;
         double xValue = dataValue;

         // Returns a storage access index. The result is 0, the live slot, when there is no
         // storage, nothing is stored, or the input is NaN. The search treats slot start times as
         // decreasing with slot index: values at or after slot 1's time give slot 1, and values at
         // or before the last searched slot give that slot.
         if (((m_traceStorage != null) && (m_traceStorage.NumOfItemsStored(_storageIndex) > 0)) && (!double.IsNaN(xValue)))
         {            
            // one item, return it
            if (m_traceStorage.NumOfItemsStored(_storageIndex) == 1)
            {
               foundValue = 1;
            }
            else
            {
               int startIndex = 1;
               // Once storage is full, the search stops one slot earlier, at NumOfItemsStored - 1.
               int stopIndex = (m_traceStorage.NumOfItemsStored(_storageIndex) >= m_traceStorage.Size(_storageIndex)) ?
                                    m_traceStorage.NumOfItemsStored(_storageIndex) - 1 : m_traceStorage.NumOfItemsStored(_storageIndex);


               // find leftmost height
               int numOfIterations = Convert.ToInt32(Math.Log(Convert.ToDouble(stopIndex - startIndex + 1), 2.0)) + 1;
               int guessIndex;
               const double precision = 1e-15;


               double guessTime;
               double outerLeftTime = GetStartTimeAtIndex(startIndex);
               double outerRightTime = GetStartTimeAtIndex(stopIndex);
               // A NaN at either end also ends the search at that end.
               if (double.IsNaN(outerLeftTime) || ((outerLeftTime + precision) <= xValue))
               {
                  foundValue = startIndex;
               }
               else if (double.IsNaN(outerRightTime) || ((outerRightTime - precision) >= xValue))
               {
                  foundValue = stopIndex;
               }



               // now do binary search for closest item matching the index
               for (int i = 0; (foundValue == -1) && (i <= numOfIterations); i++)
               {
                  // if there's a NaN in the t0 array, something went wrong...
                  if (Double.IsNaN(outerLeftTime))
                  {
                     foundValue = startIndex;
                     continue;
                  }

                  if (Double.IsNaN(outerRightTime))
                  {
                     foundValue = stopIndex;
                     continue;
                  }

                  // need to guess at something in between to narrow search
                  if ((stopIndex - startIndex) > 1)
                  {

                     // if the start or end time closely match, you're done
                     if ((outerLeftTime - precision) <= xValue)
                     {
                        foundValue = startIndex;
                        continue;
                     }
                     
                     if ((outerRightTime + precision) >= xValue)
                     {
                        foundValue = stopIndex;
                        continue;
                     }
                     
                     // The guess is the midpoint, rounded down, between the two current bounds.
                     guessIndex = ((stopIndex - startIndex) / 2) + startIndex;

                     guessTime = GetStartTimeAtIndex(guessIndex);
                     // is it close enough to treat as a match?
                     if (        
                             (((guessTime + precision) >= xValue) && ((guessTime - precision) <= xValue)) ||
                             (double.IsNaN(guessTime))
                        )
                     {
                        foundValue = guessIndex;
                     }
                     else if ((guessTime + precision) < xValue)
                     {
                        // Times decrease with index, so a guess earlier than the value moves the
                        // upper bound down to the guess.
                        stopIndex = guessIndex;
                        outerRightTime = GetStartTimeAtIndex(stopIndex);
                     }
                     else
                     {
                        startIndex = guessIndex;
                        outerLeftTime = GetStartTimeAtIndex(startIndex);
                     }

                  }
                  else
                  {
                     // just two points, take the closest one
                     double halfWay = (outerLeftTime - outerRightTime) / 2.0;

                     // With two slots left, the closer one wins.
                     if ((outerLeftTime - xValue) < halfWay)
                        foundValue = startIndex;
                     else
                        foundValue = stopIndex;
                  }
               }

            }
         }

         if (foundValue > -1)
         {
            // The logical slot found is translated into the storage's access index.
            mapedIndex = m_traceStorage.GetStoredArrayAccessIndex(_storageIndex, foundValue);
         }



         return mapedIndex;
      }
      
      public int GetTimeSlotIndex(int index)
      {
         int absoluteIndex = 0;

         if (m_traceStorage != null)
         {
            absoluteIndex = m_traceStorage.GetStoredArrayActualIndex(_storageIndex, index);
         }

         return absoluteIndex;
      }
      #endregion

      #region Dimensions And Constraints

      /// <summary>
      /// Resize the traces to the given size
      /// </summary>
      /// <param name="size"></param>
      public virtual void Resize(int size)
      {
         // The same size is a no-op; any other size reinitializes the trace and clears its
         // history.
         if (size == m_length)
            return;
         Init(m_slots, size);
      }

      /// <summary>
      /// This version should be used carefully - It can result in buffer overflow errors
      /// if any other thread is accessing the object.  This routine was written for the
      /// VNA use only, other classes should be protected against direct access.
      /// </summary>
      /// <param name="size"></param>
      public virtual void ForcedResize(int size)
      {
         // Forces full reallocation for this call only and restores the previous setting
         // afterwards.
         bool oldForceCorrectLength = m_forceCorrectLength;
         m_forceCorrectLength = true;
         Init(m_slots, size);
         m_forceCorrectLength = oldForceCorrectLength;
      }

      public SpectrumMetaData MetaData
      {
         get { return m_metaData; }
         set { m_metaData = value; }
      }

      public int NumPoints
      {
         get { return m_length; }
         set { /* can't set this, call Resize instead */}
      }

      public int NumValidPoints
      {
         get { return m_numValidPoints; }
         set { m_numValidPoints = value; }
      }

      public int Generation
      {
         get { return m_generation; }
         set { m_generation = value; }
      }

      public void IncrementGeneration()
      {
         m_generation++;
         // Generation wraps to 0 on reaching int.MaxValue.
         if (m_generation == int.MaxValue)
            m_generation = 0;
      }

      private bool m_forceCorrectLength = true;
      public bool AlwaysReallocOnResize
      {
         get { return m_forceCorrectLength; }
         set { m_forceCorrectLength = value; }
      }

      /// <summary>
      /// Time from the first point to the last point on the x-domain of this trace, in seconds, double
      /// Does not include the width of the first and last points
      /// Input is in seconds, double
      /// </summary>
      public double SweepTime
      {
         get { return m_metaData.sweepTime; }
         // Each change refills the time array.
         set { m_metaData.sweepTime = value; FillTime(); }
      }

      public double SweepTimeOffset
      {
         get { return m_metaData.sweepTimeOffset; }
         set { m_metaData.sweepTimeOffset = value; FillTime(); }
      }

      public bool ForceTimeDomain
      {
         get { return m_metaData.forceTimeDomain; }
         set { m_metaData.forceTimeDomain = value; }
      }

      public void SetSweepTimeAndOffset(double sweepTime, double offset)
      {
         m_metaData.sweepTime= sweepTime;
         m_metaData.sweepTimeOffset = offset;
         FillTime();
      }

      /// <summary>
      /// Builds the time array (x)
      /// </summary>
      private void FillTime()
      {
         // Example: sweep time 1 s, offset 0 and 3 points give 0, 0.5 and 1. The half-sweep value
         // at index 0 is only kept for a one-point trace, which gets no offset.
         lock (m_time.SyncRoot)
         {
            int numPoints = m_length;
            // special case where only one item trace can be filled
            m_time[0] = m_metaData.sweepTime / 2;

            if (numPoints > 1)
            {
               double timeWidth = m_metaData.sweepTime / (numPoints - 1);
               double offset = m_metaData.sweepTimeOffset;
               for (int i = 0; i < numPoints; i++)
               {
                  m_time[i] = timeWidth * i + offset;
               }
            }
         }
      }

      /// <summary>
      /// Center frequency of the trace, double
      /// </summary>
      public double CenterFreq
      {
         get { return (m_metaData.startFreq + m_metaData.stopFreq) / 2; }
         set
         {
            // Keeps the span while moving the centre.
            double halfSpan = (m_metaData.stopFreq - m_metaData.startFreq) / 2;
            m_metaData.startFreq = value - halfSpan;
            m_metaData.stopFreq = value + halfSpan;
            FillFreq();
         }
      }

      /// <summary>
      /// Use log type frequency spacing in the data
      /// </summary>
      public bool FreqLogType
      {
         get { return m_freqLogType; }
         set
         {
            // Refills only on an actual change.
            if (m_freqLogType != value)
            {
               m_freqLogType = value;
               FillFreq();
            }
         }
      }

      /// <summary>
      /// Start Frequency of the trace, double
      /// </summary>
      public double StartFreq
      {
         get { return m_metaData.startFreq; }
         set
         {
            m_metaData.startFreq = value;
            FillFreq();
         }
      }

      /// <summary>
      /// Stop frequency of the trace, double
      /// </summary>
      public double StopFreq
      {
         get { return m_metaData.stopFreq; }
         set
         {
            m_metaData.stopFreq = value;
            FillFreq();
         }
      }

      public int DataToRead
      {
         get
         {
            if (m_traceStorage != null)
            {
               return m_traceStorage.DataToRead(_storageIndex);
            }
            else
               return 0;
         }
      }


      /// <summary>
      /// Arbitrary set of start and stop frequency.  Handled this way
      /// because setting them separately would complicate the algorithms
      /// </summary>
      /// <param name="start">new start frequency</param>
      /// <param name="stop">new stop frequency</param>
      public virtual void SetStartStop(double start, double stop)
      {
         // Both ends are set before a single refill, so the array is never filled from a
         // half-updated range.
         m_metaData.startFreq = start;
         m_metaData.stopFreq = stop;
         FillFreq();
      }

      /// <summary>
      /// Arbitrary set of center frequency and span.  Handled this way
      /// because setting them separately would complicate the algorithms
      /// </summary>
      /// <param name="cf">new center frequency</param>
      /// <param name="span">new span</param>
      public virtual void SetCFSpan(double cf, double span)
      {
         m_metaData.startFreq = cf - (span / 2);
         m_metaData.stopFreq = cf + (span / 2);
         FillFreq();
      }

      /// <summary>
      /// Builds the frequency array(x)
      /// use log type frequency if needed.  This essentially mimics the PLL on the 4406
      /// </summary>
      private void FillFreq()
      {

         lock (m_freq.SyncRoot)
         {
            int numPoints = m_length;
            // special case where only one item trace can be filled
            m_freq[0] = CenterFreq;

            // A one-point trace keeps the centre frequency set just above.
            if (numPoints > 1)
            {
               double startFreq = m_metaData.startFreq;

               if (m_freqLogType == false)
               {
                  double freqWidth = (m_metaData.stopFreq - startFreq) / (numPoints - 1);

                  // faster to fill freqency steps using multiply
                  for (int i = 0; i < numPoints; i++)
                  {
                     m_freq[i] = startFreq + freqWidth * i;
                  }
               }
               else
               {

                  // Log spacing needs a positive start and stop. Example: 1 MHz to 100 MHz with 3
                  // points gives 1, 10 and 100 MHz.
                  double sLog = Math.Log10(startFreq);
                  double deltalog = Math.Log10(m_metaData.stopFreq) - sLog;

                  for (int i = 0; i < numPoints; i++)
                  {
                     m_freq[i] = Math.Pow(10, sLog + deltalog / (numPoints - 1) * i);
                  }
               }
            }
            // Marked initialized even for a single point.
            m_freqInitialized = true;
         }
      }
      #endregion

      #region Derived Properties
      /// <summary>
      /// span property of frequency
      /// </summary>
      public double Span
      {
         get { return (m_metaData.stopFreq - m_metaData.startFreq); }
         set
         {
            // Keeps the centre while changing the span.
            double centerFreq = (m_metaData.stopFreq + m_metaData.startFreq) / 2;
            m_metaData.startFreq = centerFreq - value / 2;
            m_metaData.stopFreq = centerFreq + value / 2;
            FillFreq();
         }
      }

      /// <summary>
      /// True if the trace is a non zero span frequency sweep
      /// </summary>
      public bool IsFreqDomain
      {
         get
         {
            // A zero or negative span, or the force flag, makes the trace time domain.
            if (m_metaData.forceTimeDomain)
               return false;
            else
            // Start frequency is less than stop frequency
            return m_metaData.startFreq < m_metaData.stopFreq;
         }
      }

      /// <summary>
      /// Width of a single data bucket compared to freq or time
      /// </summary>
      public double BucketSize
      {
         get { return SizeOfNBuckets(1); }
      }

      /// <summary>
      /// Width of numBuckets compared to freq or time
      /// </summary>
      /// <param name="numBuckets">Multiplier for the return value</param>
      public double SizeOfNBuckets(double numBuckets)
      {
         double retVal;
         int numPoints = m_length;

         if (IsFreqDomain)
         {
            // A single point spans the whole range.
            if (numPoints == 1)
               retVal = numBuckets * (m_metaData.stopFreq - m_metaData.startFreq);
            else
               retVal = numBuckets * (m_metaData.stopFreq - m_metaData.startFreq) / (numPoints - 1);
         }
         else
         {
            // one point special case, different rules
            if (numPoints == 1)
               retVal = numBuckets * m_metaData.sweepTime;
            else
               retVal = numBuckets * m_metaData.sweepTime / (numPoints - 1);
         }

         return retVal;
      }

      /// <summary>
      /// Returns freq range or sweep time
      /// </summary>
      public double XRange
      {
         get { return IsFreqDomain ? m_metaData.stopFreq - m_metaData.startFreq : m_metaData.sweepTime; }
      }

      /// <summary>
      /// Returns freq start or 0
      /// </summary>
      public double XStart
      {
         get { return IsFreqDomain ? m_metaData.startFreq : 0; }
      }

      /// <summary>
      /// Returns frew stop or sweep time
      /// </summary>
      public double XStop
      {
         get { return IsFreqDomain ? m_metaData.stopFreq : m_metaData.sweepTime; }
      }

      /// <summary>
      /// Returns the closest bucket to the data point
      /// </summary>
      /// <param name="val">input value that you want to find the bucket of</param>
      /// <returns>which bucket is it in?</returns>
      public int FindIFromVal(double val)
      {
         return this.FindIFromVal(val, X, XStart, XStop);
      }

		/// <summary>
		/// Given a value, return the nearest index in the given value array.  Use
		/// binary search
		/// </summary>
		/// <param name="val">value to find closest to</param>
		/// <param name="xArray">what array to use</param>
		/// <param name="startVal">first value in the array</param>
		/// <param name="stopVal">last value in the array</param>
		/// <returns></returns>
		public int FindIFromVal(double val, double[] xArray, double startVal, double stopVal)
		{
			// bad things like object being disposed during this function can cause nasty errors
			lock (xArray.SyncRoot)
			{
				int length = m_length;

				// Only the first m_length entries are searched, and xArray must be in ascending
				// order.
				if ((length < 1) || Double.IsNaN(val))
					return -1;


				// only one point means no search is needed
				if (length == 1)
				{
					// A single point matches the half-open range [startVal, stopVal).
					if ((val < stopVal) && (val >= startVal))
						return 0;
					else
						return -1;
				}

				// The binary search narrows to two neighbours; the closer one wins, and an exact
				// tie picks the higher index.
				int low = 0;
				int high = length - 1;

				int bucket = 0;

				// Binary search
				while ((high - low) > 1)
				{
					int mid = (low + high) / 2;

					// A value outside the current bounds ends the search with -1, which the
					// tolerance check below then handles.
					if ((val < xArray[low]) || (val > xArray[high]))
					{
						bucket = -1;
						break;
					}

					if (val > xArray[mid])
					{
						if (val == xArray[high])
						{
							bucket = high;
							high = low;  // break condition
							break;
						}

						low = mid;
					}
					else if (val < xArray[mid])
					{
						if (val == xArray[low])
						{
							bucket = low;
							high = low; // break condition
							break;
						}
						high = mid;
					}
					else
					{
						bucket = mid;
						high = low;  // break condition
						break;
					}

				}

				// figure out which of the last two points val is closest to
				if ((high - low) == 1)
					bucket = (Math.Abs(xArray[low] - val) < Math.Abs(xArray[high] - val)) ? low : high;

				// not close enough to find real value, check toleerances to see if it should be
				// forced to a valid index
				if (bucket < 0)
				{
					// (tolerance = bucket size)
					double tolerance = xArray[1] - xArray[0];
					// Values within half a bucket outside either end snap to that end. With points
					// at 0, 1, 2, a value of -0.4 gives 0 and -0.6 gives -1.
					double halfTolerance = 0.5 * tolerance;

					if ((val < xArray[0]) && (val >= (xArray[0] - halfTolerance)))
					{
						bucket = 0;
					}
					else
					{
						// (tolerance = bucket size)
						tolerance = xArray[length - 1] - xArray[length - 2];
						halfTolerance = 0.5 * tolerance;

						if ((val > xArray[length - 1]) && (val < (xArray[length - 1] + halfTolerance)))
						{
							bucket = length - 1;
						}

					}
				}

				return bucket;


			}
		}

      /// <summary>
      /// given xPos, find the bucket number in a non rounded, match the
      /// current xArray (could be time or frequency)
      /// </summary>
      /// <param name="xPos"></param>
      /// <returns></returns>
      public double FindBucket(double xPos)
      {
         int numPoints= m_length;

         if (Double.IsNaN(xPos) && (numPoints < 1))
            return double.NaN;

         // Fractional bucket index. Example: start 1 GHz, bucket size 1 MHz and xPos 1.0025 GHz
         // give 2.5. A single point maps the range to -0.5..0.5.
         double bucket = (numPoints == 1) ? ((xPos - this.XStart) / this.XRange) - 0.5 : (xPos - this.XStart) / BucketSize;

         return bucket;

      }


      public double FindInterpolatedY(int slotNum, double bucketIndex)
      {
         if (Double.IsNaN(bucketIndex))
            return Double.NaN;

         int lowIndex = (int)bucketIndex;
         int highIndex = lowIndex + 1;

         // highIndex may equal m_length, so the last point can be read when the fraction is zero;
         // a fraction there gives NaN.
         if ((lowIndex < 0) || (highIndex > m_length))
            return Double.NaN;

         double fract = bucketIndex - lowIndex;

         double lowVal = FindYArrayFromZIndex(slotNum)[lowIndex];

         if (fract == 0)
            return lowVal;

         if (highIndex >= m_length)
            return Double.NaN;

         double highVal = FindYArrayFromZIndex(slotNum)[highIndex];

         // Linear interpolation: low -50, high -40 and fraction 0.25 give -47.5.
         double ddata = highVal - lowVal;

         double interpolated = lowVal + (ddata * fract);

         return interpolated;
      }

      public double FindInterpolatedY(double bucketIndex)
      {
         return FindInterpolatedY(m_currentSlot, bucketIndex);
      }

      /// <summary>
      /// Finds the frequency or time located at a given bucket
      /// </summary>
      /// <param name="bucket"></param>
      /// <returns></returns>
      public double FindX(double bucket)
      {
         int numPoints = m_length;

         if (Double.IsNaN(bucket) && (numPoints < 1))
            return double.NaN;

         double freq;
         // Inverse of FindBucket; a single point is centred by adding half a bucket.
         if (numPoints == 1)
            freq = XStart + (BucketSize * (bucket + 0.5));
         else
            freq = XStart + SizeOfNBuckets(bucket);

         return freq;
      }
      #endregion

      #region Optional Traits

		/// <summary>
		/// RBW - frequency measurement resolution
		/// </summary>
		public double Rbw
		{
			get { return m_metaData.rbw; }
			set { m_metaData.rbw = value; }
		}

      /// <summary>
      /// VBW - video bandwidth
      /// </summary>
      public double Vbw
      {
         get { return m_metaData.vbw; }
         set { m_metaData.vbw = value; }
      }

      /// <summary>
      /// RBW Shape - coupled, gaus, flat time, EMI, channel, noise
      /// </summary>
      public RbwShape RbwShape
      {
         get { return m_metaData.rbwShape; }
         set { m_metaData.rbwShape = value; }
      }

      /// <summary>
      /// This is the window which was used to acquire this trace.  Ex: Black Mann, Ham, FlatTop, Rect
      /// </summary>
      public FftWindow FftWindowType
      {
         get { return m_metaData.fftWindowType; }
         set { m_metaData.fftWindowType = value; }
      }

      /// <summary>
      /// Type of average that has been applied to the trace, includes current count
      /// </summary>
      public AverageType AverageType
      {
         get { return m_metaData.averType; }
         set { m_metaData.averType = value; }
      }


      /// <summary>
      /// Detector mode indicating
      /// </summary>
      public Detector DetectorMode
      {
         get { return m_metaData.detector; }
         set { m_metaData.detector = value; }
      }

      /// <summary>
      /// Sweep type indicates how the trace was acquired
      /// </summary>
      public AcquisitionTech AcquisitionTech
      {
         get { return m_metaData.sweepType; }
         set { m_metaData.sweepType = value; }
      }

      #endregion

      public double[] Freq
      {
         get { return m_freq; }
      }

      public double[] Time
      {
         get { return m_time; }
      }

      /// <summary>
      /// The base time for the trace data
      /// </summary>
      public long UTCAbsoluteStartTime
      {
         get { return m_traceStorage == null ? 0L : m_traceStorage.UTCAbsoluteStartTime; }
         set { if (m_traceStorage != null) { m_traceStorage.UTCAbsoluteStartTime = value; } }
      }

      /// <summary>
      /// Time delta in seconds, as a reference from the absolute countTime
      /// </summary>
      public double TimeStartReference
      {
         get { return _timeStartReference; }
         set { _timeStartReference = value; }
      }

      /// <summary>
      /// Optional alternate y value, for drawing with one point offset
      /// </summary>
      public double[] AlternateY
      {
         get { return m_alternateAmp; }
         set { m_alternateAmp = value; }
      }

      public long GetTime()
      {
         return DateTime.UtcNow.Ticks;
      }

      /// <summary>
      /// In synchronized mode, absoluteTime and the count time come from one call; otherwise they
      /// are read separately.
      /// </summary>
      public double GetTimeInDouble(ref long absoluteTime, bool synchronizeClockWithCounter)
      {
         double retVal = 0f;

         if (synchronizeClockWithCounter)
         {
            absoluteTime = TimeReader.GetSynchronizedAbsoluteTime(ref retVal, 0.001);
         }
         else
         {
            absoluteTime = TimeReader.AbsoluteUTCTimeAsLongInt;
            retVal = TimeReader.CurrentCountTime;
         }

         return retVal;
      }

      public double GetTimeInDouble()
      {
         long absoluteTime = 0;
         return GetTimeInDouble(ref absoluteTime, false);
      }

      public virtual double PrepareHistoricalData(bool forcePreparation, bool externalTimeSource, double slotValue = 0, int slotIndex = 0, bool inPlace = false)
      {
         double value = slotValue;

         // In-place writes go to slotIndex; all others go to slot 0.
         int indexOFA = inPlace ? slotIndex : 0;

         if (m_traceStorage != null)
         {
            // Runs when storage is on without direct access, or when forced.
            if ((!m_directAccessStorage && _storageOn) || forcePreparation)
            {
               // A NaN stop time marks the slot as still being acquired; UpdateHistoricalData
               // fills it in.
               _activeStopTime = double.NaN;
               
               if (m_traceStorage != null)
               {
                     m_traceStorage.SetStopArrayValueAtIndex(_storageIndex, indexOFA, _activeStopTime);
               }

               double tDouble;
               // A zero reference means this is the first trace since the reference was cleared.
               // Its time becomes the reference and its relative start is 0.
               if (TimeStartReference == 0.0)
               {
		            if (externalTimeSource)
		            {
		               // Setting the "UTC" or Absolute Start Time to an External Time. 
                     tDouble = slotValue;
                     // External times are in seconds, and the absolute start time is in 100 ns
                     // ticks: 1.5 s gives 15,000,000.
                     UTCAbsoluteStartTime = Convert.ToInt64(tDouble * 10000000);
		            }
		            else 
		            {
		               // Setting the "UTC" or Absolute Start Time to the current time.
                     long tTimeStamp = 0;
                     tDouble = GetTimeInDouble(ref tTimeStamp, true);
                     UTCAbsoluteStartTime = tTimeStamp;
		            }

		            // The start time reference of zero should now be set either to an externally set value
		            // OR, to the current time once.
		            // ...so wherever timeStartRef is zero, it gets set to either externally or current "now" time.
                  TimeStartReference = tDouble;

                  _activeStartTime = 0.0;
               }
               else
               {
                  // Later traces store their start as an offset from the reference. For example,
                  // reference 100 s and now 102.5 s give 2.5.
                  tDouble = externalTimeSource ? slotValue : GetTimeInDouble();
                  // This begins the storing of start time deltas in array - the first one's a 0.0,
                  // the rest are differences from the original "now" time.
                  _activeStartTime = tDouble - TimeStartReference;
               }

               if (m_traceStorage != null)
               {
                  m_traceStorage.SetStartArrayValueAtIndex(_storageIndex, indexOFA, _activeStartTime);
               }

               value = m_traceStorage == null ? double.NaN : m_traceStorage.GetLocalStartArrayValueAtIndex(_storageIndex, indexOFA);

               
            }
         }

         // When nothing is prepared, the given slotValue is returned unchanged.
         return value;
      }

      public virtual void UpdateHistoricalData(bool skipUpdate)
      {
         if (m_traceStorage != null)
         {
            if (!skipUpdate && !m_directAccessStorage && _storageOn)
            {
               double t = GetTimeInDouble();
               double slotStart = m_traceStorage == null ? double.NaN : m_traceStorage.GetLocalStartArrayValueAtIndex(_storageIndex, 0);
               // The stop time is set just before the store so the stored slot carries it. It is
               // then reset to NaN for the next live trace.
               _activeStopTime = t - TimeStartReference;

                  m_traceStorage.SetStopArrayValueAtIndex(_storageIndex, 0, _activeStopTime);
               

               StoreNextTraceToStorage(0, m_amp, m_length,
                                    slotStart, 0, false, true, false, false);

                  m_traceStorage.SetStopArrayValueAtIndex(_storageIndex, 0, Double.NaN);
            }
         }
      }

      public virtual void StoreNextTraceToStorage(int indexOffset, double[] arrayToStore, int sizeOfData,
         double slotValue, int slotIndex, bool storeSlotValue,  bool publishUpdate, bool inPlace, bool overWrite)
      {
         if (m_traceStorage != null)
         {
            double dSlotValue = 0;
            if (storeSlotValue)
            {
               // With storeSlotValue, the slot value is treated as an external time and forces the
               // preparation.
               dSlotValue = PrepareHistoricalData(true, true, slotValue, slotIndex, inPlace);
            }
            else
            {
               dSlotValue = m_traceStorage == null ? double.NaN : m_traceStorage.GetLocalStartArrayValueAtIndex(_storageIndex, slotIndex);
            }

            m_traceStorage.StoreNextArray(_storageIndex, indexOffset,
               arrayToStore, sizeOfData, dSlotValue, slotIndex, publishUpdate, inPlace, overWrite);

         }
      }


      /// <summary>
      /// A zero reference makes the next prepared trace start a new time base.
      /// </summary>
      public void ClearStartTimeReference()
      {
         TimeStartReference = 0;
      }

      /// <summary>
      /// If storage is on, data will be automatically stored in the slot numbers as passed in
      /// in plotAll (if you are using plotAll)
      /// </summary>
      public bool StorageOn
      {
         get { return _storageOn; }
         set
         {
            _storageOn = value;

            // Turning storage off also returns to slot 0.
            if (!_storageOn)
               SlotNumber = 0;
         }
      }

      /// <summary>
      /// Which slot is this in the array collection (z axis number)
      /// </summary>
      public int SlotNumber
      {
         get { return m_currentSlot; }
         // While storage is off, the slot number stays 0 whatever is assigned.
         set { m_currentSlot = _storageOn ? value : 0; }
      }

      /// <summary>
      /// Set and get the maximum number of traces per slot.  This is not guaranteed
      /// because the performance monitor can override this size, increasing it significantly
      /// </summary>
      public int MaxStorageWidth
      {
         get { return m_maxStorageWidth; }
         set 
         {
            m_maxStorageWidth = value;
            // Changing the width reinitializes the storage entry with the current slot count.
            if (m_traceStorage != null)
            {
                  m_traceStorage.InitializeStorage(_storageIndex, m_slots, m_maxStorageWidth);
               


            }
         }
      }

      /// <summary>
      /// Default width, used by Init and ClearScans.
      /// </summary>
      private int m_maxStorageWidth = 1001;

      /// <summary>
      /// Stays -1 until a storage constructor sets it.
      /// </summary>
      private int _storageIndex = -1;
      /// <summary>
      /// number of slots in the storage this spectrum uses
      /// </summary>
      public int StorageDepth
      {
         get 
         {
            int storageWidth = 1;

            if (m_traceStorage != null)
            {
               storageWidth = m_traceStorage.Size(_storageIndex);
            }

            return storageWidth; 
         }
      }

      /// <summary>
      /// Flag to turn off access to storage - stops full reset
      /// </summary>
      public bool DirectAccessStorage
      {
         get { return m_directAccessStorage; }
         set { m_directAccessStorage = value; }
      }

      #region History

      /// <summary>
      /// Clears the history of scans
      /// </summary>
      public void ClearScans()
      {
         ClearScans(false, false);
      }

      /// <summary>
      /// Clears the history of scans saving the time reference for data
      /// </summary>
      /// <param name="saveTimeReference"></param>
      public void ClearScans(bool saveCurrentTraceData, bool saveTimeReference)
      {
         // Storage is cleared only up to MaxStorageWidth points, with amplitudes set to -1000 and
         // times to NaN.
         int size = m_length <= m_maxStorageWidth ? m_length : m_maxStorageWidth;

         if (!saveTimeReference)
            ClearStartTimeReference();

         if (m_traceStorage != null)
         {
            m_traceStorage.ClearAndDefault(_storageIndex, size, -1000, Double.NaN);
         }

         // The live amplitudes use the same -1000 fill.
         if (!saveCurrentTraceData)
         {
            for (int i = 0; i < m_length; i++)
               m_amp[i] = -1000;
         }


      }

		public void LoadBlockOfArrays(long startIndex, long stopIndex)
		{
			if (m_traceStorage != null)
			{
				m_traceStorage.GetBlockOfArrays(_storageIndex, startIndex, stopIndex);
			}
		}

		public void SpectrumDataHasBeenRead()
      {
         if (m_traceStorage != null)
         {
            m_traceStorage.DecrementDataToRead(_storageIndex);
         }
      }

      public void AddDataToRead(int amountOfData)
      {
         m_traceStorage.AddDataToRead(_storageIndex, amountOfData);
      }

      /// <summary>
      /// After one is done with reading multiple sets of data from storage, it is good
      /// to reset the amount to read back to 1 (latest) in preparation for the next time
      /// automated data read happens
      /// </summary>
      public void ResetDataToRead()
      {
         if (m_traceStorage != null)
         {
            m_traceStorage.ResetDataToRead(_storageIndex);
         }
      }

      #endregion

      public virtual void PrepareResources()
      {
         if (m_traceStorage != null)
         {
            // Reallocates storage and hooks its cleared-history event; ReleaseResources undoes
            // both.
            m_traceStorage.ReallocateStorage(_storageIndex, m_maxStorageWidth);
         }

         if (m_traceStorage != null)
         {
            m_traceStorage.ConnectClearedTraceHistoryEvent(_storageIndex, ScansClearedByStorage);
         }
      }

      public virtual void ReleaseResources()
      {
         if (m_traceStorage != null)
         {
            m_traceStorage.DisconnectClearedTraceHistoryEvent(_storageIndex);
            m_traceStorage.DeallocateStorage(_storageIndex);
         }
      }

      protected void ScansClearedByStorage(object o, EventArgs e)
      {
         // Re-raises the storage's cleared event with this trace as the sender.
         if (ClearedTraceHistory != null)
         {
            ClearedTraceHistory(this, EventArgs.Empty);
         }
      }

      protected double GetStartTimeAtIndex(int slotIndex)
      {
         double value;
         
         // Slot 0 reads the live fields and other slots read storage; without storage they give
         // NaN.
         if (slotIndex == 0)
		   {
			   value = _activeStartTime;
		   }
		   else
		   {
             value = m_traceStorage == null ? double.NaN : m_traceStorage.GetStartArrayValueAtIndex(_storageIndex, slotIndex);
		   }
		   return value;
      }

      protected double GetStopTimeAtIndex(int slotIndex)
      {
         double value;
         
         if (slotIndex == 0)
         {
            value = _activeStopTime;
         }
        else
        {
                value = (m_traceStorage == null) ? double.NaN : m_traceStorage.GetStopArrayValueAtIndex(_storageIndex, slotIndex);
        }

        return value;
      }

   }
}
