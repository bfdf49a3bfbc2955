/*
 * A payment note, built in one step through its constructor. The header copies the issuing
 * document's identity (id, type, series, number and customer) together with the amount, and pairs
 * it with the payment reference, its entity and a creation time. Documentos holds one
 * DocumentoAssociado per document, and each repeats those identity fields with its own total.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Nota de pagamento: o documento de venda com a nota de crédito que o acompanha, o valor a pagar e a
    /// referência Multibanco com que se paga
    /// </summary>
    public class NotaPagamento
    {
        public string IdDoc { get; set; }
        public DateTime Data { get; set; }
        /// <summary>
        /// This amount is a decimal, unlike the double amounts in the other document types, so
        /// mixing them needs an explicit conversion.
        /// </summary>
        public decimal Valor { get; set; }
        public string NomeEntidade { get; set; }
        public string DescricaoDoc { get; set; }
        public string CodEntidade { get; set; }
        public string TipoDocExternal { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string Nif { get; set; }
        /// <summary>
        /// Data and CreatedOn both come straight from constructor arguments, and neither is derived
        /// from the other.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Entidade Multibanco da referência
        /// </summary>
        public string Entidade { get; set; }
        public string Referencia { get; set; }
        /// <summary>
        /// O documento de venda e a sua nota de crédito, por esta ordem
        /// </summary>
        public List<DocumentoAssociado> Documentos { get; set; }

        /// <summary>
        /// Takes fourteen arguments in property order, and the documents list is stored by
        /// reference.
        /// </summary>
        public NotaPagamento(string idDoc, DateTime data, decimal valor, string nomeEntidade, string descricaoDoc, string codEntidade, string tipoDocExternal,
            string serie, int numero, string nif, DateTime createdOn, string entidade, string referencia, List<DocumentoAssociado> documentos)
        {
            IdDoc = idDoc;
            Data = data;
            Valor = valor;
            NomeEntidade = nomeEntidade;
            DescricaoDoc = descricaoDoc;
            CodEntidade = codEntidade;
            TipoDocExternal = tipoDocExternal;
            Serie = serie;
            Numero = numero;
            Nif = nif;
            CreatedOn = createdOn;
            Entidade = entidade;
            Referencia = referencia;
            Documentos = documentos;
        }

        /// <summary>
        /// There is no parameterless constructor, so every instance is built with all ten fields
        /// supplied.
        /// </summary>
        public class DocumentoAssociado
        {
            public string DescricaoDoc { get; set; }
            /// <summary>
            /// This is the total of this document alone; nothing here checks that the totals add up
            /// to NotaPagamento.Valor.
            /// </summary>
            public decimal ValorTotal { get; set; }
            public string IdDoc { get; set; }
            public string CodEntidade { get; set; }
            public string Nif { get; set; }
            public string TipoDoc { get; set; }
            public string TipoDocExternal { get; set; }
            public string Serie { get; set; }
            public int Numero { get; set; }
            public string NomeEntidade { get; set; }

            public DocumentoAssociado(string descricaoDoc, decimal valorTotal, string idDoc, string codEntidade, string nif, string tipoDoc, string tipoDocExternal,
                string serie, int numero, string nomeEntidade)
            {
                DescricaoDoc = descricaoDoc;
                ValorTotal = valorTotal;
                IdDoc = idDoc;
                CodEntidade = codEntidade;
                Nif = nif;
                TipoDoc = tipoDoc;
                TipoDocExternal = tipoDocExternal;
                Serie = serie;
                Numero = numero;
                NomeEntidade = nomeEntidade;
            }
        }
    }
}
