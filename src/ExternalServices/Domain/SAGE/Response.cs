/*
 * Holds an error reply: type, title, status code, a loosely typed error payload and a trace ID.
 */
namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class Response
    {
        public string Type{ get; set; }
        public string Title { get; set; }
        public int Status { get; set; }
        public object Errors { get; set; }
        public string TraceId { get; set; }
        public Response()
        {
        }
    }
}
