namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Família de artigos
    /// </summary>
    public class Familias
    {
        public int Id { get; set; }
        public string Familia { get; set; }
        public string Descricao { get; set; }

        public Familias()
        {
        }
    }

    /// <summary>
    /// Subfamília de artigos, dentro de uma família
    /// </summary>
    public class SubFamilias
    {
        public int Id { get; set; }
        public string Familia { get; set; }
        public string SubFamilia { get; set; }
        public string Descricao { get; set; }

        public SubFamilias()
        {
        }
    }
}
