namespace Faturacao.ExternalServices.Multibanco
{
    /// <summary>
    /// Os dados de pagamento de uma referência Multibanco: entidade, referência e valor
    /// </summary>
    public class GenericMBConfig
    {
        public string Entidade { get; set; }
        public string Referencia { get; set; }
        public decimal Valor { get; set; }

        public GenericMBConfig(string entidade, string referencia, decimal valor)
        {
            Entidade = entidade;
            Referencia = referencia;
            Valor = valor;
        }
    }
}
