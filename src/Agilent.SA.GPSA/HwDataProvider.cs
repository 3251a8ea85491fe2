/*
 * Supplies noise-bandwidth factors and an averaging count from hardware capability data. The first
 * constructor calls fill two static fields under a type lock: a table from RBW shape to shape
 * name, and a capability snapshot, which is fetched only when a factory is passed and none is held
 * yet. GetNoiseBWFactor uses the shape name to find that shape's per-RBW table and snaps an
 * unlisted RBW to the nearest key. Without a snapshot it returns a fixed 1.06.
 */
using System;
using System.Collections;
using Agilent.Physics.NativeMemory;

using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.HWCapability;
namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Abstract IF data source thats handles data shared by all IF data sources
    /// </summary>
    public class HwDataProvider
    {
        /// <summary>
        /// Shared by all instances and null until a constructor gets a non-null factory.
        /// </summary>
        private static CompleteEventArgs m_hwData = null;
        private static Hashtable m_RbwShape;
        
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="hads">Shared phsics factory for requesting hwdata</param>
        public HwDataProvider(PhysicsRequestFactory hads)
        {
            Init(hads);

        }
        private void Init(PhysicsRequestFactory hads)
        {
            // Locking the type object serializes concurrent constructors while they check and fill
            // the static fields.
            lock (typeof(HwDataProvider))
            {
            if (m_RbwShape == null)
            {
                m_RbwShape = new Hashtable();
                m_RbwShape[RbwShape.kNormal]="Normal";
                m_RbwShape[RbwShape.kFlattop]="Flattop";
            }
            if (hads != null && m_hwData == null)
            {
                HWCapabilityRequest hwcap;
                hwcap = (HWCapabilityRequest)hads.ConstructRequest("HWCapability");
                m_hwData = hwcap.PreviewSettings();
                hwcap.Dispose();
                }
            }
        }
        /// <summary>
        /// Linear scan for the key closest to rBW, e.g. keys 1e3 and 3e3 with rBW 1.8e3 give 1e3
        /// (diff 800 against 1200); an empty table returns -1.
        /// </summary>
        private double RoundRBW(double rBW, Hashtable table)
        {
            double diff = double.MaxValue;
            double rbw = -1;

            foreach (double v in table.Keys)
            {
                if (Math.Abs(rBW - v) < diff)
                {
                    rbw = v;
                    diff = Math.Abs(rBW - v);
                }
            }
            return rbw;
        }
        /// <summary>
        /// HW provider method for noisebwfactor
        /// </summary>
        /// <param name="RbwShape"></param>
        /// <param name="rBW"></param>
        /// <returns></returns>
        public double GetNoiseBWFactor(RbwShape RbwShape, double rBW)
        {
            if (m_hwData == null)
            {
                return (1.06);
            }
            bool idx = m_hwData.RBWNoiseBW.Contains(m_RbwShape[RbwShape]);
            Hashtable r1 = (Hashtable)m_hwData.RBWNoiseBW[m_RbwShape[RbwShape]];
            idx = r1.Contains(rBW);

            double newRbw = rBW;
            if (!idx)
            {
                newRbw = RoundRBW(rBW, r1);
            }

            return ((double)r1[newRbw]);

        }
        /// <summary>
        /// HW provider method for Num averages
        /// </summary>
        /// <param name="rbwx"></param>
        /// <param name="vbw"></param>
        /// <returns></returns>
        public double CalcNavg(double rbwx, double vbw)
        {
            double A = 1.30;
            double B = 0.38;

            // Truncates toward zero: rbwx/vbw = 3 gives 1.30 + 1.14 = 2.44, so 2, returned as a
            // double.
            return ((int)(A + (B * rbwx / vbw)));
        }
    }
}
