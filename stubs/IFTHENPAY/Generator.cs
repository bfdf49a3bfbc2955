// Stand-in for the payment gateway's reference generator (IFTHENPAY.Generator, a vendor DLL): computes a
// Multibanco reference from the entity, sub-entity, id and amount, with its two check digits.
using System;
using System.Globalization;
using System.Linq;

namespace IFTHENPAY
{
    public class Generator
    {
        public class GeneratorResult
        {
            public bool Success { get; set; }
            public string Result { get; set; }
            public string Message { get; set; }
        }

        private static readonly int[] Pesos = { 3, 30, 9, 90, 27, 76, 81, 34, 49, 5, 50, 15, 53, 45, 62, 38, 89, 17, 73, 51 };

        /// <summary>
        /// The reference is the sub-entity, the rightmost digits of the id (7 digits together) and two
        /// check digits: 98 less the weighted sum, mod 97, of entity, sub-entity, id and amount in cents.
        /// </summary>
        public GeneratorResult Generate(string entidade, string subentidade, string id, decimal valor)
        {
            entidade = (entidade ?? "").Trim();
            subentidade = (subentidade ?? "").Trim();
            id = (id ?? "").Trim();
            if (entidade.Length != 5 || !entidade.All(char.IsDigit))
                return Falha("Entidade inválida");
            if (subentidade.Length == 0 || subentidade.Length > 3 || !subentidade.All(char.IsDigit))
                return Falha("Subentidade inválida");
            if (id.Length == 0 || !id.All(char.IsDigit))
                return Falha("Identificador inválido");
            if (valor < 1 || valor >= 1000000)
                return Falha("Valor inválido para referência Multibanco");

            string idDigitos = id.PadLeft(7, '0');
            idDigitos = idDigitos.Substring(idDigitos.Length - (7 - subentidade.Length));
            long centimos = (long)Math.Round(valor * 100, MidpointRounding.AwayFromZero);
            string controlo = entidade + subentidade + idDigitos + centimos.ToString("D8", CultureInfo.InvariantCulture);

            int soma = 0;
            for (int i = 0; i < 20; i++)
                soma += (controlo[19 - i] - '0') * Pesos[i];
            string digitos = (98 - soma % 97).ToString("D2", CultureInfo.InvariantCulture);

            return new GeneratorResult { Success = true, Result = subentidade + idDigitos + digitos, Message = "Referência gerada" };
        }

        private static GeneratorResult Falha(string mensagem)
        {
            return new GeneratorResult { Success = false, Result = "", Message = mensagem };
        }
    }
}
