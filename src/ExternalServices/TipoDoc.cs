namespace Faturacao.ExternalServices
{
    /// <summary>
    /// O que um tipo de documento da faturação é, seja qual for o código que a escola lhe dá
    /// </summary>
    public enum TipoDoc
    {
        Fatura,
        FaturaRecibo,
        FaturaAdiantamento,
        Adiantamento,
        NotaCredito,
        Recibo,
        PagamentoCliente,
        AutoLiquidacao,
        DocInterno,
        Proforma
    }
}
