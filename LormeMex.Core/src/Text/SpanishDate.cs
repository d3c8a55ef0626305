/*
 * Formats dates for display, either as a long Spanish form with a capitalised weekday or as a
 * fixed day/month/year form.
 */
using System;
using System.Globalization;

namespace LormeMex.Core.Text
{
    public static class SpanishDate
    {
        private static readonly string[] DayNames = {
            "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado"
        };

        private static readonly string[] MonthNames = {
            "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto",
            "septiembre", "octubre", "noviembre", "diciembre"
        };

        public static string Long(DateTime date)
        {
            // DayOfWeek counts from Sunday as 0, which matches the array order; Month is 1-based,
            // hence the minus one below.
            var day = DayNames[(int)date.DayOfWeek];
            return char.ToUpperInvariant(day[0]) + day.Substring(1)
                   + string.Format(", {0} de {1} de {2}", date.Day, MonthNames[date.Month - 1], date.Year);
        }

        public static string Short(DateTime date)
        {
            // The quoted slashes stay literal, so the separator is always '/' whatever the
            // culture's date separator.
            return date.ToString("dd'/'MM'/'yyyy", CultureInfo.InvariantCulture);
        }
    }
}
