/*
 * Result types for calls to the student service, plus two payloads used with it: the data of a
 * pre-enrolment to be invoiced and the payment reported back for it. Results are built through the
 * static FromError and FromOk factories, which keep Ok, Message and Value consistent with each
 * other.
 */
namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Resposta do InovarAlunos
    /// </summary>
    public class APIAlunosResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; }

        public static APIAlunosResponse FromError(string message)
        {
            return new APIAlunosResponse { Ok = false, Message = message };
        }

        public static APIAlunosResponse FromOk()
        {
            // Success here always carries an empty message rather than null, so callers can show
            // Message without a null check.
            return new APIAlunosResponse { Ok = true, Message = "" };
        }
    }

    /// <summary>
    /// Resposta do InovarAlunos com um valor
    /// </summary>
    public class APIAlunosResponse<T>
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public T Value { get; set; }

        public static APIAlunosResponse<T> FromError(string message)
        {
            // On failure, Value is left at default(T), which is null for reference types and 0 for
            // int, so read Ok before using Value.
            return new APIAlunosResponse<T> { Ok = false, Message = message };
        }

        public static APIAlunosResponse<T> FromOk(T value)
        {
            return FromOk("", value);
        }

        public static APIAlunosResponse<T> FromOk(string message, T value)
        {
            return new APIAlunosResponse<T> { Ok = true, Message = message, Value = value };
        }
    }

    /// <summary>
    /// Dados de uma candidatura (pré-inscrição) para a faturar
    /// </summary>
    public class CandidaturasDadosFaturar
    {
        public int Id { get; set; }
        public string Nif { get; set; }
        public string Nome { get; set; }
        public string Localidade { get; set; }
        public string CodigoPostal { get; set; }
        public string Email { get; set; }
        public string Morada { get; set; }
    }

    /// <summary>
    /// Pagamento de uma candidatura, comunicado ao InovarAlunos
    /// </summary>
    public class CandidaturasDadosPagamento
    {
        public int Id { get; set; }
        public string IdDocumento { get; set; }
        public decimal Valor { get; set; }
    }
}
