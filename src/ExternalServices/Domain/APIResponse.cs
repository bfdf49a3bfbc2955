/*
 * Generic envelope for the result of a service call: the payload in Dados, a success flag, a short
 * message, extra details and the HTTP status code. The full constructor and SetValores assign all
 * five fields together, so one instance can also be reused by resetting it in a single call.
 */
using System.Net;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Resultado de uma chamada a um serviço: os dados, se correu bem e a mensagem
    /// </summary>
    public class APIResponse<T>
    {
        public T Dados { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public HttpStatusCode StatusCode { get; set; }

        public APIResponse()
        {
        }

        public APIResponse(T dados, bool success, string message, string details, HttpStatusCode status)
        {
            SetValores(dados, success, message, details, status);
        }

        public void SetValores(T dados, bool success, string message, string details, HttpStatusCode status)
        {
            Dados = dados;
            Success = success;
            Message = message;
            Details = details;
            StatusCode = status;
        }
    }
}
