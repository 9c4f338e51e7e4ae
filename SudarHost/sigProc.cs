using System;

namespace SudarHost
{
    public static class sigProc
    {
        /// <summary>
        /// finds a peak near to a specified relative position (0-1).
        /// Works by cubic interpolating the fft in the relative region and looking for a maximum
        /// </summary>
        public static bool findPeak(float[] dat, float pos, out double x, out double y)
        {
            // pos is a fraction of the array, so it is scaled to a bin index here; the result x is
            // scaled back the same way.
            float targetX = pos * dat.Length;
            float bestX = 0, bestY = 0;
            // True means the data is rising from bin 0 to bin 1. A peak is the first step where
            // this changes from rising to not rising.
            bool lastNeg = dat[1] > dat[0];
            float deltaX = 1E6f;

            // dat needs at least 4 elements, because the cubic fit reads four neighbouring points.
            for (int r = 2; r < dat.Length; r++)
            {
                bool thisNeg = dat[r] > dat[r - 1];
                //if we have crossed zero then we are past a peak
                if (thisNeg == false && lastNeg == true)
                {
                    int basepoint;
                    // The turn is seen at r, so the top is near r-1. Starting at r-2 puts the top
                    // between points 1 and 2 of the four-point fit.
                    basepoint = r - 2;
                    //A peak next to the top end needs the same treatment
                    if (basepoint > dat.Length - 4)
                        basepoint = dat.Length - 4;
                    //If there is a really low frequency peak it hits the edge, so catch that and move away
                    if (basepoint < 1)
                        basepoint = 1;

                    float maxY = 0;
                    // CubicMaximize returns an offset from basepoint, or -1 when no maximum
                    // exists, so newX can fall just below basepoint.
                    float newX = basepoint + CubicMaximize(dat[basepoint], dat[basepoint + 1],
                    dat[basepoint + 2], dat[basepoint + 3], ref maxY);

                    //Now we continually refine, each time getting closer to the target.
                    //Once we have passed it, we are good to go
                    if (Math.Abs(newX - targetX) < deltaX)
                    {
                        bestX = newX;
                        deltaX = Math.Abs(newX - targetX);
                        bestY = maxY;
                        // Peaks are met in rising x order, so once one lies past the target, no
                        // later peak can be closer.
                        if (newX > targetX)
                            break;
                    }
                }
                lastNeg = thisNeg;
            }

            // If no peak is found, x and y stay 0. The method returns true in every case.
            x = bestX / dat.Length;
            y = bestY;
            return (true);
        }
        // y0-y3 are points on a curve.  Fit a cubic spline between 2 and 3 and return the X value of the
        // maximum.
        public static float CubicMaximize(float y0, float y1, float y2, float y3, ref float max)
        {
            float a, b, c, d;
            float p;
            float q;
            float r;

            //This is the definition of a CJS curve fit - there are variations
            a = (y0 / -6) + (y1 / 2) - (y2 / 2) + (y3 / 6);
            b = y0 - (5 * y1 / 2) + (2 * y2) - (y3 / 2);
            c = (-11 * y0 / 6) + (3 * y1) - (3 * y2 / 2) + (y3 / 3);
            d = y0;

            //we need to differentiate this function, so
            p = 3 * a;
            q = 2 * b;
            r = c;

            //Find the solutions for root of differential
            float under = q * q - 4.0f * p * r;
            if (under < 0)
                return (-1);
            float x1 = (-1 * q + (float)Math.Sqrt(under)) / (2 * p);
            float x2 = (-1 * q - (float)Math.Sqrt(under)) / (2 * p);

            //Which solution is the max?  Check gradient.
            float sol2deriv = 2 * p;
            float sol1deriv = q;

            //The second derivative must be negative if we found an actual maximum
            if (sol2deriv * x1 + sol1deriv < 0)
            {
                max = a * x1 * x1 * x1 + b * x1 * x1 + c * x1 + d;
                return (x1);
            }
            else
            {
                max = a * x2 * x2 * x2 + b * x2 * x2 + c * x2 + d;
                return (x2);
            }
        }
        // y0-y3 are points on a curve.  Fit a cubic spline between 2 and 3 and return interpolate
        // x is the position between y1 and y2 to interpolate
        public static float cubicInterpolate(float y0, float y1, float y2, float y3, float x)
        {
            float a, b, c, d;
            //This is the definition of a CJS curve fit - there are variations
            a = (y0 / -6) + (y1 / 2) - (y2 / 2) + (y3 / 6);
            b = y0 - (5 * y1 / 2) + (2 * y2) - (y3 / 2);
            c = (-11 * y0 / 6) + (3 * y1) - (3 * y2 / 2) + (y3 / 3);
            d = y0;

            // x is measured from y0, so values in [1,2] lie between y1 and y2.
            float x2 = x * x;
            float x3 = x2 * x;
            return (a * x3 + b * x2 + c * x + d);
        }
        //resample an fft at a particular frequency using cubic interpolation
        public static float interpolate(float[] dat, float binwidth, float freq)
        {
            float pos = freq / binwidth;
            // posi is one below the bin floor, so pos falls between posi+1 and posi+2. For bin
            // 10.4, posi = 9 and x = 1.4. The caller must keep posi+3 inside dat.
            int posi = (int)pos - 1;

            // Below bin 1 the fit starts at 0 and x becomes pos itself, in [0,1).
            if (posi < 0)
                posi = 0;

            return (cubicInterpolate(dat[posi], dat[posi + 1], dat[posi + 2], dat[posi + 3], pos - posi));
        }

        public static float interpolate(float[] dat, float bin)
        {
            int posi = (int)bin - 1;

            if (posi < 0)
                posi = 0;

            return (cubicInterpolate(dat[posi], dat[posi + 1], dat[posi + 2], dat[posi + 3], bin - posi));
        }
            //resample an fft m times more finely using cubic interpolation
            public static float[] interpolate(float[] dat, int length, int m)
        {
            float[] ret = new float[dat.Length * m];
            for (int r = 0; r < ret.Length; r++)
                ret[r] = interpolate(dat, (float)r / ret.Length * length);

            return (ret);
        }
        //FFT related funcitons
        public static float blackmanWindow(int n, int N)
        {
            // Symmetric form using N-1, so N must be greater than 1. Both ends (n = 0 and n = N-1)
            // get the same weight.
            double window;
            window = 0.42f - (0.5 * Math.Cos(2.0 * Math.PI * n / (N - 1)));
            window += 0.08f * Math.Cos(4.0 * Math.PI * n / (N - 1));
            return ((float)window);
        }
        public static float hammingWindow(int n, int N)
        {
            double window;
            window = 0.54f - (0.46f * Math.Cos(2.0 * Math.PI * n / (N - 1)));
            return ((float)window);
        }
        public static float hanningWindow(int n, int N)
        {
            double window;
            window = 0.5 - (0.5 * Math.Cos(2.0 * Math.PI * n / (N - 1)));
            return ((float)window);
        }

        public static void ComputeFFTPolarMag(float[] samples, float[] fft)
        {
            //need to copy to get fft to work correctly due to locking
            Array.Copy(samples, fft, samples.Length);
            // RFFT works in place on the copy and leaves interleaved real/imaginary pairs.
            Exocortex.DSP.Fourier.RFFT(fft, samples.Length, Exocortex.DSP.FourierDirection.Forward);
            //throw away phase data and use magnitude instead
            for (int i = 1; i < samples.Length / 2; i++)
                fft[i] = (fft[i * 2] * fft[i * 2] + fft[i * 2 + 1] * fft[i * 2 + 1]);

            fft[0] *= 2.0f;
        }

        public static float rms(float[] data)
        {
            double sum = 0;
            for (int i = 0; i < data.Length; i++)
                sum += data[i] * data[i];

            // An empty array gives 0/0, which is NaN.
            return ((float)Math.Sqrt(sum / data.Length));
        }

        //data = raw data, windowLength = window length, windows step by half their length.  results are
        //returned in 10*log10 scale
        public static float[] fft(int windowLength, float[] data, bool blackman = false)
        {
            float[] samples = new float[windowLength];
            float[] fftLocal = new float[windowLength];
            // This array starts at zero and sums every window's spectrum.
            float[] fft = new float[windowLength];

            int i = 0;
            int count = 0;

            //average all the FFT bits we find
            while (i + windowLength <= data.Length)
            {
                if (blackman)
                {
                    for (int j = 0; j < windowLength; j++)
                        samples[j] = (data[i + j] * blackmanWindow(j, windowLength));
                }
                else
                {
                    for (int j = 0; j < windowLength; j++)
                        samples[j] = (data[i + j] * hammingWindow(j, windowLength));
                }
                ComputeFFTPolarMag(samples, fftLocal);
                for (int j = 0; j < windowLength; j++)
                    fft[j] += fftLocal[j];

                i += windowLength / 2;
                count++;
            }

            //normalise to power in window and number of windows
            float pwr = 0;
            for (int j = 0; j < windowLength; j++)
                pwr += (float)Math.Pow(blackman ? blackmanWindow(j, windowLength) : hammingWindow(j, windowLength), 2);
            pwr = pwr / windowLength;
            pwr = 1 / pwr;
            // The scale divides by the window's mean squared weight and by the number of windows
            // averaged.
            float scale = pwr / count;

            for (int j = 0; j < windowLength; j++)
                fft[j] = 3 - 20 * (float)Math.Log10(windowLength) + 10 * (((float)Math.Log10(fft[j] * scale)));
            return (fft);
        }

        public static float[] Chebyshev(float[] inbuf) 
        {
            float[] outbuf = new float[inbuf.Length];

            // This is a biquad with DC gain 1. The numerator sum, 1.5396652, equals 1 - a3 - a4.
            float a0 = 0.3849163f;
            float a1 = 0.7698326f;
            float a2 = 0.3849163f;
            float a3 = -0.3249116f;
            float a4 = -0.2147536f;

            // Outputs 0..3 are left at zero. Filtering starts at 4 so every n-k index stays in
            // range.
            for (int n = 4; n < inbuf.Length; n++)
            {
                outbuf[n] = a0*inbuf[n] + a1*inbuf[n-1] + a2*inbuf[n-2]
                            + a3*outbuf[n-1] + a4*outbuf[n-2];
            }
            return outbuf;
        }


        public static float[] IIR(float[] inbuf) 
        {
            float[] outbuf = new float[inbuf.Length];

            // These are the coefficients of four cascaded one-pole sections with pole a. The DC
            // gain is (1-a)^4 / (1-a)^4 = 1.
            float a = 0.8f;
            float pow_a_1_4 = (float)Math.Pow(1.0-a, 4);

            float a0 = pow_a_1_4;
            float a1 = 4*a;
            float a2 = -6*(a*a);
            float a3 = 4*(a*a*a);
            float a4 = (float)(-Math.Pow(a,4));

            // The first four outputs stay zero and act as the filter's initial state.
            for (int n = 4; n < inbuf.Length; n++)
            {
                outbuf[n] = a0*inbuf[n] + a1*outbuf[n-1] + a2*outbuf[n-2]
                            + a3*outbuf[n-3] + a4*outbuf[n-4];
            }
            return outbuf;
        }

        // Detrend audio array.
        public static float[] DetrendAudio(float[] data)
        {
            /* Sanity check: if the length of the data is  less than
             * 2 then there is nothing to be done. Just make a copy and
             * return.
             */
            int dataSize = data.Length;
            // A single point cannot define a line, and with at least 2 points delta is always
            // positive.
            if (dataSize < 2)
            {
                return (float[])data.Clone();
            }

            double sumX = 0.0;
            double sumY = 0.0;
            double sumXY = 0.0;
            double sumXSquare = 0.0;
            /* Loop over the data in order to calculate the sums, necessary in
             * order to minimise a linear least squared distance.
             */
            for (int i = 0; i < dataSize; i++)
            {
                double x = i;
                double y = data[i];
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumXSquare += x * x;
            }

            /* See "Numerical Recipies in C" (Press et. al.) 2nd Ed.
             * pg 665: "Fitting Data to a Straight Line" for the source
             * of these formulae.
             */
            double delta = dataSize * sumXSquare - sumX * sumX;
            // This is the least-squares line. For {1,3,5}, slope = 2 and intercept = 1, so the
            // detrended output is all zeros.
            double slope = ((dataSize * sumXY) - sumX * sumY) / delta;
            double intercept = (sumY - slope * sumX) / dataSize;

            /* Now loop over the data array creating a copy but subtracting
             * the line to detrend it
             */
            float[] copy = new float[dataSize];
            for (int i = 0; i < dataSize; i++)
            {
                double y = intercept + slope * i;
                copy[i] = (float)(data[i] - y);
            }
            return copy;
        }

        public static double CalcDetrendedRMS(float[] inBuf)
        {
            float[] detrendBuf = DetrendAudio(inBuf);
            double tot_energy = 0;
            for (int i = 0; i < inBuf.Length; i++)
            {
                tot_energy += Math.Pow(detrendBuf[i], 2);
            }
            tot_energy = Math.Sqrt(tot_energy / inBuf.Length);
            // The result is dB relative to 1.0. Data that is exactly linear or constant gives
            // negative infinity, and an empty array gives NaN.
            return 20 * Math.Log10(tot_energy);
        }
    }
}
