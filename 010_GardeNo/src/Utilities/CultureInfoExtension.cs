/*
 * Walks CultureInfo parent chains. One method climbs to the nearest neutral culture, and the other
 * counts the parent steps from one culture up to another, returning -1 when no path exists.
 */
using System;
using System.Globalization;
using System.Resources;

namespace GardeNo.Utilities
{
	public static class CultureInfoExtension
	{
		public static CultureInfo GetNeutralCulture(this CultureInfo culture)
		{
			ArgumentChecker.CheckNotNull(culture, @"culture");
			if (!CultureInfo.InvariantCulture.Equals(culture))
			{
				// Also stops at the invariant culture, whose parent is itself, so the loop always
				// ends; for example, de-DE yields de.
				while (!culture.IsNeutralCulture && !CultureInfo.InvariantCulture.Equals(culture))
				{
					culture = culture.Parent;
				}
			}

			return culture;
		}

		public static int GetDistance(this CultureInfo culture, CultureInfo otherCulture)
		{
			ArgumentChecker.CheckNotNull(culture, @"culture");
			ArgumentChecker.CheckNotNull(otherCulture, @"otherCulture");
			if (culture.Equals(otherCulture))
			{
				return 0;
			}

			int distance = 0;
			// Only otherCulture climbs, so de.GetDistance(de-DE) is 1 while de-DE.GetDistance(de)
			// is -1.
			CultureInfo currentCulture = otherCulture;
			while (!CultureInfo.InvariantCulture.Equals(currentCulture) && !culture.Equals(currentCulture))
			{
				currentCulture = currentCulture.Parent;
				distance++;
			}

			if (culture.Equals(currentCulture))
			{
				return distance;
			}

			// distance -1 : there is no connection between both cultures
			return -1;
		}
	}
}
