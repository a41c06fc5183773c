/*
 * Packs the calendar and clock fields of a DateTimeOffset into a decimal whose digits read as
 * year, month, day, hour, minute, second and millisecond, taken in the value's own offset.
 */
namespace Jalsavo.DataVault.Entities.Helpers
{

	public static class DateTimeHelper
	{
		public static decimal ToNumeric(this DateTimeOffset dt)
		{
			var date =
		(dt.Year * 10000000000000m) +
		(dt.Month * 100000000000m) +
		(dt.Day * 1000000000m);

			// Each field has its own digit slot, so 14:07:09.123 gives 140709123; the time fills
			// nine digits, just below the day slot.
			var time =
				(dt.Hour * 10000000m) +   // 2 digits
				(dt.Minute * 100000m) +   // 2 digits
		  (dt.Second * 1000m) +   // 2 digits
		  (dt.Millisecond);       // 3 digits (ensure no overflow)

			return date + time;
		}

		public static decimal ToNumericDate(this DateTimeOffset dt)
		{
			var date =
				(dt.Year * 10000000000000m) +
				(dt.Month * 100000000000m) +
				(dt.Day * 1000000000m);

			return date;
		}
		public static decimal ToNumericTime(this DateTimeOffset dt)
		{
			var time =
				(dt.Hour * 10000000m) +   // 2 digits
				(dt.Minute * 100000m) +   // 2 digits
	      (dt.Second * 1000m) +   // 2 digits
	      (dt.Millisecond);       // 3 digits (ensure no overflow)
			return time;
		}
	}

}
