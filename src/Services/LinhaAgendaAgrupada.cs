using System.Collections.Generic;
using Faturacao.DBASE.Models.Agenda;

namespace Faturacao.Services
{
    /// <summary>
    /// Linhas da agenda mostradas juntas: mesmo plano, produto e data de faturação
    /// </summary>
    public class LinhaAgendaAgrupada
    {
        public LinhaAgenda LinhaPrincipal { get; set; }
        public List<LinhaAgenda> Linhas { get; set; }
        public bool SaoNotasDeCredito { get; set; }
    }
}
