/*
 * Lists the kinds of plan activity log entries and maps each one to a Portuguese label.
 */
namespace Faturacao.DTOs
{
    public class TipoLogAtividadePlano
    {
        public enum Tipo
        {
            Nenhum,
            Aplicacao,
            Remocao,
            Alteracao
        }
        
        public string GetDescricao(Tipo tipo)
        {
            switch (tipo)
            {
                case Tipo.Aplicacao:
                    return "Aplicação";
                case Tipo.Remocao:
                    return "Remoção";
                case Tipo.Alteracao:
                    return "Alteração";
            }

            // Nenhum and any value outside the enum fall through to the enum name, for example
            // "Nenhum".
            return tipo.ToString();
        }
    }
}
