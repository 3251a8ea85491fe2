/*
 * Collects copies of the raw IQ, bin, bucket and float-pair list data from successive FFTs,
 * together with the sweep and FFT configurations that produced them. It saves or loads the whole
 * bundle with BinaryFormatter, optionally through a Deflate stream. The Append methods copy their
 * input, so callers may reuse their buffers. Setup swaps in new configurations and empties the
 * collections before a new run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;

namespace Agilent.SA.GPSA
{
    [Serializable]
    public class FftDataBundle
    {
        public List<float[]> RawIq {get; set;}
        public List<float[]> Bins {get; set;}
        public List<double[]> Buckets {get; set;}
        public List<List<Tuple<float,float>>> Siglocks {get; set;}
        public SweepSpec      SweepConfig;
        public FftSweepSpec   FftConfig;

        public FftDataBundle()
        {
            SweepConfig = new SweepSpec();
            FftConfig = new FftSweepSpec();
            RawIq = new List<float[]>();
            Bins = new List<float[]>();
            Buckets = new List<double[]>();
            Siglocks = new List<List<Tuple<float,float>>>();
            // The constructor installs small default configurations and runs them through Setup.
            SweepConfig.dataAmount = 11; // buckets
            FftConfig.fftPerSpan = 1;
            FftConfig.fftLength = 32;
            Setup(SweepConfig, FftConfig);
        }
        public void Clear()
        {
            RawIq = null;
            Bins = null;
            Buckets = null;
            Siglocks = null;
        }

        public void Setup(SweepSpec spec, FftSweepSpec fftSpec)
        {
            SweepConfig = spec;
            FftConfig = fftSpec;
            // RawIq and Bins are emptied in place, while Buckets and Siglocks become new lists,
            // with Buckets presized to the simultaneous trace count.
            RawIq.Clear();
            Bins.Clear();
            Buckets = new List<double[]>(spec.simultaneousTraces);
            Siglocks = new List<List<Tuple<float, float>>>();
        }
        public void AppendIq(float[] buffer, int length)
        {
            // Copies only the first length values; a length beyond the buffer makes Array.Copy
            // throw, and zero adds an empty array.
            float[] localBuffer = new float[length];
            Array.Copy(buffer, localBuffer, length);
            RawIq.Add(localBuffer);
        } 
        public void AppendBins(float[] buffer, int length)
        {
            float[] localBuffer = new float[length];
            Array.Copy(buffer, localBuffer, length);
            Bins.Add(localBuffer);
        }
        public void AppendBuckets(double[] buffer, int length)
        {
            double[] localBuffer = new double[length];
            Array.Copy(buffer, localBuffer, length);
            Buckets.Add(localBuffer);
        }
        public void AppendSiglocks(List<Tuple<float, float>> siglocks)
        {
            // The list is copied but its tuples are shared, which suffices because Tuple is
            // immutable.
            List<Tuple<float,float>> localSiglocks = new List<Tuple<float, float>>(siglocks.Count);
            localSiglocks.AddRange(siglocks);
            Siglocks.Add(localSiglocks);
        }
        public void Store(string fileName, bool compress)
        {
            Stream fs = null;
            Stream strm = null;

            // FileMode.Create overwrites an existing file; any exception is swallowed, so a failed
            // save returns without notice and may leave a partial file.
            try
            {
                IFormatter formatter = new BinaryFormatter();
                fs = new FileStream(fileName, FileMode.Create);
                strm = compress ? new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Compress) : fs;
                formatter.Serialize(strm, this);
                // Closing the Deflate stream first flushes its final compressed block; the finally
                // block closes both streams again, which Close tolerates.
                strm.Close();
                fs.Close();
            }
            catch(Exception)
            {
                return;
            }
            finally
            {
                if (strm != null)
                    strm.Close();
                if (fs != null)
                    fs.Close();
            }
        }
        public static FftDataBundle Recall(string fileName, bool compress)
        {
            FftDataBundle newData = null;

            Stream fs = null;
            Stream strm = null;
            // Unlike Store, exceptions from opening, decompressing, deserializing or the cast
            // reach the caller, and compress must match the value used when storing.
            try
            {
                IFormatter formatter = new BinaryFormatter();
                fs = new FileStream(fileName, FileMode.Open);
                strm = compress ? new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Decompress) : fs;
                object obj = formatter.Deserialize(strm);
                newData = (FftDataBundle)obj;
            }
            finally
            {
                if (strm != null)
                    strm.Close();
                if (fs != null)
                    fs.Close();
            }
            return newData;
        }
    }
}
