/*
 * Pairs a multi-product line key with the agenda line it details. The only constructor takes both
 * values.
 */
using Faturacao.DBASE.Models.Agenda;

namespace Faturacao.DTOs
{
    /// <summary>
    /// Detalhe da liquidação multiproduto
    /// </summary>
    public class LinhasAgendaTipoMultiProduto
    {
        public int Pk_LinhasTipoMultiProduto { get; set; }
        public LinhaAgenda LinhaAg { get; set; }

        public LinhasAgendaTipoMultiProduto(int pk, LinhaAgenda linha)
        {
            Pk_LinhasTipoMultiProduto = pk;
            LinhaAg = linha;
        }
    }
}
