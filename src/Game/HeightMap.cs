/*
 * Holds a flat integer height array in row-major order with its dimensions. It can lengthen the
 * data in place: ExtendHeightMap tiles the samples several times, joins the copies with
 * interpolated padding and adds lead-in and tail samples. It then replaces the array through
 * SetHeightData. The min/max scans work over whatever array is current. Any later xsize reflects
 * the extended length.
 */
using UnityEngine;

	public class HeightMap
	{
		/// <summary>
		/// Row-major: the sample at (x, z) is stored at x + z * m_xsize.
		/// </summary>
		private int[] m_heightData;
		private int m_xsize;
		private int m_ysize;
		private int m_padding;

		private Vector3 m_stepScale;

		public HeightMap() { }
		
		public int[] heightData { get { return m_heightData; } }
		public int xsize { get { return m_xsize; } }
		public int ysize { get { return m_ysize; } }
		public int padding { get { return m_padding; } }
		public Vector3 stepScale { get { return m_stepScale; } set { m_stepScale = value; } }

		public void SetHeightData(int[] heightData, int xsize, int ysize)
		{
			// Stores the array reference and sizes as given, without checking that the length
			// matches xsize * ysize.
			m_heightData = heightData;
			m_xsize = xsize;
			m_ysize = ysize;
		}

		// mu指高度图上，一个点和下一个点之间的插值多少
		private int HermiteInterpolate(double y0, double y1, double y2, double y3, double mu)
		{
			// The Hermite blend returns y1 at mu=0 and y2 at mu=1. The double result is truncated
			// toward zero by the int cast.
			double mu2 = mu * mu;
			double mu3 = mu2 * mu;

			// mu:给定两个点，y1，y2，和x在高度图上的比值
			double m0 = (y1 - y0) * (1.0d + 0.0d) * (1.0d - 1.0d) / 2.0d;
			m0 += (y2 - y1) * (1.0d - 0.0d) * (1.0d - 1.0d) / 2.0d;
			double m1 = (y2 - y1) * (1.0d + 0.0d) * (1.0d - 1.0d) / 2.0d;
			m1 += (y3 - y2) * (1.0d - 0.0d) * (1.0d - 1.0d) / 2.0d;

			//H( t ) = ( 2 * t^3 - 3 * t^2 + 1 ) * p0 + ( t^3 - 2 * t^2 + t ) * m0 + ( t^3 - t^2 ) * m1 + ( -2 * t^3 + 3 * t^2 ) * p1
			return (int)((2.0d * mu3 - 3.0d * mu2 + 1.0d) * y1 + (mu3 - 2.0d * mu2 + mu) * m0 + (mu3 - mu2) * m1 + (-2.0d * mu3 + 3.0d * mu2) * y2);
		}

		public void ExtendHeightMap(int start, int times, int padding, int end)
		{
			// Only stored for the padding property. The layout below uses the argument directly.
			m_padding = padding;

			// Example: start 2, xsize 5, times 3, padding 4, end 3 gives 2 + 15 + 8 + 3 = 28
			// samples. The padding is counted only between copies.
			int xsize = start + this.xsize * times + padding * (times - 1) + end;
			int[] heightData = this.heightData;
			int[] newHeightData = new int[xsize];

			// 给高度加了start
			int k = 0;
			// The lead-in repeats the first sample, so heightData must have at least one entry.
			for (; k < start; ++k)
			{
				// 重复第一个值
				newHeightData[k] = heightData[0];
			}

			// 使用times来复制heightData
			for (int i = 0; i < times; ++i)
			{
				for (int j = 0; j < this.xsize; ++j)
				{
					newHeightData[k] = heightData[j];
					++k;
				}

				// on any loop excepting the last one add padding
				if (i != times - 1)
				{
					for (int j = 0; j < padding; ++j)
					{
						// With padding 4, mu runs 0.25, 0.5, 0.75, 1.0. The gap eases from the
						// last sample toward heightData[0] and ends exactly on it. This reads
						// index xsize-2, so at least two samples are needed.
						double mu = (double)(j+1) / padding;
						newHeightData[k] = HermiteInterpolate(heightData[this.xsize - 2], heightData[this.xsize - 1], heightData[0], heightData[1], mu);
						++k;
					}
				}
			}

			// 在尾部增加padding，通过插值
			for (int j = 0; j < end; ++j)
			{
				double mu = (double)(j + 1) / end;
				// Both inner control points are the last sample, so the tail starts and ends at
				// heightData[xsize-1].
				newHeightData[k] = HermiteInterpolate(heightData[this.xsize - 2], heightData[this.xsize - 1], heightData[this.xsize - 1], heightData[this.xsize - 1], mu);
				++k;
			}

			// ysize is kept, but the new array has only xsize entries, so the extension treats the
			// data as a single row.
			SetHeightData(newHeightData, xsize, this.ysize);
		}
	
		public int GetTrueHeightAtPoint(int x, int z)
		{
			// There is no bounds check here. Out-of-range coordinates throw only if the flat index
			// leaves the array.
			return this.heightData[x + z * this.xsize];
		}

        public int FindLowestY()
        {
            // An empty array reports 0 rather than throwing.
            if (m_heightData.Length == 0)
            {
                return 0;
            }

            int curLow = m_heightData[0];
            for (int i = 0; i < m_heightData.Length; ++i)
            {
                int next = m_heightData[i];
                if (next < curLow) { curLow = next; }
            }

            return curLow;
        }

		public void FindExtremeY(out float min, out float max, int ignoreAtStart = 0)
		{
			if (m_heightData.Length == 0)
			{
				min = 0f;
				max = 0f;
				return ;
			}

	        // ignoreAtStart must be below the array length, or this read throws. Skipped samples
	        // never affect min or max.
	        min = max = m_heightData[ignoreAtStart];
            for (int i = ignoreAtStart; i < m_heightData.Length; ++i)
			{
				int next = m_heightData[i];
				min = Mathf.Min(min, next);
				max = Mathf.Max(max, next);
			}
		}
	}
