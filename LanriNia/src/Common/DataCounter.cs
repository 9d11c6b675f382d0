/*
 * Keeps a rolling traffic history of thirty cells, one per ten-second period, so the queue covers
 * about five minutes. Start fills the queue and starts a timer, and each tick appends a fresh
 * current cell and drops the oldest. SetReceived and SetSend add byte counts to whichever cell is
 * current at that moment. SetReceived also stamps the time that GetTimeFromLastDataReceived
 * measures from.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace LanriNia.Common
{
    internal class DataCounter
    {
        private const int POINTS_NUMBER = 30;
        private Timer _timer;
        private DateTime _lastEraseDate = DateTime.Now;
        private ConcurrentQueue<DatePeriodInfo> _statistic = new ConcurrentQueue<DatePeriodInfo>();
        private DatePeriodInfo _currentCell = new DatePeriodInfo();
        private long _lastReceivedDate = 0;

        private static TimeSpan TickInterval = TimeSpan.FromSeconds(10);
        public ConcurrentQueue<DatePeriodInfo> Periods => _statistic;

        public void Start()
        {
            _statistic.Clear();

            // Starts at 1 so that 29 empty cells plus the current one make exactly POINTS_NUMBER;
            // Periods yields them oldest first.
            for (int i = 1; i < POINTS_NUMBER; i++)
            {
                _statistic.Enqueue(new DatePeriodInfo());
            }

            _currentCell = new DatePeriodInfo();
            _statistic.Enqueue(_currentCell);

            _timer = new Timer(TimerTick);
            _lastEraseDate = DateTime.Now;
            _timer.Change(TickInterval, TickInterval);

            // Resets the last-received stamp so the idle time is measured from Start until the
            // first data arrives.
            Interlocked.Exchange(ref _lastReceivedDate, Stopwatch.GetTimestamp());
        }

        private void TimerTick(object? state)
        {
            // A new cell opens only when at least TickInterval has passed on the wall clock since
            // the previous one was opened.
            if (DateTime.Now - _lastEraseDate >= TickInterval)
            {
                _lastEraseDate = DateTime.Now;
                _currentCell = new DatePeriodInfo();
                _statistic.Enqueue(_currentCell);

                // Each tick adds at most one cell, so one dequeue keeps the count at
                // POINTS_NUMBER.
                if (_statistic.Count > POINTS_NUMBER)
                {
                    _statistic.TryDequeue(out _);
                }
            }
        }

        public void SetReceived(long received)
        {
            _currentCell.AddTotalReceived(received);
            Interlocked.Exchange(ref _lastReceivedDate, Stopwatch.GetTimestamp());
        }

        public TimeSpan GetTimeFromLastDataReceived()
        {
            // Converts Stopwatch ticks to seconds: with a Frequency of 10,000,000, a difference of
            // 25,000,000 ticks gives 2.5 s.
            return TimeSpan.FromSeconds(
                (Stopwatch.GetTimestamp() - _lastReceivedDate) / (double)Stopwatch.Frequency);
        }

        public void SetSend(long sent)
        {
            _currentCell.AddTotalSent(sent);
        }

        public void SetError(long errors)
        {
            
        }

        public void Stop()
        {
            _timer?.Change(-1, -1);
        }
    }
}
