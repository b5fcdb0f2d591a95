/*
 * Records timestamped raw readings from several analog channels and tracks each channel's observed
 * minimum and maximum. It counts complete pulls per channel and later turns the recorded samples
 * into a monotone lookup table for one channel. AddSample updates all per-channel state and
 * appends to the sample history. PullCount, TargetReached and TryGetCalibration read that state.
 * TryComputeLut rescales the history with BuildScaled, cuts it into timed sweeps with
 * ExtractSweeps, takes the per-point median and then forces the table to rise with a minimum
 * slope. Reset clears everything so a new session can start.
 */
using System;

namespace FenviFen
{

    public sealed class AnalogLinearizer
    {
        /// <summary>
        /// Clamped to at least 1, so every per-channel array has at least one slot; all arrays use
        /// this length.
        /// </summary>
        private readonly int _channelCount;

        /// <summary>
        /// Minimum raw span a channel must cover before pulls are counted or calibration is
        /// reported.
        /// </summary>
        private const int MinRangeADC = 5000;
        /// <summary>
        /// Upper bound of the scaled domain; scaled samples and LUT entries are both clamped to
        /// 0..11332.
        /// </summary>
        private const int DeadzoneMaxRange = 11332;
        /// <summary>
        /// A sweep's endpoints must differ by at least 60% of the scaled range seen, and its tick
        /// difference must fall between MinSweepMs and MaxSweepMs.
        /// </summary>
        private const double MinSweepSpan = 0.6;
        private const int MinSweepMs = 700;
        private const int MaxSweepMs = 6000;
        public const int MinGoodSweeps = 3;

        /// <summary>
        /// Per channel, _cycState is 0 while waiting for the high zone and 1 while waiting to
        /// return to the low zone; a pull is counted on that return.
        /// </summary>
        private readonly int[] _pullCount;
        private readonly int[] _cycState;
        private readonly int[] _rawMin;
        private readonly int[] _rawMax;
        /// <summary>
        /// The first sample of each channel is its rest value, and it decides which end counts as
        /// low.
        /// </summary>
        private readonly int[] _startVal;
        private readonly bool[] _haveStart;

        /// <summary>
        /// Parallel histories: _ticks[i] is the timestamp of the snapshot _raw[i].
        /// </summary>
        private readonly System.Collections.Generic.List<uint> _ticks =
            new System.Collections.Generic.List<uint>();
        private readonly System.Collections.Generic.List<int[]> _raw =
            new System.Collections.Generic.List<int[]>();

        public AnalogLinearizer(int channelCount)
        {
            _channelCount = Math.Max(1, channelCount);
            _pullCount = new int[_channelCount];
            _cycState = new int[_channelCount];
            _rawMin = new int[_channelCount];
            _rawMax = new int[_channelCount];
            _startVal = new int[_channelCount];
            _haveStart = new bool[_channelCount];
        }

        public int ChannelCount { get { return _channelCount; } }

        public int SampleCount { get { return _ticks.Count; } }

        /// <summary>
        /// Each LUT step must be at least 45% of the average step, and the first and last 8% of
        /// each sweep's duration are dropped.
        /// </summary>
        private const double MinSlopeFactor = 0.45;
        private const double TrimFraction = 0.08;

        public void Reset()
        {
            _ticks.Clear();
            _raw.Clear();
            for (int c = 0; c < _channelCount; c++)
            {
                _pullCount[c] = 0;
                _cycState[c] = 0;
                _rawMin[c] = 0;
                _rawMax[c] = 0;
                _startVal[c] = 0;
                _haveStart[c] = false;
            }
        }

        /// <summary>
        /// Null input and a tick equal to the previous one are ignored; missing channels are padded
        /// with 0 and extra entries are dropped.
        /// </summary>
        public void AddSample(uint tick, int[] channelRaw)
        {
            if (channelRaw == null) return;

            if (_ticks.Count > 0 && tick == _ticks[_ticks.Count - 1])
                return;

            int[] snap = new int[_channelCount];
            for (int c = 0; c < _channelCount; c++)
                snap[c] = c < channelRaw.Length ? channelRaw[c] : 0;
            _ticks.Add(tick);
            _raw.Add(snap);

            for (int c = 0; c < _channelCount; c++)
            {
                int raw = snap[c];

                if (!_haveStart[c])
                {
                    _haveStart[c] = true;
                    _startVal[c] = raw;
                    _rawMin[c] = raw;
                    _rawMax[c] = raw;
                }
                if (raw < _rawMin[c]) _rawMin[c] = raw;
                if (raw > _rawMax[c]) _rawMax[c] = raw;

                // Example: min 1000 and max 9000 give rng 8000, lowZ 3000 and highZ 7000, so only
                // the outer quarters count as zones.
                int rng = _rawMax[c] - _rawMin[c];
                if (rng >= MinRangeADC)
                {
                    // Normal means the rest value sits closer to the minimum; if it is closer to
                    // the maximum, the roles of the zones swap.
                    bool normal = (_startVal[c] - _rawMin[c]) <= (_rawMax[c] - _startVal[c]);
                    int lowZ = _rawMin[c] + rng / 4;
                    int highZ = _rawMax[c] - rng / 4;
                    bool insideLow = normal ? (raw <= lowZ) : (raw >= highZ);
                    bool insideHigh = normal ? (raw >= highZ) : (raw <= lowZ);

                    if (_cycState[c] == 0 && insideHigh)
                    {
                        _cycState[c] = 1;
                    }
                    else if (_cycState[c] == 1 && insideLow)
                    {
                        _pullCount[c]++;
                        _cycState[c] = 0;
                    }
                }
            }
        }

        public int PullCount(int channel)
        {
            if (channel < 0 || channel >= _channelCount) return 0;
            return _pullCount[channel];
        }

        /// <summary>
        /// Every channel must reach the target, so the channel with the fewest pulls decides the
        /// result; target 0 or less is always met.
        /// </summary>
        public bool TargetReached(int target)
        {
            for (int c = 0; c < _channelCount; c++)
                if (_pullCount[c] < target) return false;
            return true;
        }

        public bool TryGetCalibration(int channel,
                                      out int min, out int max, out bool inverted)
        {
            min = 0; max = 0; inverted = false;
            if (channel < 0 || channel >= _channelCount) return false;
            if (_rawMax[channel] - _rawMin[channel] < MinRangeADC) return false;

            min = _rawMin[channel];
            max = _rawMax[channel];
            // This uses the same comparison as the normal flag in AddSample, negated, so a rest
            // value exactly midway counts as not inverted.
            inverted = (_startVal[channel] - _rawMin[channel]) >
                       (_rawMax[channel] - _startVal[channel]);
            return true;
        }

        public int CountGoodSweeps(int channel)
        {
            double[] scaled;
            if (!BuildScaled(channel, out scaled)) return 0;
            // A grid size of 17 means only segments of at least 17 samples count, which can differ
            // from the filter that TryComputeLut applies with its own lutSize.
            return ExtractSweeps(_ticks, scaled, 17).Count;
        }

        public bool TryComputeLut(int channel, int lutSize,
                                  out ushort[] lut, out string status)
        {
            lut = null; status = null;
            if (lutSize < 2) { status = "Bad LUT size."; return false; }

            double[] scaled;
            if (!BuildScaled(channel, out scaled))
            {
                status = string.Format("Channel {0}: not enough movement.", channel + 1);
                return false;
            }

            var sweeps = ExtractSweeps(_ticks, scaled, lutSize);
            if (sweeps.Count < MinGoodSweeps)
            {
                status = string.Format(
                    "Channel {0}: need {1}+ clean sweeps (got {2}).",
                    channel + 1, MinGoodSweeps, sweeps.Count);
                return false;
            }

            double[] lutF = new double[lutSize];
            double[] col = new double[sweeps.Count];
            for (int i = 0; i < lutSize; i++)
            {
                // Taking the median across sweeps at each grid point keeps one bad sweep from
                // skewing the table.
                for (int s = 0; s < sweeps.Count; s++) col[s] = sweeps[s][i];
                lutF[i] = Median(col);
            }

            // The first pass makes the table strictly rising by at least 1 unit per step, starting
            // from 0.
            lutF[0] = 0.0;
            for (int i = 1; i < lutSize; i++)
                if (lutF[i] < lutF[i - 1] + 1.0) lutF[i] = lutF[i - 1] + 1.0;

            double span = lutF[lutSize - 1];
            // Example: span 11000 and lutSize 33 give an average step of 343.75 and a minimum step
            // of about 154.7.
            double minSlope = (span / (lutSize - 1)) * MinSlopeFactor;
            for (int i = 1; i < lutSize; i++)
                if (lutF[i] - lutF[i - 1] < minSlope) lutF[i] = lutF[i - 1] + minSlope;

            // The slope floor can push the last entry above span, so the whole table is scaled
            // back to end at span.
            if (lutF[lutSize - 1] > 1.0 && span > 1.0)
            {
                for (int i = 0; i < lutSize; i++)
                    lutF[i] = lutF[i] * span / lutF[lutSize - 1];
            }
            lutF[0] = 0.0;

            lut = new ushort[lutSize];
            for (int i = 0; i < lutSize; i++)
            {
                double v = lutF[i];
                if (v < 0.0)     v = 0.0;
                // Values are clamped to the scaled domain before rounding so they fit the ushort
                // range.
                if (v > DeadzoneMaxRange) v = DeadzoneMaxRange;
                lut[i] = (ushort)Math.Round(v);
            }

            status = string.Format("Channel {0}: built from {1} sweeps.",
                                   channel + 1, sweeps.Count);
            return true;
        }

        private bool BuildScaled(int channel, out double[] scaled)
        {
            scaled = null;
            int rawMin, rawMax; bool inverted;
            if (!TryGetCalibration(channel, out rawMin, out rawMax, out inverted))
                return false;

            int range = rawMax - rawMin;
            if (range <= 0) return false;

            int n = _raw.Count;
            scaled = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Example: rawMin 1000, range 8000 and raw 5000 give 4000 * 11332 / 8000 = 5666.
                // Inversion is not applied here, because ExtractSweeps orients each sweep itself.
                double s = (_raw[i][channel] - rawMin) * (double)DeadzoneMaxRange / range;
                if (s < 0.0)     s = 0.0;
                if (s > DeadzoneMaxRange) s = DeadzoneMaxRange;
                scaled[i] = s;
            }
            return true;
        }

        private static System.Collections.Generic.List<double[]> ExtractSweeps(
            System.Collections.Generic.List<uint> ticks, double[] val, int lutSize)
        {
            var result = new System.Collections.Generic.List<double[]>();
            int n = val.Length;
            // At least 20 samples and a scaled span of 4000 are needed before any sweep is looked
            // for.
            if (n < 20) return result;

            double[] t = new double[n];
            for (int i = 0; i < n; i++) t[i] = ticks[i];

            double vMin = double.MaxValue, vMax = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (val[i] < vMin) vMin = val[i];
                if (val[i] > vMax) vMax = val[i];
            }
            double range = vMax - vMin;
            if (range < 4000.0) return result;

            // Turning points are found on a 5-sample moving average, but sweep endpoints and
            // points are read from the unsmoothed values.
            double[] smooth = Smooth(val, 5);
            // The 15% margins act as hysteresis. With a range of 11332, low is about 1700 above
            // vMin and high is about 1700 below vMax.
            double leaveMargin = 0.15 * range;

            double low  = vMin + leaveMargin;
            double high = vMax - leaveMargin;
            double mid  = vMin + 0.5 * range;

            var extr = new System.Collections.Generic.List<int>();
            // In state 0 the code tracks the lowest point so far and records it as a turning point
            // once the signal crosses high; state 1 does the reverse. Index 0 and n - 1 are also
            // added, so partial edge segments become candidates.
            int state  = (smooth[0] < mid) ? 0 : 1;
            int extrIx = 0;
            double extrVal = smooth[0];
            extr.Add(0);

            for (int i = 1; i < n; i++)
            {
                if (state == 0)
                {
                    if (smooth[i] < extrVal) { extrVal = smooth[i]; extrIx = i; }
                    if (smooth[i] > high)
                    {
                        extr.Add(extrIx);
                        state = 1; extrVal = smooth[i]; extrIx = i;
                    }
                }
                else
                {
                    if (smooth[i] > extrVal) { extrVal = smooth[i]; extrIx = i; }
                    if (smooth[i] < low)
                    {
                        extr.Add(extrIx);
                        state = 0; extrVal = smooth[i]; extrIx = i;
                    }
                }
            }
            extr.Add(n - 1);

            for (int e = 0; e + 1 < extr.Count; e++)
            {
                int i0 = extr[e], i1 = extr[e + 1];
                // A segment must hold at least lutSize samples, so every grid cell has data to
                // interpolate from.
                if (i1 - i0 < lutSize) continue;
                if (Math.Abs(val[i1] - val[i0]) < MinSweepSpan * range) continue;

                double duration = t[i1] - t[i0];
                if (duration < MinSweepMs || duration > MaxSweepMs) continue;

                bool rising = val[i1] > val[i0];

                var pts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, double>>(i1 - i0 + 1);
                for (int i = i0; i <= i1; i++)
                {
                    double uN = (t[i] - t[i0]) / duration;
                    if (uN < TrimFraction || uN > 1.0 - TrimFraction) continue;
                    // Falling sweeps have their time axis flipped, so in both directions u = 0 is
                    // the low end and u = 1 is the high end.
                    double u = rising ? uN : 1.0 - uN;
                    pts.Add(new System.Collections.Generic.KeyValuePair<double, double>(u, val[i]));
                }
                if (pts.Count < 4) continue;
                pts.Sort((x, y) => x.Key.CompareTo(y.Key));

                double[] atGrid = new double[lutSize];
                for (int k = 0; k < lutSize; k++)
                {
                    // The trimmed edges leave no points below 0.08 or above 0.92, so grid points
                    // there take the nearest end value and the table is flat at both ends.
                    double u = (double)k / (lutSize - 1);
                    atGrid[k] = InterpAtU(pts, u);
                }
                result.Add(atGrid);
            }
            return result;
        }

        /// <summary>
        /// Linear interpolation over points sorted by key, clamped to the first and last values;
        /// duplicate keys give f = 0 and return the earlier value.
        /// </summary>
        private static double InterpAtU(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, double>> pts, double u)
        {
            if (pts.Count == 0) return 0.0;
            if (u <= pts[0].Key) return pts[0].Value;
            if (u >= pts[pts.Count - 1].Key) return pts[pts.Count - 1].Value;
            for (int i = 1; i < pts.Count; i++)
            {
                if (u <= pts[i].Key)
                {
                    double u0 = pts[i - 1].Key, u1 = pts[i].Key;
                    double v0 = pts[i - 1].Value, v1 = pts[i].Value;
                    double f = (u1 > u0) ? (u - u0) / (u1 - u0) : 0.0;
                    return v0 + f * (v1 - v0);
                }
            }
            return pts[pts.Count - 1].Value;
        }

        private static double[] Smooth(double[] x, int win)
        {
            int n = x.Length;
            double[] y = new double[n];
            int h = win / 2;
            for (int i = 0; i < n; i++)
            {
                double sum = 0.0; int count = 0;
                for (int k = i - h; k <= i + h; k++)
                    if (k >= 0 && k < n) { sum += x[k]; count++; }
                y[i] = sum / count;
            }
            return y;
        }

        private static double Median(double[] a)
        {
            // Sorts a copy so the caller's column buffer keeps its order. An even count averages
            // the two middle values.
            double[] b = (double[])a.Clone();
            Array.Sort(b);
            int n = b.Length;
            return (n % 2 == 1) ? b[n / 2] : 0.5 * (b[n / 2 - 1] + b[n / 2]);
        }
    }
}
