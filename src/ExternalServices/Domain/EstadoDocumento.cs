namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Documento anulado ou terminado (já liquidado) no sistema de faturação
    /// </summary>
    public class EstadoDocumento
    {
        public string IdCabecDoc { get; set; }
        public bool Anulado { get; set; }

        public EstadoDocumento()
        {
        }
    }
}
