/*
 * Formats a date as year-month-day text with invariant culture for API calls.
 */
using System;
using System.Globalization;

namespace LormeMex.Core.Api
{
    public static class ApiDate
    {
        public static string Format(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
