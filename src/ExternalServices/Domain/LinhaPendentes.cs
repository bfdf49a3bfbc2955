/*
 * One document line: quantity, net amount, tax, discount and totals, plus whether a credit note is
 * tied to it and that credit note's line total. Tag and Tag2 get no meaning from this class.
 */
namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Linha de um documento (pendente ou não) como o sistema de faturação a devolve
    /// </summary>
    public class LinhaPendentes
    {
        public string IdDoc { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public string Entidade { get; set; }
        public string NIF { get; set; }
        public string Referencia { get; set; }
        public string Descricao { get; set; }
        public double Quantidade { get; set; }
        public double TotalSemIva { get; set; }
        public double ValorIva { get; set; }
        public double Desconto { get; set; }
        public double TotalLinha { get; set; }
        public double ValorTotal { get; set; }
        public bool TemNotaDeCreditoAssociada { get; set; }
        public bool CabecalhoNotaDeCreditoAtiva { get; set; }
        public double TotalLinhaNotaDeCredito { get; set; }
        public int Tag { get; set; }
        public string Tag2 { get; set; }

        public LinhaPendentes()
        {
        }
    }
}
