/*
 * Holds the criteria for searching the billing system's document history. The parameterless
 * constructor defaults to every client, from 1 January 2000 to the end of the current year,
 * searched by document date, and the id-list constructor keeps those defaults.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Filtro da pesquisa de documentos no histórico do sistema de faturação
    /// </summary>
    public class DadosFiltro
    {
        public enum DataPesquisa
        {
            DataDoc
        }

        public List<string> LstEntidades { get; set; }
        /// <summary>
        /// Quando ativo, todos os clientes (LstEntidades não conta)
        /// </summary>
        public bool IgnorarLstEntidades { get; set; }
        public DateTime DataInicio { get; set; }
        public DateTime DataFim { get; set; }
        public List<string> TiposDoc { get; set; }
        public List<string> LstIdsDoc { get; set; }
        public DataPesquisa CampoData { get; set; }

        public DadosFiltro()
        {
            IgnorarLstEntidades = true;
            DataInicio = new DateTime(2000, 1, 1);
            // The range ends on 31 December of the current year, so documents dated later this
            // year still match.
            DataFim = new DateTime(DateTime.Today.Year, 12, 31);
            CampoData = DataPesquisa.DataDoc;
        }

        /// <summary>
        /// Só os documentos com estes ids
        /// </summary>
        public DadosFiltro(List<string> lstIdsDoc) : this()
        {
            LstIdsDoc = lstIdsDoc;
        }

        /// <summary>
        /// This constructor doesn't chain to the parameterless one, so no defaults apply: null
        /// lists stay null and the dates are exactly those given.
        /// </summary>
        public DadosFiltro(List<string> lstEntidades, DateTime dataInicio, DateTime dataFim, bool ignorarLstEntidades, List<string> tiposDoc, List<string> lstIdsDoc, DataPesquisa campoData)
        {
            LstEntidades = lstEntidades;
            DataInicio = dataInicio;
            DataFim = dataFim;
            IgnorarLstEntidades = ignorarLstEntidades;
            TiposDoc = tiposDoc;
            LstIdsDoc = lstIdsDoc;
            CampoData = campoData;
        }
    }
}
