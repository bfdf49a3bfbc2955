/*
 * Maps FATURACAO_LinhaDocumentoDeLiquidacao, one row per document settled by a receipt. Each line
 * points to its receipt twice: by the local ID of the DocumentoDeLiquidacao row and by the
 * receipt's external id. The receipt must therefore be saved first, so its ID exists before its
 * lines are saved.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Documentos
{
    /// <summary>
    /// Linha de um documento de liquidação (recibo): o que liquidou de um documento de origem
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_LinhaDocumentoDeLiquidacao")]
    public class LinhaDocumentoDeLiquidacao : BaseModel
    {
        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        /// <summary>
        /// IdLinha and IdRecibo are kept as given by the caller; the local link to the receipt is
        /// the integer field below.
        /// </summary>
        public string IdLinha { get; set; }
        public string IdRecibo { get; set; }
        /// <summary>
        /// ID do DocumentoDeLiquidacao a que pertence
        /// </summary>
        public int IdDocumentoDeLiquidacao { get; set; }
        /// <summary>
        /// Amount this receipt paid on the origin document, with ValorPendente holding what was
        /// still owed on it, as recorded for the line.
        /// </summary>
        public double ValorRecebido { get; set; }
        public double ValorPendente { get; set; }
        /// <summary>
        /// Type, series and number of the settled document, the same parts
        /// DocumentoDeVenda.GetDescricaoDoc prints.
        /// </summary>
        public string TipoDocOrig { get; set; }
        public string SerieOrig { get; set; }
        public int NumDocOrig { get; set; }
        public string IdDoc { get; set; }

        public LinhaDocumentoDeLiquidacao()
        {
        }

        /// <summary>
        /// Audit fields are left for BaseService.Save; ID 0 makes it insert.
        /// </summary>
        public LinhaDocumentoDeLiquidacao(int ID, string IdLinha, string IdRecibo, int IdDocumentoDeLiquidacao, double ValorRecebido, double ValorPendente,
            string TipoDocOrig, string SerieOrig, int NumDocOrig, string IdDoc)
        {
            this.ID = ID;
            this.IdLinha = IdLinha;
            this.IdRecibo = IdRecibo;
            this.IdDocumentoDeLiquidacao = IdDocumentoDeLiquidacao;
            this.ValorRecebido = ValorRecebido;
            this.ValorPendente = ValorPendente;
            this.TipoDocOrig = TipoDocOrig;
            this.SerieOrig = SerieOrig;
            this.NumDocOrig = NumDocOrig;
            this.IdDoc = IdDoc;
        }
    }
}
