/*
 * Header of a document already issued by the invoicing service: type, series and number, dates,
 * customer, payment terms, total, pending amount, amount to pay and whether it was cancelled.
 * Every field is a plain settable property, and the dates are non-nullable, so an unset date reads
 * as DateTime.MinValue.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Cabeçalho de um documento já emitido no sistema de faturação
    /// </summary>
    public class DocumentosHistorico
    {
        public string Iddoc { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataVenc { get; set; }
        public DateTime DataIntroducao { get; set; }
        public DateTime DataUltimaActualizacao { get; set; }
        public string Entidade { get; set; }
        public string NomeEnt { get; set; }
        public string NIF { get; set; }
        public string CAE { get; set; }
        public string ModoPag { get; set; }
        public string CondPag { get; set; }
        public double ValorTotal { get; set; }
        public double ValorPendente { get; set; }
        public double ValorAPagar { get; set; }
        public bool Anulado { get; set; }

        public DocumentosHistorico()
        {
        }
    }
}
