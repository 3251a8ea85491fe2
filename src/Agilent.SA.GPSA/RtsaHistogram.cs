/*
 * Holds the density and brightness maps as two flat float arrays of width times height cells. They
 * are stored row by row, so cell (x, y) sits at x + y * width. AllocateSegments reserves both
 * arrays at their maximum size through the memory manager, and Resize sets the logical size in
 * use. Store and Load write and read height, width, density and brightness in that order, so the
 * two must change together.
 */
using System;
using Agilent.Common.MemoryManager;
using Agilent.SA.MAC;
using System.Runtime.Serialization;
using System.IO.Compression;
using System.IO;

namespace Agilent.SA.GPSA
{
    public class RtsaHistogram
    {
        /// <summary>
        /// Flat density map; the merge code reaches it through the segment's inner array and lower
        /// bound.
        /// </summary>
        [NonSerialized()] protected ArraySegmentEx<float> m_density;
        [NonSerialized()] protected ArraySegmentEx<float> m_bright;
        protected int m_height;
        protected int m_width;
        /// <summary>
        /// Capacity bounds fixed at construction and used only by AllocateSegments.
        /// </summary>
        protected int m_maxWidth;
        protected int m_maxHeight;
        private long _resultCounter = 0;

        public RtsaHistogram(int maxWidth, int maxHeight)
        {
            m_maxWidth = maxWidth;
            m_maxHeight = maxHeight;
            m_density = new ArraySegmentEx<float>();
            m_bright = new ArraySegmentEx<float>();
        }

        internal void AllocateSegments(ArrayManagerObserver observer)
        {
            // Reserves maxWidth * maxHeight cells for each map; 1001 by 301 gives 301301 floats
            // each.
            observer.AllocSegment(m_density, m_maxWidth * m_maxHeight);
            observer.AllocSegment(m_bright, m_maxWidth * m_maxHeight);
        }

        public ArraySegmentEx<float> DensityMap
        {
            get
            {
                return m_density;
            }
        }

        public ArraySegmentEx<float> BrightMap
        {
            get
            {
                return m_bright;
            }
        }

        public int Height
        {
            get { return m_height; }
        }
        public int Width
        {
            get { return m_width; }
        }
        /// <summary>
        /// Changes the size of the result map.
        /// </summary>
        public void Resize(int width, int height)
        {
            m_width = width;
            m_height = height;
            // This width and height feed the x + y * width indexing used by GetEntry and the merge
            // code.
            int len = width * height;
            m_density.Resize(len);
            m_bright.Resize(len);
        }

        public void Clear()
        {
            ClearSegment(m_density);
            ClearSegment(m_bright);
        }

        private static void ClearSegment(IArraySegmentEx<float> seg)
        {
            // Zeros only the segment's current length within its backing array, starting at its
            // lower bound.
            System.Array.Clear(seg.InnerArray(), seg.InnerLowerBound, seg.Length);
        }

        /// <summary>
        /// This method stores the histogram portion of the data in binary format.  Has the 
        /// amount of data remains relatively low at this level, this helps test storage 
        /// by saving to a CEV file.
        /// </summary>
        public void Store(Stream stream, IFormatter dest)
        {
            dest.Serialize(stream, m_height);
            dest.Serialize(stream, m_width);
            dest.Serialize(stream, m_density.ToArray());
            dest.Serialize(stream, m_bright.ToArray());
        }

        /// <summary>
        /// All this will load the histogram part of the results.  It assumes already 
        /// loaded trace, markers, IF span, etc.
        /// </summary>
        public void Load(Stream stream, IFormatter src)
        {
            // Reads the values in the order Store wrote them, starting with height.
            m_height = (int)src.Deserialize(stream);
            m_width = (int)src.Deserialize(stream);
            float[] data = (float[])src.Deserialize(stream);
            m_density.CopyFrom(data);
            data = (float[])src.Deserialize(stream);
            m_bright.CopyFrom(data);
        }

        public void GetEntry(int x, int y, out float density, out float bright)
        {
            // Row-major index: width 801, x 10 and y 2 give 1612.
            int i = x + y * m_width;
            bright = m_bright[i];
            density = m_density[i];
        }

        public long ResultCounter
        {
            get
            {
                return _resultCounter;
            }
            set
            {
                _resultCounter = value;
            }
        }
    }
}
