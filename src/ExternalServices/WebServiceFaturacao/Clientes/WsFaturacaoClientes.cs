using System;
using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.ExternalServices.WebServiceFaturacao.Clientes
{
    /// <summary>
    /// Clientes no serviço de faturação
    /// </summary>
    public class WsFaturacaoClientes
    {
        const string URL = "api/Primavera/Clientes/";

        AcessoServico DadosAcesso;

        public WsFaturacaoClientes(AcessoServico dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        /// <summary>
        /// null quando não há cliente com o NIF
        /// </summary>
        public DadosCliente GetClienteNif(string nif, out string erro)
        {
            var resp = new WsService(DadosAcesso, URL + "Nif/" + Uri.EscapeDataString(nif ?? "")).GET_Geral<DadosCliente>();
            erro = resp.Success ? "" : resp.Message;
            return resp.Success ? resp.Dados : null;
        }

        /// <summary>
        /// Cria ou atualiza o cliente; null se falhar
        /// </summary>
        public DadosCliente GuardarCliente(DadosCliente cliente, out string erro)
        {
            var resp = new WsService(DadosAcesso, URL + "Guardar").POST_Dados<DadosCliente>(cliente);
            erro = resp.Success ? "" : resp.Message;
            return resp.Success ? resp.Dados : null;
        }

        /// <summary>
        /// Documentos por pagar de todos os clientes, com data entre as datas
        /// </summary>
        public List<DocumentosPendentes> GetPendentes(out string msg, DateTime de, DateTime ate)
        {
            msg = "";
            return new WsService(DadosAcesso, URL + $"Pendentes?de={de:yyyy-MM-dd}&ate={ate:yyyy-MM-dd}").GET_Dados<DocumentosPendentes>(ref msg) ?? new List<DocumentosPendentes>();
        }
    }
}
