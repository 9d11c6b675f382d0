/*
 * Holds the byte totals for one statistics period; Interlocked.Add lets the sender and receiver
 * tasks add to the same cell at once without losing updates.
 */
using System.Threading;

namespace LanriNia.Common
{
    internal class DatePeriodInfo
    {
        private long _totalSent;
        private long _totalReceived;

        public long TotalSent => _totalSent;
        public long TotalReceived => _totalReceived;

        public void AddTotalSent(long sent)
        {
            Interlocked.Add(ref _totalSent, sent);
        }

        public void AddTotalReceived(long received)
        {
            Interlocked.Add(ref _totalReceived, received);
        }
    }
}
