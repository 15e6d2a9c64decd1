/*
 * Converts between DateTime and the fixed-width date strings used in the data, 14 digits
 * yyyyMMddHHmmss or 8 digits yyyyMMdd, always with the invariant culture. For example, 15 March
 * 2026 becomes "20260315", and parsing accepts only that exact form and throws FormatException
 * otherwise.
 */
using System;
using System.Globalization;

namespace SoldeVex.PriveBex.Core.Util
{
    public class DateConverter
    {
        public static DateConverter Instance { get; } = new DateConverter();

        public string DatetimeToDateStrDB14(DateTime date)
        {
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public string DatetimeToDateStrDB8(DateTime date)
        {
            return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public DateTime DateStrDB8ToDatetime(string date)
        {
            return DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }
}
