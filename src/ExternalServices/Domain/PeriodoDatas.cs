using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que representa um período de data, não tem qualquer relação com tabelas da bd, serve para envio do serviço para o excel
    /// </summary>
    public class PeriodoDatas
    {
        /// <summary>
        /// Data de Inicio
        /// </summary>
        public DateTime DataInicio { get; set; }

        /// <summary>
        /// Data de fim
        /// </summary>
        public DateTime DataFim { get; set; }

        /// <summary>
        /// Construtor com Parâmetros
        /// </summary>
        /// <param name="DataInicio">Periodo Inicial</param>
        /// <param name="DataFim">Periodo Final</param>
        public PeriodoDatas(DateTime DataInicio, DateTime DataFim)
        {
            // There is no check that DataInicio is not after DataFim, so an inverted period is
            // kept as given.
            this.DataInicio = DataInicio;
            this.DataFim = DataFim;
        }
    }
}
