namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Reserve key (-9000) for absent values, stage data into here until a bin is complete, 
    /// then shunt over to the trace buffers
    /// May be faster to imbed this into the encoder, but that would only work on PvT polled data,
    /// not the async data form. Realtime mode is required here, PvT push is removed due to high speed.
    /// </summary>
    internal class SimplePeakDetector
    {
        private double _working;
        private int _remainingBins;
        private int _binsPerBucket;
        private int _validBuckets;

        public void Init(int binsPerBucket)
        {
            // -9000 marks an empty bucket, so bins at or below it never raise the peak.
            _working = -9000;
            _binsPerBucket = binsPerBucket;
            _remainingBins = _binsPerBucket;
            _validBuckets = 0;
        }

        /// <summary>
        /// State carries across calls, so a bucket may span several calls. Returns how many buckets
        /// are filled, capped at bucketLen. Once all are full, calls do nothing until Init.
        /// </summary>
        public int Run(double[] bins, int binStart, int num, double[] buckets, int bucketLen)
        {
            //No more data processing if the end of the buckets has been reached
            if (_validBuckets >= bucketLen)
            {
                return bucketLen;
            }

            var binOverflow = binStart + num;
            var n = binStart;
            while (n < binOverflow)
            {
                if (bins[n] > _working)
                {
                    _working = bins[n];
                }

                _remainingBins--;
                if (_remainingBins > 0)
                {
                    n++;
                    continue;
                }

                // Close off bucket
                buckets[_validBuckets] = _working;
                _working = -9000;
                _validBuckets++;

                if (_validBuckets >= bucketLen)
                {
                    return bucketLen;
                }

                // Only a count that reached exactly zero consumes the bin. If binsPerBucket is
                // zero or less, the same bin keeps closing buckets until they fill.
                if (_remainingBins == 0)
                {
                    n++;
                }

                _remainingBins = _binsPerBucket;
            }
            return _validBuckets;
        }
    }
}
