/*
 * Keeps a fixed table of labelled scale ratios and maps a number back to its entry. FindRatio
 * sends zero or negative input to the first entry and otherwise matches within 0.001, while
 * FormatRatio builds a "1:" label for any value.
 */
using System;

namespace Ai
{
	internal static class ScaleRatioTable
	{
		internal sealed class ScaleRatio
		{
			private string label;

			private double value;

			internal string Label
			{
				get
				{
					return label;
				}
				set
				{
					label = value;
				}
			}

			internal double Value
			{
				get
				{
					return this.value;
				}
				set
				{
					this.value = value;
				}
			}
		}

		/// <summary>
		/// Index 0 must stay "Preserve", since FindRatio returns Ratios[0] for any value at or
		/// below zero.
		/// </summary>
		internal static readonly ScaleRatio[] Ratios = new ScaleRatio[]
		{
			new ScaleRatio { Label = "Preserve", Value = 0.0 },
			new ScaleRatio { Label = "1:1", Value = 1.0 },
			new ScaleRatio { Label = "1:2", Value = 2.0 },
			new ScaleRatio { Label = "1:5", Value = 5.0 },
			new ScaleRatio { Label = "1:10", Value = 10.0 },
			new ScaleRatio { Label = "1:20", Value = 20.0 },
			new ScaleRatio { Label = "1:25", Value = 25.0 },
			new ScaleRatio { Label = "1:50", Value = 50.0 },
			new ScaleRatio { Label = "1:100", Value = 100.0 },
			new ScaleRatio { Label = "1:200", Value = 200.0 },
			new ScaleRatio { Label = "1:500", Value = 500.0 },
			new ScaleRatio { Label = "1:1000", Value = 1000.0 }
		};

		internal static ScaleRatio FindRatio(double v)
		{
			if (v <= 0.0)
			{
				return Ratios[0];
			}
			for (int i = 0; i < Ratios.Length; i++)
			{
				// For example, 24.9995 matches "1:25" but 25.01 matches nothing.
				if (Math.Abs(Ratios[i].Value - v) < 0.001)
				{
					return Ratios[i];
				}
			}
			// Reached when no entry lies within tolerance, for example 3.0.
			return null;
		}

		internal static string FormatRatio(double v)
		{
			// G6 keeps six significant digits, so 12.5 gives "1:12.5".
			return "1:" + v.ToString("G6");
		}
	}
}
