/*
 * Keeps two exponentially smoothed rates under one lock. Report measures how often completions
 * arrive. Schedule decides whether one more start is allowed while keeping the smoothed start rate
 * below TargetRate. Each new sample is the inverse of the seconds since the previous event,
 * weighted 0.3 against 0.7 for the old value.
 */
using System;

namespace BRIVOTEC.Consensus.Statistics
{
    public class RateComputer
    {
        public const double SmoothingFactor = 0.3;

        private readonly object _syncroot = new object();

        private DateTime _lastm;
        private DateTime _lasts;

        private double _ratem;
        private double _rates;

        public double TargetRate { get; set; }

        public double ScheduledRate => _rates;
        public double CurrentRate => _ratem;

        public RateComputer()
        {
        }

        public void Report()
        {
            lock (_syncroot)
            {
                var now = DateTime.UtcNow;
                if (DateTime.MinValue != _lastm)
                {
                    var dt = (now - _lastm).TotalSeconds;
                    if (dt > 0)
                    {
                        // Example: a previous rate of 2 per second and 0.25 s since the last
                        // report give 0.3 * 4 + 0.7 * 2 = 2.6.
                        _ratem = ComputeRate(_ratem, 1 / dt);
                    }
                }
                else
                {
                    _ratem = 0;
                }
                _lastm = now;
            }
        }

        private double ComputeRate(double previous, double newrate)
        {
            return SmoothingFactor * (newrate) + (1 - SmoothingFactor) * (previous);
        }

        public bool Schedule()
        {
            bool result = false;
            lock (_syncroot)
            {
                var now = DateTime.UtcNow;
                double scheduledrate;
                if (DateTime.MinValue == _lasts)
                {
                    scheduledrate = 0;
                }
                else
                {
                    var dt = (now - _lasts).TotalSeconds;
                    scheduledrate = ComputeRate(_rates, 1 / dt);
                }
                // A refusal commits nothing, so the next try sees a longer gap and a lower rate.
                // The first call proposes 0 and is granted whenever TargetRate is positive.
                if (scheduledrate < TargetRate)
                {
                    _rates = scheduledrate;
                    result = true;
                    _lasts = now;
                }
            }
            return result;
        }
    }
}
