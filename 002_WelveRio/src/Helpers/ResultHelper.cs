using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Reads query results: the rows of the first result set and the total count of the next one.
    /// </summary>
    public static class ResultHelper
    {
        /// <summary>
        /// One dictionary per row, keyed by column name, in column order. NULL becomes null and
        /// date-time values become text in dateTimeFormat; the reading stops when cancelled.
        /// </summary>
        public static IEnumerable<Dictionary<string, dynamic>> Read(DbDataReader reader, CancellationToken cancellationToken, string dateTimeFormat)
        {
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var row = new Dictionary<string, dynamic>(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (value is DateTime dateTime && !string.IsNullOrEmpty(dateTimeFormat))
                    {
                        value = dateTime.ToString(dateTimeFormat, CultureInfo.InvariantCulture);
                    }
                    // A repeated column name keeps its first value.
                    string name = reader.GetName(i);
                    if (!row.ContainsKey(name))
                    {
                        row.Add(name, value);
                    }
                }
                yield return row;
            }
        }

        /// <summary>
        /// The number in the first column of the current result set's first row (the total row
        /// count a paged query returns after its page), or 0 when there is none.
        /// </summary>
        public static int ReadTotalItems(DbDataReader reader)
        {
            if (reader.Read() && !reader.IsDBNull(0))
            {
                return Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
            }
            return 0;
        }
    }
}
