/*
 * A numbering series of a document type: its codes and descriptions, the date range it covers,
 * notes, and a code kept in CodigoAT.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Série de um tipo de documento
    /// </summary>
    public class SeriesDocs
    {
        public string TipoDoc { get; set; }
        public string DescricaoTipoDoc { get; set; }
        public string Descricao { get; set; }
        public string Serie { get; set; }
        public DateTime DataInicial { get; set; }
        public DateTime DataFinal { get; set; }
        public string DescricaoSerie { get; set; }
        public string Obs { get; set; }
        public string CodigoAT { get; set; }
        /// <summary>
        /// IdExterno is the only field the constructor does not set, so it stays null until
        /// assigned.
        /// </summary>
        public string IdExterno { get; set; }

        /// <summary>
        /// Nine positional arguments; dataInicial and dataFinal are stored as given, without
        /// checking their order.
        /// </summary>
        public SeriesDocs(string tipoDoc, string descricaoTipoDoc, string descricao, string serie, DateTime dataInicial, DateTime dataFinal, string descricaoSerie, string obs, string codigoAT)
        {
            TipoDoc = tipoDoc;
            DescricaoTipoDoc = descricaoTipoDoc;
            Descricao = descricao;
            Serie = serie;
            DataInicial = dataInicial;
            DataFinal = dataFinal;
            DescricaoSerie = descricaoSerie;
            Obs = obs;
            CodigoAT = codigoAT;
        }
    }
}
