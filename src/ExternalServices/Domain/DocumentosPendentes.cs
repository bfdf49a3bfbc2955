/*
 * Describes documents that still have an amount to pay. DocumentosPendentes carries the whole
 * document with customer, dates, totals and lines, while ValorPendente is the slim answer of total
 * and pending amount per document id.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Documento com valor por pagar
    /// </summary>
    public class DocumentosPendentes
    {
        public string IdDoc { get; set; }
        public string Documento { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataVenc { get; set; }
        /// <summary>
        /// The text forms of the two dates are separate properties from the DateTime values, and
        /// nothing here keeps them in step.
        /// </summary>
        public string DataDocStr { get; set; }
        public string DataVencStr { get; set; }
        public string Nif { get; set; }
        public string NIFFaturacao { get; set; }
        public string CodEntidade { get; set; }
        public string NomeCliente { get; set; }
        public string NomeEmpresa { get; set; }
        public string NumProcesso { get; set; }
        public string ModoPag { get; set; }
        public double Total { get; set; }
        public double Pendente { get; set; }
        public double ValorAPagar { get; set; }
        public bool TemMultaPendente { get; set; }
        public bool Incobravel { get; set; }
        public List<LinhaPendentes> LinhasPendentes { get; set; }

        public DocumentosPendentes()
        {
            // Created empty so a document without lines can be enumerated without a null check.
            LinhasPendentes = new List<LinhaPendentes>();
        }
    }

    /// <summary>
    /// Valor por pagar de um documento
    /// </summary>
    public class ValorPendente
    {
        public string IdDoc { get; set; }
        public double TotalDocumento { get; set; }
        public double Pendente { get; set; }

        public ValorPendente()
        {
        }
    }
}
