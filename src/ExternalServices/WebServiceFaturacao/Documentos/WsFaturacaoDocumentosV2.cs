/*
 * Client for the document endpoints of the invoicing web service. Each public method builds a path
 * under a fixed prefix, escaping text values and formatting dates, and sends it through a new
 * WsService built from the shared access settings. List calls go through the Lista helpers, which
 * turn a failed call into an error text and an empty list; print calls go through Imprime, which
 * decodes a Base64 payload into bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.ExternalServices.WebServiceFaturacao.Documentos
{
    /// <summary>
    /// Documentos no serviço de faturação: criar, consultar, liquidar e imprimir
    /// </summary>
    public class WsFaturacaoDocumentosV2
    {
        const string URL = "api/Primavera/Documentosv2/";

        /// <summary>
        /// These access settings are shared by every request; a new WsService is built from them on
        /// each call, so no other state is kept between calls.
        /// </summary>
        AcessoServico DadosAcesso;

        public WsFaturacaoDocumentosV2(AcessoServico dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        static string Data(DateTime? d)
        {
            // Formats the date as year-month-day with zero-padded parts; a missing date becomes an
            // empty query value.
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd") : "";
        }

        /// <summary>
        /// GET de uma lista; nunca devolve null
        /// </summary>
        List<T> Lista<T>(string caminho, out string erro)
        {
            // erro must be assigned before it can be passed by ref, and GET_Dados may then write
            // into it. A null result becomes an empty list.
            erro = "";
            return new WsService(DadosAcesso, URL + caminho).GET_Dados<T>(ref erro) ?? new List<T>();
        }

        /// <summary>
        /// POST de um pedido que devolve uma lista; nunca devolve null
        /// </summary>
        List<T> Lista<T>(string caminho, object pedido, out string erro)
        {
            var resp = new WsService(DadosAcesso, URL + caminho).POST_DadosV1<List<T>>(pedido, false);
            // The message is copied only on failure, so a successful call always yields an empty
            // erro.
            erro = resp.Success ? "" : resp.Message;
            return resp.Dados ?? new List<T>();
        }

        byte[] Imprime(string caminho, ref string erro)
        {
            var resp = new WsService(DadosAcesso, URL + caminho).GET_Geral<string>();
            // A success with no payload is also treated as a failure, and that response's message
            // is passed back.
            if (!resp.Success || string.IsNullOrEmpty(resp.Dados))
            {
                erro = resp.Message;
                return null;
            }
            // An invalid Base64 payload makes FromBase64String throw FormatException rather than
            // return null.
            return Convert.FromBase64String(resp.Dados);
        }

        public byte[] ImprimirRecibo(string idDocumento, bool A5, bool comLogotipo, string tipoDocumento, int idVia)
        {
            string erro = "";
            // Text values are escaped and a null type is sent as empty; the booleans appear in the
            // query as True or False.
            return Imprime($"Imprimir/{Uri.EscapeDataString(idDocumento)}?tipoDoc={Uri.EscapeDataString(tipoDocumento ?? "")}&a5={A5}&logotipo={comLogotipo}&via={idVia}", ref erro);
        }

        public byte[] ImprimirDocumentos(string idDocumento, string tipoDocumento, bool A5, bool comLogotipo, string IBAN, string cnnIdent, int idVia, int copias, ref string erro)
        {
            return Imprime($"Imprimir/{Uri.EscapeDataString(idDocumento)}?tipoDoc={Uri.EscapeDataString(tipoDocumento ?? "")}&a5={A5}&logotipo={comLogotipo}&via={idVia}&iban={Uri.EscapeDataString(IBAN ?? "")}&copias={copias}", ref erro);
        }

        public List<DocumentosHistorico> GetDocumentosHistorico(ref string erro, DadosFiltro filtro)
        {
            // Sent as a POST with the filter as the body; a failed call gives an empty list and
            // the reason in erro.
            return Lista<DocumentosHistorico>("Historico", filtro, out erro);
        }

        /// <summary>
        /// Documentos do ano letivo (setembro a agosto)
        /// </summary>
        public List<DocumentosHistorico> GetListaDocumentosAgendas(ref string erro, int anoLetivo)
        {
            // anoLetivo is the year the period starts in, so the end date falls in anoLetivo + 1;
            // the search is on the document date.
            return GetDocumentosHistorico(ref erro, new DadosFiltro(null, new DateTime(anoLetivo, 9, 1), new DateTime(anoLetivo + 1, 8, 31), true, null, null, DadosFiltro.DataPesquisa.DataDoc));
        }

        /// <summary>
        /// Cria o documento; a resposta traz o id, o número e a data que o serviço lhe deu
        /// </summary>
        public APIResponse<Documento> CriaDocumento(Documento doc, string cnnIdent, string utilizador = "")
        {
            return new WsService(DadosAcesso, URL + "CriaDocumento").POST_DadosV1<Documento>(doc, true);
        }

        /// <summary>
        /// Recibo que liquida os documentos, cada um pelo seu ValorPagar (ou pelo total); null se falhar
        /// </summary>
        public Documento CriaRecibo(List<Documento> docs, string modoPagamento, string serie, string tipoDoc, out string erro, string obs, DateTime dataDoc, string utilizador, string serieAdiantamento)
        {
            // All arguments are packed into one anonymous request object, and docs is sent exactly
            // as the caller built it.
            var pedido = new { Documentos = docs, ModoPag = modoPagamento, Serie = serie, TipoDoc = tipoDoc, Obs = obs, DataDoc = dataDoc, Utilizador = utilizador, SerieAdiantamento = serieAdiantamento };
            var resp = new WsService(DadosAcesso, URL + "CriaRecibo").POST_DadosV1<Documento>(pedido, true);
            // On failure erro holds the service message and the result is null; on success erro is
            // empty.
            erro = resp.Success ? "" : resp.Message;
            return resp.Success ? resp.Dados : null;
        }

        public IEnumerable<ValorPendente> ValorPendente(List<string> idsDoc, bool soPendentes, out string erro)
        {
            // When soPendentes is true, entries whose Pendente is exactly 0 are dropped; when it
            // is false, the list is kept whole. Example: pending values 0, 12.5 and -3 keep 12.5
            // and -3.
            return Lista<ValorPendente>("ValorPendente", idsDoc, out erro).FindAll(x => !soPendentes || x.Pendente != 0);
        }

        /// <summary>
        /// Documentos por pagar, com as linhas, vencidos entre as datas (sem data, sem limite)
        /// </summary>
        public List<DocumentosPendentes> GetDocumentosPendentesParaMultas(DateTime? di, DateTime? df)
        {
            string erro;
            return Lista<DocumentosPendentes>($"PendentesMultas?de={Data(di)}&ate={Data(df)}", out erro);
        }

        public List<CodigosIVA> GetCodigosIVA(ref string erro)
        {
            return Lista<CodigosIVA>("CodigosIVA", out erro);
        }

        public List<TipoDocNatureza> GetNaturezaDocs(out string erro)
        {
            return Lista<TipoDocNatureza>("NaturezaDocs", out erro);
        }

        public List<ModosPagamento> GetModosPagamento(ref string erro, bool apenasAtivos)
        {
            return Lista<ModosPagamento>($"ModosPagamento?ativos={apenasAtivos}", out erro);
        }

        /// <summary>
        /// nif vazio: de todos os clientes
        /// </summary>
        public List<ExtratoDocumentosContaCorrente> GetExtratoDocumentosContaCorrente(string nif, DateTime di, DateTime df, out string erro, bool ignoraDetalhesLiq, bool soPendentes)
        {
            // A null nif is sent the same way as an empty one.
            return Lista<ExtratoDocumentosContaCorrente>($"ExtratoCC?nif={Uri.EscapeDataString(nif ?? "")}&de={Data(di)}&ate={Data(df)}&semLiq={ignoraDetalhesLiq}&soPendentes={soPendentes}", out erro);
        }

        public List<LinhaPendentes> GetLinhasPendentes(string nif, out string erro)
        {
            return Lista<LinhaPendentes>($"LinhasPendentes?nif={Uri.EscapeDataString(nif ?? "")}", out erro);
        }

        public List<LinhaPendentes> GetLinhasPendentes(out string erro)
        {
            return GetLinhasPendentes("", out erro);
        }

        public List<LinhaPendentes> GetLinhasDocumentos(DateTime di, DateTime df, out string erro)
        {
            return Lista<LinhaPendentes>($"LinhasDocumentos?de={Data(di)}&ate={Data(df)}", out erro);
        }

        public APIResponse<List<LinhaPendentes>> GetLinhasDocumentos(List<string> idsDoc)
        {
            // Posts the ids and returns the whole response, so the caller can see the status,
            // unlike the date overload, which returns only a list.
            return new WsService(DadosAcesso, URL + "LinhasDocumentos").POST_DadosV1<List<LinhaPendentes>>(idsDoc, false);
        }

        public List<LinhasLiq> GetLinhasRecibosSemValores(DateTime di, DateTime df, out string erro)
        {
            return Lista<LinhasLiq>($"LinhasRecibos?de={Data(di)}&ate={Data(df)}", out erro);
        }

        public List<LinhasLiquidacao> GetLinhasLiquidacoes(ref string erro)
        {
            return Lista<LinhasLiquidacao>("LinhasLiquidacoes", out erro);
        }
    }
}
