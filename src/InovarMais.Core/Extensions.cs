/*
 * String and DataRow/DataTable extension helpers: EscapeToSql readies text for a SQL string
 * literal, and Try reads a row's column with lenient conversion, which ColumnAsList and Distinct
 * are built on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace InovarMais.Core.Extensions
{
    public static class Strings
    {
        /// <summary>Doubles the quotes so the text can stand inside a SQL string literal.</summary>
        public static string EscapeToSql(this string s)
        {
            // Null becomes an empty string; "d'Ouro" becomes "d''Ouro".
            return (s ?? "").Replace("'", "''");
        }
    }
}

namespace InovarMais.Core.Extensions.Data
{
    public static class DataRows
    {
        /// <summary>The column's value in the type asked, or the default when it is missing, null or of another form.</summary>
        public static T Try<T>(this DataRow row, string column, T defaultValue)
        {
            // A null row, a column the table lacks and a DBNull value all give the default without
            // any conversion.
            if (row == null || !row.Table.Columns.Contains(column) || row.IsNull(column))
                return defaultValue;
            object valor = row[column];
            if (valor is T)
                return (T)valor;
            try
            {
                // Nullable targets are unwrapped, so int? converts as int.
                var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (t == typeof(DateTime) && valor is string)
                    return (T)(object)DateTime.Parse((string)valor, CultureInfo.InvariantCulture);
                if (t == typeof(bool) && valor is string)
                    return (T)(object)(((string)valor) == "1" || bool.Parse((string)valor));
                // Invariant culture, so "1.5" reads as 1.5 whatever the machine's locale.
                return (T)Convert.ChangeType(valor, t, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string Try(this DataRow row, string column)
        {
            // The default is the empty string, so a missing or null column reads as "".
            return row.Try(column, "");
        }

        public static List<string> ColumnNames(this DataTable dt)
        {
            return dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        }

        public static List<T> ColumnAsList<T>(this DataTable dt, string column)
        {
            // Rows whose value can't be read give default(T); in Distinct such rows add 0 to the
            // result.
            return dt.Rows.Cast<DataRow>().Select(r => r.Try(column, default(T))).ToList();
        }

        public static IEnumerable<int> Distinct(this DataTable dt, string column)
        {
            return dt.ColumnAsList<int>(column).Distinct();
        }
    }
}
