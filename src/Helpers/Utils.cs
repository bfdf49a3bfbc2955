using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Faturacao.Helpers
{
    public static class Utils
    {
        /// <summary>
        /// A lista "(1,2,3)" que segue um IN; "(0)" quando vazia, para o SQL continuar válido
        /// </summary>
        public static string BuildIN(List<int> ids, string prefixo = "")
        {
            if (ids == null || ids.Count == 0)
                return "(0)";
            return "(" + string.Join(",", ids.Select(x => prefixo + x.ToString(CultureInfo.InvariantCulture))) + ")";
        }

        public static bool IsNumeric(string s)
        {
            return !string.IsNullOrEmpty(s) && s.All(char.IsDigit);
        }

        public static long TryLong(string s)
        {
            long v;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
