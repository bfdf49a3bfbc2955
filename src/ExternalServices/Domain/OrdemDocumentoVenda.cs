namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que representa os identificadores de ordens associados a determinado documento
    /// A relação é 1 para N 
    /// </summary>
    public class OrdemDocumentoVenda
    {
        /// <summary>
        /// Identificador do documento no SIGE
        /// </summary>
        public string IdDoc { get; set; }

        /// <summary>
        /// Identificador da OrdemDocumentoVenda no SIGE
        /// </summary>
        public string IdOrdem { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        public OrdemDocumentoVenda()
        {
        }
        /// <summary>
        /// Because one document can have many orders, several instances may share one IdDoc, each
        /// with a different IdOrdem.
        /// </summary>
        public OrdemDocumentoVenda(string IdDoc, string IdOrdem)
        {
            this.IdDoc = IdDoc;
            this.IdOrdem = IdOrdem;
        }
    }
}
