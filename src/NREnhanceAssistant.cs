#pragma warning disable 1591

using System;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
	class NREnhanceAssistant
	{
		// Computes Cochlear Impulse Response (CIR) smoothing filter for NRS-applied 
		// tonotopic region enhancement
		public static double[] ComputeEnhFiltSigma(double sigma, long nCoefs)
		{
			// Taps are centred on index nCoefs, so the array holds 2 * nCoefs + 1 values.
			double[] filtCoefs = new double[(nCoefs * 2) + 1];
			long j;
			double sum = 0;

			if (sigma != 0)
			{
				for (j = 0; j <= nCoefs; j++)
				{
					double exp = Math.Exp(-Math.Pow((double)(j) / sigma, 2));

					filtCoefs[nCoefs - j] = -exp;
					filtCoefs[nCoefs + j] = -exp;

					if (j == 0)
						sum += exp;
					else
						sum += 2 * exp;
				}
			}
			else // Null filter
			{
				for (j = 0; j <= nCoefs; j++)
				{
					double exp = (j == 0) ? 1 : 0;

					filtCoefs[nCoefs - j] = -exp;
					filtCoefs[nCoefs + j] = -exp;

					if (j == 0)
						sum += 1;
				}
			}

			// Normalize and add to pass-through
			for (j = 0; j <= nCoefs; j++)
			{
				// When j is 0 both indexes are the centre, so it is divided only once and then 2
				// is added. The taps then sum to 1; sigma 0 gives centre 1 and all others 0.
				filtCoefs[nCoefs - j] /= sum;

				// Don't add to left side
				if (j != 0)
					filtCoefs[nCoefs + j] /= sum;
				else
					filtCoefs[nCoefs] += 2;
			}

			return filtCoefs;
		}

		// Computes a filtering  to compensate for the enhancement filter. Yields an 
		// approximately constant overall gain for presumed input data with a power 
		// distribution across the conjugate symmetric spectrum that is a sinc function 
		// of frequency
		public static double[] ComputeEnhComp(double[] filtCoefs, long nCoefs)
		{
			double[] compCoefs = new double[nCoefs + 1];
			long j;
			double sum = 0;

			for (j = 0; j < filtCoefs.Length; j++)
			{
				sum += filtCoefs[j];
			}

			// compCoefs[k] is 1 over the sum of all taps but the k rightmost. A zero partial sum
			// gives infinity.
			for (j = filtCoefs.Length - 1; j >= nCoefs; j--)
			{
				compCoefs[filtCoefs.Length - 1 - j] = 1 / sum;
				sum -= filtCoefs[j];
			}

			return compCoefs;
		}

		// Modifies filtering coefficients to set the minimum and maximum gains. These 
		// adjustments create output rms values that are simply related to the input rms  
		// values. This simplifies setting the lower limit of the AGC. NOTE: The 
		// peak-to-rms ratio will vary.
		public static void AdjustToMaxGain(ref double[] filtCoefs, double maxGain, 
			double minGain, long nCoefs)
		{
			for (long j = 0; j < filtCoefs.Length; j++)
			{
				filtCoefs[j] *= maxGain - minGain;
			}

			// A filter whose taps summed to 1 now sums to minGain. For example, max 4 and min 1
			// scale by 3 and add -2 to the centre.
			filtCoefs[nCoefs] += 2 * minGain - maxGain;

		}
	}
}
