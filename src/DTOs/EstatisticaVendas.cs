/*
 * Holds one row of sales statistics, with totals for an article in a month. A separate choice of
 * map decides how the rows are grouped.
 */
namespace Faturacao.DTOs
{
    /// <summary>
    /// Totais de vendas de um artigo num mês, agrupados como o mapa pede
    /// </summary>
    public class EstatisticaVendas
    {
        public class Mapa
        {
            /// <summary>
            /// Each value names a grouping: article by document, by series, by entity or by family.
            /// </summary>
            public enum TipoMapa
            {
                ArtigoDocumento,
                SerieArtigo,
                EntidadeArtigo,
                FamiliaArtigo
            }
        }

        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public string Entidade { get; set; }
        public string Familia { get; set; }
        public string Descricao { get; set; }
        public string Referencia { get; set; }
        /// <summary>
        /// Month number the totals of this row belong to.
        /// </summary>
        public int Mes { get; set; }
        /// <summary>
        /// Line total, VAT, total without VAT, discount and quantity are kept as separate sums for
        /// the row.
        /// </summary>
        public double TotalLinha { get; set; }
        public double ValorIva { get; set; }
        public double TotalSemIva { get; set; }
        public double Desconto { get; set; }
        public double Quantidade { get; set; }
    }
}
