using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Linha de um recibo: o documento que liquida e quanto
    /// </summary>
    public class LinhasLiquidacao
    {
        public string IdLinha { get; set; }
        public string IdRecibo { get; set; }
        /// <summary>
        /// Documento liquidado
        /// </summary>
        public string IdDoc { get; set; }
        public string TipoDocOrig { get; set; }
        public string SerieOrig { get; set; }
        public int NumDocOrig { get; set; }
        public double ValorRecebido { get; set; }
        public double ValorPendente { get; set; }

        public LinhasLiquidacao()
        {
        }
    }

    /// <summary>
    /// Linha de um recibo sem valores; id é o do recibo
    /// </summary>
    public class LinhasLiq
    {
        public string id { get; set; }
        public string TipoDocOrig { get; set; }
        public string SerieOrig { get; set; }
        public int NumDocOrig { get; set; }

        public LinhasLiq()
        {
        }
    }

    /// <summary>
    /// Um recibo com as suas linhas
    /// </summary>
    public class DocumentoRecibo
    {
        public Liquidacao Recibo { get; set; }
        public List<LinhasLiquidacao> LinhaRecibo { get; set; }

        public DocumentoRecibo()
        {
            Recibo = new Liquidacao();
            LinhaRecibo = new List<LinhasLiquidacao>();
        }
    }
}
