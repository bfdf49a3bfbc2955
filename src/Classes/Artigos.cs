namespace Faturacao.Classes
{
    /// <summary>
    /// Produto (artigo) do catálogo da escola
    /// </summary>
    public class Artigos
    {
        public int Id { get; set; }
        public string Referencia { get; set; }
        public string Descricao { get; set; }
        public string Familia { get; set; }
        public double Preco { get; set; }
        public double Iva { get; set; }
        public double TaxaIva { get; set; }
        /// <summary>
        /// Código do motivo de isenção de IVA
        /// </summary>
        public string MotivoIsencao { get; set; }
        public bool Anulado { get; set; }
    }
}
