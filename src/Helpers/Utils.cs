using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Faturacao.ExternalServices.Domain;
using InovarMais.Core;
using InovarMais.Core.Shared;
using RestSharp.Authenticators;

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

        public static double Arredonda(this double valor, int casas)
        {
            return Math.Round(valor, casas, MidpointRounding.AwayFromZero);
        }

        public static decimal Arredonda(decimal valor, int casas)
        {
            return Math.Round(valor, casas, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Se há dados para chegar ao serviço de faturação
        /// </summary>
        public static bool TemDadosAcesso(AcessoServico acesso)
        {
            return acesso != null && !string.IsNullOrEmpty(acesso.WsUrl) && !string.IsNullOrEmpty(acesso.Nif);
        }

        /// <summary>
        /// Endereço do serviço onde se fatura
        /// </summary>
        public static string CheckURLParaFaturar(AcessoServico acesso)
        {
            return acesso.WsUrl;
        }

        /// <summary>
        /// Credenciais com que se fatura
        /// </summary>
        public static IAuthenticator CheckBasicAuth(AcessoServico acesso)
        {
            return new HttpBasicAuthenticator(acesso.Nif, acesso.Secret);
        }

        /// <summary>
        /// Garante TLS 1.2 ou superior nas chamadas HTTPS
        /// </summary>
        public static void CheckTLS()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        public static IEnumerable<List<T>> GetSplittedList<T>(List<T> lista, int tamanho)
        {
            for (int i = 0; i < lista.Count; i += tamanho)
                yield return lista.GetRange(i, Math.Min(tamanho, lista.Count - i));
        }

        public static long TryLong(string s)
        {
            long v;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// A lista de um lote para o IN de uma consulta: "(@in0,@in1,...)", com os valores como parâmetros
        /// </summary>
        public class ParametroIN
        {
            public string SqlIn { get; set; }
        }

        /// <summary>
        /// Corre a consulta por lotes de ids (um IN por lote) e junta as linhas de todos numa só tabela
        /// </summary>
        public static DataTable QInBatched(string connectionString, IEnumerable<string> ids, Func<ParametroIN, string> sql, int tamanhoLote = 2000)
        {
            var res = new DataTable();
            foreach (var lote in GetSplittedList(ids.Distinct().ToList(), tamanhoLote))
            {
                var ps = lote.Select((id, i) => SQL.Parameter("in" + i, id)).ToArray();
                res.Merge(SQL.Q(connectionString, sql(new ParametroIN { SqlIn = "(" + string.Join(",", ps.Select(p => "@" + p.Name)) + ")" }), ps));
            }
            return res;
        }

        public static DataTable QInBatched(BdItem bdItem, IEnumerable<string> ids, Func<ParametroIN, string> sql, int tamanhoLote = 2000)
        {
            return QInBatched(SQL.GetConnectionString(bdItem), ids, sql, tamanhoLote);
        }

        /// <summary>
        /// O texto de um recurso embutido no programa, procurado pelo fim do nome
        /// </summary>
        public static string LoadEmbeddedText(string nome, Encoding encoding)
        {
            var asm = typeof(Utils).Assembly;
            string recurso = asm.GetManifestResourceNames().First(x => x.EndsWith(nome));
            using (var r = new StreamReader(asm.GetManifestResourceStream(recurso), encoding))
                return r.ReadToEnd();
        }

        /// <summary>
        /// IBAN sem espaços, em maiúsculas, com os dígitos de controlo certos (módulo 97)
        /// </summary>
        public static bool IsValidateIBAN(string iban)
        {
            if (iban == null || !Regex.IsMatch(iban, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$")) return false;
            return Modulo97(iban.Substring(4) + iban.Substring(0, 4)) == 1;
        }

        public static bool IsValidSwift(string bic)
        {
            return bic != null && Regex.IsMatch(bic, "^[A-Z]{6}[A-Z2-9][A-NP-Z0-9]([A-Z0-9]{3})?$");
        }

        /// <summary>
        /// O IBAN dedicado a um aluno: o nº de processo nos últimos dígitos da conta do IBAN base
        /// (país, controlo e NIB de 21 dígitos), com os dígitos de controlo do NIB e do IBAN refeitos
        /// </summary>
        public static string CalculaIBAN_Dedicado(string ibanBase, string numeroProcesso)
        {
            if (ibanBase == null || ibanBase.Length != 25 || !IsNumeric(numeroProcesso) || numeroProcesso.Length > 11) return "";
            string conta = ibanBase.Substring(4, 19 - numeroProcesso.Length) + numeroProcesso;
            string nib = conta + (98 - Modulo97(conta + "00")).ToString("00");
            return ibanBase.Substring(0, 2) + (98 - Modulo97(nib + ibanBase.Substring(0, 2) + "00")).ToString("00") + nib;
        }

        public static bool IBAN_Dedicado_Valido(string iban)
        {
            return IsValidateIBAN(iban) && iban.Length == 25 && Modulo97(iban.Substring(4)) == 1;
        }

        /// <summary>
        /// Resto da divisão por 97 do número em que cada letra vale 10 a 35
        /// </summary>
        private static int Modulo97(string s)
        {
            int resto = 0;
            foreach (char c in s)
                resto = char.IsDigit(c) ? (resto * 10 + c - '0') % 97 : (resto * 100 + c - 'A' + 10) % 97;
            return resto;
        }
    }
}
