namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que representa o resultado de uma operação. Esta classe é a base da comunicação com o SIGE e o SIGE.Web
    /// </summary>
    public class ResultadoOperacao
    {
        /// <summary>
        /// Flag para indicar se a operação foi bem sucedida ou não
        /// </summary>
        public bool Sucesso { get; set; }

        /// <summary>
        /// Mensagem do Resultado
        /// </summary>
        public string Mensagem { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        public ResultadoOperacao()
        {
        }

        /// <summary>
        /// Construtor com parâmetros
        /// </summary>
        /// <param name="sucesso">Sucesso</param>
        /// <param name="mensagem">Mensagem</param>
        public ResultadoOperacao(bool sucesso, string mensagem)
        {
            // The parameterless constructor leaves Sucesso false and Mensagem null, so an unfilled
            // result reads as a failure with no message.
            Sucesso = sucesso;
            Mensagem = mensagem;
        }
    }
}
