using Agilent.SA.Instrument.Shared;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Manages the band functions of the markers
    /// </summary>
    public class BandFunctionHandler
    {
        private Marker[] m_markerList;

        private IBandFunction[] m_bandFunctions;
        private BandFunctionMode[] m_bandFctMode;
        
        /// <summary>
        /// Result list that maps the band function to the marker index
        /// </summary>
        private IBandFunction[] m_bandFctList;
        
        public BandFunctionHandler(int numMarkers, HwDataProvider hwData)
        {
            System.Type eType = typeof(BandFunctionMode);
            // There is one shared calculator per mode, indexed by (int)mode, so the enum values
            // must run from 0 without gaps.
            m_bandFunctions = new IBandFunction[System.Enum.GetValues(eType).Length];
            m_bandFctMode = new BandFunctionMode[numMarkers];

            // Per-marker holders keep each marker's inputs and results apart from the shared
            // per-mode calculators.
            m_bandFctList = new BaseBandFunction[numMarkers];

            // Some band functions have the same set of calculated results
            for (var i = 0; i < numMarkers; i++)
            {
                m_bandFctList[i] = new BaseBandFunction(hwData);
            }

            m_bandFunctions[(int)BandFunctionMode.BandDensity] = new BandDensity(hwData);

            m_bandFunctions[(int)BandFunctionMode.BandNoise] = new BandNoise(hwData);
            m_bandFunctions[(int)BandFunctionMode.BandPower] = new BandPower(hwData);
            m_bandFunctions[(int)BandFunctionMode.BandOff] = new BandOff(hwData);
            for (var i = 0; i < numMarkers; i++)
            {
                // Every marker starts with its band function off.
                m_bandFctMode[i] = BandFunctionMode.BandOff;
            }
        }

        public void UpdateInputs(Marker[] markerList, UserTrace[] userTrace)
        {
            m_markerList = markerList;

            int numFunMarks = m_bandFctMode.Length;
            for (int i = 0; i < numFunMarks; i++)
            {
                Marker func = m_markerList[i];
                IBandFunction bf = m_bandFctList[i];
                // TraceNum is 1-based. markerList and userTrace must cover every marker index.
                bf.TraceData = userTrace[func.TraceNum - 1].Output;
                bf.XPosition = func.X;
                bf.Width = func.Width;
                bf.ZIndex = func.ZIndex;
            }
        }

        /// <summary>
        /// Calculate the power in the band of the function markers
        /// </summary>
        public void Execute()
        {
            // UpdateInputs must run first, because m_markerList is only set there.
            for (int i = 0; i < m_bandFctMode.Length; i++)
            {
                if (m_bandFctMode[i] != BandFunctionMode.BandOff)
                {
                    // One calculator serves every marker in the same mode. Inputs are loaded just
                    // before Execute, and results are copied out before the next marker reuses it.
                    IBandFunction function = m_bandFunctions[(int)m_bandFctMode[i]];

                    function.XPosition = m_bandFctList[i].XPosition;
                    function.Width = m_bandFctList[i].Width;
                    function.ZIndex = m_bandFctList[i].ZIndex;
                    function.TraceData = m_bandFctList[i].TraceData;
                    function.Execute();

                    // Valid is always copied. Y and Result are updated only when valid and the
                    // marker mode is not Nrma.
                    m_bandFctList[i].Valid = function.Valid;
                    // if the Function results are valid, update the function readout
                    // otherwise, keep marker readout as is
                    // do not update readout for NDB
                    if (function.Valid && (m_markerList[i].Mode != MarkerMode.Nrma))
                    {
                        m_markerList[i].Y = function.Y;
                        m_bandFctList[i].Result = function.Result;
                    }
                }
            }
        }

        public BandFunctionMode[] Mode
        {
            // This returns the live array, so writing an element changes that marker's mode.
            get { return m_bandFctMode; }
        }

        /// <summary>
        /// Result list that maps the band function to the marker index
        /// </summary>
        public IBandFunction[] Items
        {
            get { return m_bandFctList; }
        }
    }
}
