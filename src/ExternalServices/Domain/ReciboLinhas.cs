/*
 * Pairs a liquidation document with its lines so both travel together; the constructor stores both
 * references as given, without checks or copying.
 */
using Faturacao.DBASE.Models.Documentos;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    public class ReciboLinhas
    {
        public DocumentoDeLiquidacao Recibo { get; set; }
        public List<LinhaDocumentoDeLiquidacao> Linhas { get; set; }

        public ReciboLinhas(DocumentoDeLiquidacao Recibo, List<LinhaDocumentoDeLiquidacao> Linhas)
        {
            this.Recibo = Recibo;
            this.Linhas = Linhas;
        }
    }
}
