namespace Faturacao.Classes
{
    /// <summary>
    /// Observações de texto livre de um documento
    /// </summary>
    public class DocumentoObservacoes
    {
        public int Id { get; set; }
        public string IdDoc { get; set; }
        public string Observacao { get; set; }
    }
}
