/*
 * Generic envelope for SAGE replies: a success flag, the payload of type T, paging counts and a
 * message.
 */
namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class SAGEResponse<T>
    {
        public bool IsSuccess { get; set; }
        public T Data { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public int PageSize { get; set; }
        public int PageNumber { get; set; }
        public string Message { get; set; }
        public SAGEResponse()
        {
        }
    }
}
