namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Envelope das respostas do serviço de faturação
    /// </summary>
    public class ServerRequest<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public T Dados { get; set; }

        public ServerRequest()
        {
        }
    }
}
