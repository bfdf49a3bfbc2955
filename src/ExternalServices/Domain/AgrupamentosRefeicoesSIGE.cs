/*
 * Maps the SIGE meal grouping values to Portuguese display text: a lowercase phrase for sentences,
 * a heading, and a dictionary of labels for selection lists.
 */
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    public static class AgrupamentosRefeicoesSIGE
    {
        public static string GetDescricao(AgrupamentoRefeicoesSIGE agrupamento)
        {
            // Every value other than Escalao falls back to the meal-type text, and GetTitulo
            // chooses the same way.
            return agrupamento == AgrupamentoRefeicoesSIGE.Escalao ? "escalão" : "tipo de refeição";
        }

        public static string GetTitulo(AgrupamentoRefeicoesSIGE agrupamento)
        {
            return (agrupamento == AgrupamentoRefeicoesSIGE.Escalao)? "Escalão SIGE" : "Tipo refeição SIGE";

        }

        public static Dictionary<AgrupamentoRefeicoesSIGE, string> GetDcAgrupamentos()
        {
            // Each call builds a new dictionary holding just the two grouping values, so a caller
            // that changes it affects no other caller.
            Dictionary<AgrupamentoRefeicoesSIGE, string> dcAgrupamentos = new Dictionary<AgrupamentoRefeicoesSIGE, string>();
            dcAgrupamentos[AgrupamentoRefeicoesSIGE.TipoRefeicao] = $"Tipo de refeição";
            dcAgrupamentos[AgrupamentoRefeicoesSIGE.Escalao] = $"Escalão";
            return dcAgrupamentos; 
        }
    }
}
