/*
 * Keeps a thread-safe exponential moving average of the values passed to Set. Set and Value take
 * the same Interlocked spinlock, so an update and a read never interleave and a read never sees a
 * half-written double.
 */
using System.Threading;

namespace AlviZa.FileTransferBLL.UploadBLL
{
    public class SmoothedValue
    {
        private double _value;       // current EMA
        private readonly double _alpha;
        private int _lock;           // spinlock int

        /// <summary>
        /// Alpha weights the newest sample: starting from 0 with alpha 0.9, Set(10) gives 9 and a
        /// second Set(10) gives 9.9.
        /// </summary>
        public SmoothedValue(double initialValue = 0.0, double alpha = 0.9)
        {
            _value = initialValue;
            _alpha = alpha;
        }

        public void Set(double newValue)
        {
            // Spinlock loop
            while (Interlocked.CompareExchange(ref _lock, 1, 0) != 0)
            {
                Thread.Yield(); // let other threads run while waiting
            }

            try
            {
                // EMA update
                _value = _alpha * newValue + (1.0 - _alpha) * _value;
            }
            finally
            {
                // Release lock
                Interlocked.Exchange(ref _lock, 0);
            }
        }

        public double Value()
        {
            // Spinlock loop
            while (Interlocked.CompareExchange(ref _lock, 1, 0) != 0)
            {
                Thread.Yield();
            }

            try
            {
                return _value;
            }
            finally
            {
                // Release lock
                Interlocked.Exchange(ref _lock, 0);
            }
        }
    }
}
