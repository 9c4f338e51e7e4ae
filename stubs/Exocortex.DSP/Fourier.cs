// Stands in for the Exocortex.DSP library: the real-input forward FFT that sigProc calls, handed on to
// the FftSharp package and laid out as sigProc reads it.
using System.Numerics;

namespace Exocortex.DSP
{
	public enum FourierDirection { Forward = 1 }

	public static class Fourier
	{
		/// <summary>
		/// Transforms the first length values of data (a power of two) in place: data[0] holds the DC term
		/// and data[2k], data[2k + 1] the real and imaginary parts of bin k, for k from 1 to length / 2 - 1.
		/// data[1] (the imaginary part of DC) is zero.
		/// </summary>
		public static void RFFT(float[] data, int length, FourierDirection direction)
		{
			Complex[] bins = new Complex[length];
			for (int i = 0; i < length; i++)
				bins[i] = new Complex(data[i], 0);
			FftSharp.FFT.Forward(bins);
			for (int k = 0; k < length / 2; k++)
			{
				data[2 * k] = (float)bins[k].Real;
				data[2 * k + 1] = (float)bins[k].Imaginary;
			}
		}
	}
}
