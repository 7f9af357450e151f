/*
 * Extends the CII strategy filters with EAS tables: for each channel count from 3 to 15, it builds
 * a list of candidate upper corner frequencies, each paired with an electrode position and an
 * actual frequency. The list depends on the current EAS cutoff index, so the constructor builds it
 * and SetFromLowPassCutoff rebuilds it. The two SetEasUpperSpecFrequency overloads check a
 * requested corner either against the fixed extended list or against one channel count's list.
 */
#pragma warning disable 1591

using System;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
	[Serializable]
	public class NRStrategyFilters : CIIStrategyFilters
	{
		/// <summary>
		/// This is the column of LeOMinMatchingElectrodes that UpdateUpperFrequencies reads. It
		/// stays 0 until a low-pass cutoff found in EasCutoffFrequencies is applied.
		/// </summary>
		private int EasCutoffFrequencyIndex;

		public int EasCutoffFrequency { get; private set; }
		public int EasUpperSpecFrequency { get; private set; }

		public Tuple<int, int, int>[][] EasUpperFrequencies { get; private set; }

	    public static readonly int[] EasCrossoverActFrequencies = new[] { 510, 646, 850, 986, 1189, 1529 };
        /// <summary>
        /// Each lower corner is the crossover frequency at the same position plus 68, for example
        /// 510 and 578.
        /// </summary>
        public static readonly int[] EasCrossoverActLowerCornerFrequencies = new[] { 578, 714, 918, 1054, 1257, 1597 };

	    /// <summary>
	    /// Row r serves r + 3 channels and holds r + 4 frequencies, one per electrode position from
	    /// 1 to nChans + 1; StandardActFrequencies below has the same shape.
	    /// </summary>
	    public static readonly int[][] StandardSpecFrequencies = new[] 
	        {	new[] {		494,	981,	1949,	3871}, 
				new[] {		461,	799,	1385,	2401,	4162}, 
				new[] {		440,	696,	1102,	1744,	2760,	4368}, 
				new[] {		426,	632,	936,	1388,	2059,	3052,	4525}, 
				new[] {		416,	587,	829,	1171,	1653,	2333,	3294,	4650}, 
				new[] {		408,	554,	753,	1024,	1391,	1891,	2570,	3492,	4745}, 
				new[] {		402,	529,	697,	917,	1208,	1590,	2094,	2757,	3630,	4779}, 
				new[] {		397,	510,	655,	841,	1080,	1387,	1782,	2288,	2939,	3775,	4848}, 
				new[] {		393,	494,	622,	782,	984,	1238,	1558,	1959,	2465,	3101,	3901,	4907}, 
				new[] {		389,	481,	594,	735,	908,	1123,	1388,	1715,	2120,	2621,	3240,	4005,	4950}, 
				new[] {		386,	470,	572,	697,	849,	1033,	1258,	1532,	1865,	2271,	2766,	3367,	4100,	4993}, 
				new[] {		384,	462,	555,	667,	801,	963,	1157,	1391,	1672,	2009,	2414,	2902,	3488,	4191,	5037}, 
				new[] {		381,	453,	537,	638,	758,	900,	1069,	1270,	1508,	1791,	2128,	2527,	3001,	3564,	4233,	5028},
	        };

        public static readonly int[][] StandardActFrequencies = new[] 
	        {   new[] {		442,	986,	2005,	3908},
				new[] {		442,	782,	1393,	2481,	4180},
				new[] {		374,	714,	1121,	1733,	2821,	4384},
				new[] {		374,	646,	918,	1393,	2073,	3093,	4588},
				new[] {		374,	578,	850,	1189,	1665,	2345,	3364,	4656},
				new[] {		374,	578,	782,	1054,	1393,	1869,	2549,	3500,	4792},
				new[] {		374,	510,	714,	918,	1189,	1597,	2073,	2753,	3636,	4792},
				new[] {		374,	510,	646,	850,	1054,	1393,	1801,	2277,	2957,	3772,	4860},
				new[] {		374,	510,	646,	782,	986,	1257,	1529,	1937,	2481,	3093,	3908,	4928},
				new[] {		374,	510,	646,	714,	918,	1121,	1393,	1733,	2141,	2617,	3229,	4044,	4996},
				new[] {		374,	510,	578,	714,	850,	1054,	1257,	1529,	1869,	2277,	2753,	3364,	4112,	4996},
				new[] {		374,	442,	578,	646,	782,	986,	1189,	1393,	1665,	2005,	2413,	2889,	3500,	4180,	5064},
				new[] {		374,	442,	578,	646,	782,	918,	1054,	1257,	1529,	1801,	2141,	2549,	3025,	3568,	4248,	5064},
	        };

		/// <summary>
		/// The table has thirteen rows, for 3 to 15 channels, and six columns, one per EAS cutoff
		/// index. Each entry is the lowest electrode position offered as an upper corner.
		/// </summary>
		public static readonly int[,] LeOMinMatchingElectrodes = new[,] 
	        {
				{ 2, 3, 3, 3, 3, 4 },
				{ 3, 3, 3, 4, 4, 4 },
				{ 3, 3, 4, 4, 4, 5 },
				{ 3, 4, 4, 5, 5, 6 },
				{ 4, 4, 5, 6, 6, 6 },
				{ 4, 5, 6, 6, 6, 7 },
				{ 5, 6, 6, 7, 7, 8 },
				{ 5, 6, 7, 7, 8, 9 },
				{ 6, 7, 7, 8, 9, 10 },
				{ 6, 7, 8, 9, 9, 10 },
				{ 7, 8, 9, 10, 10, 11 },
				{ 8, 9, 10, 10, 11, 12 },
				{ 8, 9, 10, 11, 12, 13 },
	        };

        public static readonly int[] ExtendedSpecFrequencies = new[] { 5500, 7000 };
        public static readonly int[] ExtendedActFrequencies = new[] { 5539, 7035 };

        public NRStrategyFilters(FilterDesignType filterDesign)
			: base(filterDesign)
		{
			UpdateUpperFrequencies();
		}

        public override void SetFromLowPassCutoff(short lowPassCutoffHz)
        {
            base.SetFromLowPassCutoff(lowPassCutoffHz);
            // A cutoff absent from EasCutoffFrequencies leaves the EAS index, frequency and tables
            // unchanged.
            int easIndex = Array.IndexOf(EasCutoffFrequencies, (int)lowPassCutoffHz);
            if (easIndex >= 0)
            {
                EasCutoffFrequencyIndex = easIndex;
                EasCutoffFrequency = lowPassCutoffHz;
                UpdateUpperFrequencies();
            }
        }

	    public void UpdateUpperFrequencies()
	    {
	        EasUpperFrequencies = new Tuple<int, int, int>[13][];
			for (int nChans = 3; nChans <= 15; nChans++)
			{
				// Figure out how entries are in the entire table
				int minMatchingElectrode = LeOMinMatchingElectrodes[nChans - 3, EasCutoffFrequencyIndex];
				// Electrodes from minMatchingElectrode through nChans + 1 are included. For 3
				// channels at index 0 the minimum is 2, giving 3 base entries: electrodes 2-4,
				// with spec frequencies 981, 1949 and 3871.
				int nBaseElectrodes = nChans - minMatchingElectrode + 2;
				int nFrequenciesList = ExtendedSpecFrequencies.Length;

                EasUpperFrequencies[nChans - 3] = new Tuple<int, int, int>[nBaseElectrodes + nFrequenciesList];

				// Copy over base electrodes
				for (int i = 0; i < nBaseElectrodes; i++)
				{
					int nElectrode = minMatchingElectrode + i;

					int specFrequency = StandardSpecFrequencies[nChans - 3][nElectrode - 1];
					int actFrequency = StandardActFrequencies[nChans - 3][nElectrode - 1];

					EasUpperFrequencies[nChans - 3][i] = new Tuple<int,int,int>(
						specFrequency, nElectrode, actFrequency);
				}

				// Copy over the extended frequencies
				for (int i = 0; i < nFrequenciesList; i++)
				{
					// Extended entries share electrode nChans + 2, one past the last standard
					// position, so the row for 3 channels ends with (5500, 5, 5539) and (7000, 5,
					// 7035).
					int nElectrode = nChans + 2;
					int specFrequency = ExtendedSpecFrequencies[i];
					int actFrequency = ExtendedActFrequencies[i];

					EasUpperFrequencies[nChans - 3][nBaseElectrodes + i] = new Tuple<int,int,int>(
						specFrequency, nElectrode, actFrequency);
				}
			}

		    // Only an unset (zero or negative) upper frequency is defaulted to 5500; a value
		    // already chosen is kept across rebuilds.
		    if (Array.IndexOf(ExtendedSpecFrequencies, EasUpperSpecFrequency) < 0 && EasUpperSpecFrequency <= 0)
				EasUpperSpecFrequency = ExtendedSpecFrequencies[0];	
	    }

        public void SetEasUpperSpecFrequency(int easUpperSpecFrequency)
        {
            // Only the extended frequencies 5500 and 7000 are accepted; anything else throws
            // ArgumentException.
            int easUpperIndex = Array.IndexOf(ExtendedSpecFrequencies, easUpperSpecFrequency);
            if (easUpperIndex >= 0)
				EasUpperSpecFrequency = easUpperSpecFrequency;
            else
                throw new System.ArgumentException("Invalid EAS upper corner frequency.");
        }
        
        public void SetEasUpperSpecFrequency(int easUpperSpecFrequency, int nChans)
        {
            // A channel count outside 3-15 returns without changing anything or throwing. Within
            // that range, any spec frequency in that channel count's row, standard or extended, is
            // accepted.
            if (nChans >= 3 && nChans <= 15)
            {
                int nFrequencies = EasUpperFrequencies[nChans - 3].Length;
                int[] upperFrequencyList = new int[nFrequencies];
                for (int i = 0; i < nFrequencies; i++)
                    upperFrequencyList[i] = EasUpperFrequencies[nChans - 3][i].Item1;

                int easUpperIndex = Array.IndexOf(upperFrequencyList, easUpperSpecFrequency);
                if (easUpperIndex >= 0)
                    EasUpperSpecFrequency = easUpperSpecFrequency;
                else
                    throw new System.ArgumentException("Invalid EAS upper corner frequency.");
            }
        }
	}
}
