using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Faturacao.ExternalServices.Domain;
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

        public static double Arredonda(double valor, int casas)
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

        /// <summary>
        /// O texto do atributo Description do valor, ou o seu nome
        /// </summary>
        public static string GetEnumDescription(Enum valor)
        {
            var campo = valor.GetType().GetField(valor.ToString());
            var atr = campo == null ? null : (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(campo, typeof(System.ComponentModel.DescriptionAttribute));
            return atr != null ? atr.Description : valor.ToString();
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
    }
}
