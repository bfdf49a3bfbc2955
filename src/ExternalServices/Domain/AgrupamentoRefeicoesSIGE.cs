namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Como se agrupam os limites das refeições do SIGE: por tipo de refeição ou por escalão
    /// </summary>
    public enum AgrupamentoRefeicoesSIGE
    {
        TipoRefeicao,
        Escalao
    }
}
