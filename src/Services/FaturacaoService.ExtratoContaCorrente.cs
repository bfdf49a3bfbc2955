/*
 * Builds customer current-account statements and fills in their notes. GetExtratoSAGE calls the
 * SAGE extract endpoint and groups the returned rows by customer. Each customer gets a header with
 * rounded debit, credit and balance totals, plus detail lines that carry a running balance and an
 * optional pending amount. AtualizaObservacoesExtratoContaCorrente sets each detail line's Obs
 * from lookups that are loaded once, before its loop. The two TentaTratarDocsRecibo methods use
 * the same web service call to link receipts to invoice-receipts. One copies IdUtilizador onto
 * receipts that lack it, and the other removes the linked receipts; both change the caller's list
 * in place.
 */
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Domain.SAGE;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.ExternalServices.WebServiceFaturacao.SAGE;
using Faturacao.Helpers;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Newtonsoft.Json;
using RestSharp;
using ServiceStack.Text;
using SisoDb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;


namespace Faturacao.Services
{
    /// <summary>
    /// Métodos do serviço de faturação
    /// Services/FaturacaoService.cs
    /// </summary>
    public partial class FaturacaoService
    {
        /// <summary>
        /// Consulta o extrato de saldo em SAGE
        /// </summary>
        /// <param name="acesso"></param>
        /// <param name="carregaValorPendente"></param>
        /// <returns></returns>
        private List<ContaCorrenteEstruturada> GetExtratoSAGE(DadosFiltro Filtro, AcessoServico acesso, bool carregaValorPendente)
        {
            List<ContaCorrenteEstruturada> lstRetorno = new List<ContaCorrenteEstruturada>();
            // Pushes the end date to 23:59:59 of the same day. Only the day is sent in the
            // request, but the changed DataFim stays on the caller's Filtro object.
            Filtro.DataFim = new DateTime(Filtro.DataFim.Year, Filtro.DataFim.Month, Filtro.DataFim.Day, 23, 59, 59);

            var host = new RestClient(acesso.WsUrl);

            var request = new RestRequest("api/Customer/extract", Method.GET);
            // SAGEHelper adds the authentication headers from the access data before any query
            // parameters are added.
            SAGEHelper.SetAuthHeader(acesso, request);


            // When IgnorarLstEntidades is false, one repeated "id" parameter is added for each
            // entity, and a null or empty list adds none. When it is true, a single id of "0" is
            // sent and the list is ignored.
            if (!Filtro.IgnorarLstEntidades)
            {
                if (Filtro.LstEntidades != null && Filtro.LstEntidades.Count > 0)
                {
                    foreach (var cliente in Filtro.LstEntidades) request.AddParameter("id", cliente);
                }
            }
            else
            {
                //ignoro os ids passados no filtro
                request.AddParameter("id", "0");
            }

            // Both dates go out as two-digit day, two-digit month and four-digit year separated by
            // dashes, so any time of day is dropped.
            request.AddParameter("startDate", Filtro.DataInicio.ToString("dd-MM-yyyy"));
            request.AddParameter("endDate", Filtro.DataFim.ToString("dd-MM-yyyy"));

            // RestSharp deserializes the response body into a list of Extrato rows, one per
            // document movement.
            IRestResponse<List<Extrato>> respResposta = host.Execute<List<Extrato>>(request);
            // A 404 and a null body give an empty list; any other non-OK status is a failed call.
            if (respResposta.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new List<ContaCorrenteEstruturada>();
            }
            else if (respResposta.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // The message carries the numeric status and RestSharp's ErrorMessage, or the raw
                // body when that is null.
                throw new Exception("Erro SAGE HTTP " + (int)respResposta.StatusCode + ": " + (respResposta.ErrorMessage ?? respResposta.Content));
            }
            else if (respResposta.Data == null)
            {
                return new List<ContaCorrenteEstruturada>();
            }


            //se pediu foi feita a chamada
            Dictionary<string, double> dcPendente = new Dictionary<string, double>();
            // Pending amounts are fetched in one call for every distinct customer in the response,
            // and only when the caller asks for them. They are keyed by document id, and a
            // duplicate id keeps the last value.
            if (respResposta.Data.Count > 0)
            {
                if (carregaValorPendente)
                {
                    ClientesService srvCli = new ClientesService(acesso);
                    HashSet<string> hIds = new HashSet<string>(respResposta.Data.Select(x => x.CustomerID.ToString()));
                    List<DocumentosPendentes> lstPendentes = srvCli.GetPendentesIdsCli(hIds);
                    foreach (DocumentosPendentes pendente in lstPendentes)
                    {
                        dcPendente[pendente.IdDoc] = pendente.Pendente;
                    }
                }
            }

            //se pediu só para uns documentos especificos
            HashSet<string> hIdDocs = null;
            // A null or empty LstIdsDoc means no document filter; otherwise only detail rows whose
            // built key is in this set are kept.
            if(Filtro.LstIdsDoc!=null && Filtro.LstIdsDoc.Count>0)
            {
                hIdDocs = new HashSet<string>(Filtro.LstIdsDoc);
            }

            // Distinct customer ids, in the order each first appears in the response; each one
            // produces exactly one ContaCorrenteEstruturada.
            List<int> lstIdsClientes = respResposta.Data.Select(x => x.CustomerID).Distinct().ToList();
            foreach (int id in lstIdsClientes)
            {
                List<Extrato> lstExtratos = respResposta.Data.FindAll(x => x.CustomerID == id);
                if (lstExtratos.Count == 0) continue;

                // Name and tax number for the header and for every detail line come from the
                // customer's first row.
                Extrato extrato = lstExtratos.FirstOrDefault();
                string PartyName = extrato.PartyName;
                string PartyFederalTaxID = extrato.PartyFederalTaxID;
                string CustomerID = extrato.CustomerID.ToString();

                // Header totals round each row to 2 decimals, sum the rows and round the sum
                // again. They cover all of the customer's rows, including rows the type or id
                // filters later skip, so the header can differ from the detail lines. Example:
                // debits 100 and 20 with credit 50 give debito 120, credito 50 and saldo 70.
                double debito = lstExtratos.Sum(x => Utils.Arredonda(x.DebitTotalAmount, 2));
                double credito = lstExtratos.Sum(x => Utils.Arredonda(x.CreditTotalAmount, 2));

                debito = Utils.Arredonda(debito, 2);
                credito = Utils.Arredonda(credito, 2);

                double saldo = Utils.Arredonda(debito - credito, 2);

                ContaCorrenteEstruturada linhaRetorno = new ContaCorrenteEstruturada();
                linhaRetorno.LinhaCabecalho.NifCliente = PartyFederalTaxID;
                linhaRetorno.LinhaCabecalho.Credito = credito;
                linhaRetorno.LinhaCabecalho.Debito = debito;
                linhaRetorno.LinhaCabecalho.Documento = "";
                linhaRetorno.LinhaCabecalho.NomeCliente = PartyName;
                linhaRetorno.LinhaCabecalho.Saldo = saldo;
                linhaRetorno.LinhaCabecalho.TipoDoc = "";
                linhaRetorno.LinhaCabecalho.Serie = "";
                linhaRetorno.LinhaCabecalho.IdDoc = "";
                linhaRetorno.LinhaCabecalho.Obs = "";
                linhaRetorno.LinhaCabecalho.CodEntidade = extrato.CustomerID.ToString();

                //saldo acumulado
                double saldoAcumulado = 0d;

                // Rows are handled in response order, and the running balance follows that order.
                // A filtered-out row hits continue before the balance update, so it does not move
                // the balance.
                foreach (Extrato dados in lstExtratos)
                {
                    ContaCorrente linhaDetalhe = new ContaCorrente();

                    // This key is used for both the LstIdsDoc filter and the pending lookup, so it
                    // must match the id format of those inputs.
                    string pkDocumento = SAGEHelper.GetDocumentoID(dados.TransDocument, dados.TransSerial, dados.TransDocNumber.ToString());

                    //filtra pelos tipos passados no filtro
                    if (Filtro.TiposDoc != null && Filtro.TiposDoc.Count > 0)
                    {
                        // The type filter compares against the raw TransDocument code.
                        if (!Filtro.TiposDoc.Contains(dados.TransDocument)) continue;
                    }


                    if (hIdDocs != null)
                    {
                        if (!hIdDocs.Contains(pkDocumento)) continue;
                    }



                    // Stays 0 when no pending entry exists, which is always the case when
                    // carregaValorPendente is false.
                    double valorPendente = 0;
                    if (dcPendente.ContainsKey(pkDocumento))
                    {
                        valorPendente = dcPendente[pkDocumento];
                    }

                    linhaDetalhe.NomeCliente = PartyName;
                    linhaDetalhe.Numero = dados.TransDocNumber;
                    linhaDetalhe.Serie = dados.TransSerial;
                    linhaDetalhe.Documento = SAGEHelper.GetDescricaoDocumento(dados.TransDocument, dados.TransSerial, dados.TransDocNumber.ToString());
                    linhaDetalhe.IdDoc = pkDocumento;
                    linhaDetalhe.TipoDoc = dados.TransDocument;
                    linhaDetalhe.DataDoc = dados.CreateDate;
                    linhaDetalhe.NifCliente = PartyFederalTaxID;
                    linhaDetalhe.Pendente = valorPendente;


                    // Running balance, with debits adding and credits subtracting. Example: rows
                    // with debit 100, then credit 30, then debit 20 give 100, 70 and 90. The sum
                    // is kept unrounded and only the stored value is rounded.
                    if (dados.DebitTotalAmount != 0) saldoAcumulado += dados.DebitTotalAmount;
                    if (dados.CreditTotalAmount != 0) saldoAcumulado -= dados.CreditTotalAmount;



                    // Detail debit and credit are copied unrounded, unlike the header totals.
                    linhaDetalhe.Debito = dados.DebitTotalAmount;
                    linhaDetalhe.Credito = dados.CreditTotalAmount;


                    linhaDetalhe.Saldo = Utils.Arredonda(saldoAcumulado, 2);
                    linhaDetalhe.Obs = "";

                    linhaRetorno.LinhasDetalhe.Add(linhaDetalhe);
                }

                // A customer whose rows were all filtered out is still added, with header totals
                // and an empty LinhasDetalhe.
                lstRetorno.Add(linhaRetorno);
            }

            return lstRetorno;
        }


        /// <summary>
        /// Atualiza as observações do extratos conta corrente
        /// com notas de crédito, pagamentos, etc
        /// </summary>
        /// <param name="dadosAcesso"></param>
        /// <param name="listaDocumentosCC"></param>
        public void AtualizaObservacoesExtratoContaCorrente(AcessoServico dadosAcesso, bool ignoraDetalhesLiq,
            List<ContaCorrenteEstruturada> listaDocumentosCC)
        {
            // An empty list returns at once; a null list throws here.
            if (listaDocumentosCC.Count == 0) return;

            string connString = InovarMais.Core.SQL.GetConnectionString(BdItem.Faturacao);
            DateTime dtAtual = DateTime.Now;

            //verifica a data mínima
            List<ContaCorrente> todasLinhas = listaDocumentosCC
            .SelectMany(x => x.LinhasDetalhe)
            .ToList();

            if (todasLinhas.Count == 0) return;

            // Min and Max skip null DataDoc values, but if every line has a null DataDoc, .Value
            // throws InvalidOperationException.
            DateTime dataMin = todasLinhas.Min(x => x.DataDoc).Value;
            DateTime dtDataMax = todasLinhas.Max(x => x.DataDoc).Value;

            //ids dos documentos
            List<string> ltIdsDocs = todasLinhas.Select(x => x.IdDoc).ToList();
            // Pending lines for sales documents are fetched in one call for every detail line id,
            // keyed by IdDoc.
            Dictionary<string, List<LinhaPendentes>> dcDocsPendentes = GetDcIdDocLinhasDocumento(dadosAcesso, ltIdsDocs);

            //obtem detalhes de recibos
            Dictionary<string, List<LinhasLiq>> dcRecibosDetalhes = new Dictionary<string, List<LinhasLiq>>();
            if (!ignoraDetalhesLiq)
            {
                //a data mínima tem que ser o mínimo entre o que foi enviado
                //e a maior data existente no extrato lá
                //para ir fazer o acerto dos registoa de liquidação
                DateTime dcDataMinConsultar = new DateTime(dtAtual.Year, dtAtual.Month, dtAtual.Day);
                if (dcDataMinConsultar < dtDataMax.Date) dcDataMinConsultar = dtDataMax.Date;

                // When ignoraDetalhesLiq is true, this stays empty and receipt lines keep their
                // existing Obs.
                dcRecibosDetalhes = GetDcIdLinhasRecibosSemValores(dataMin, dcDataMinConsultar, connString);
            }

            HashSet<string> tiposRecibos = dadosAcesso.GetTiposDocsRecibos();
            HashSet<string> tiposVendas = dadosAcesso.GetTiposDocsVendas();
            HashSet<string> tiposInternos = dadosAcesso.GetTiposDocInternos();


            // The per-tax-number lookup for internal documents is loaded only when at least one
            // line has an internal type.
            bool bTemLinhasComUtilizador = todasLinhas.Exists(x => tiposInternos.Contains(x.TipoDoc));
            Dictionary<string, List<LinhaPendentes>> dcLinhasPendentesDocInternos = new Dictionary<string, List<LinhaPendentes>>();
            if (bTemLinhasComUtilizador)
                dcLinhasPendentesDocInternos = GetDcNifLinhasPendendentes(connString);


            foreach (ContaCorrenteEstruturada linha in listaDocumentosCC)
            {
                foreach (ContaCorrente linhaCC in linha.LinhasDetalhe)
                {
                    //tratamento para movimentação manual via
                    //inovarManager
                    if (tiposInternos.Contains(linhaCC.TipoDoc))
                    {
                        if (dcLinhasPendentesDocInternos.ContainsKey(linhaCC.NifCliente))
                        {
                            List<LinhaPendentes> ltPendentes = dcLinhasPendentesDocInternos[linhaCC.NifCliente];
                            // Obs takes only the entries with this line's IdDoc, joined with "; ".
                            // ListaPen gets the whole list for the tax number.
                            List<string> colObs = ltPendentes.FindAll(x => x.IdDoc == linhaCC.IdDoc).Select(y => y.Descricao).ToList();
                            linhaCC.Obs = String.Join("; ", colObs);
                            linhaCC.ListaPen = ltPendentes;
                        }
                    }
                    else if (tiposVendas.Contains(linhaCC.TipoDoc))
                    {
                        if (dcDocsPendentes.ContainsKey(linhaCC.IdDoc))
                        {
                            List<LinhaPendentes> ltPendentes = dcDocsPendentes[linhaCC.IdDoc];
                            List<string> colObs = ltPendentes.FindAll(x => x.IdDoc == linhaCC.IdDoc).Select(y => y.Descricao).ToList();
                            // Sales notes are joined with line breaks instead of "; ".
                            linhaCC.Obs = String.Join(Environment.NewLine, colObs);
                            linhaCC.ListaPen = ltPendentes;
                        }
                    }
                    else if (tiposRecibos.Contains(linhaCC.TipoDoc))
                    {
                        if (dcRecibosDetalhes.ContainsKey(linhaCC.IdDoc))
                        {
                            List<LinhasLiq> ltPendentes = dcRecibosDetalhes[linhaCC.IdDoc];
                            StringBuilder sbObs = new StringBuilder();

                            foreach (LinhasLiq linhaLiq in ltPendentes)
                            {
                                string tipoDocOrig = linhaLiq.TipoDocOrig;
                                string serieOrig = linhaLiq.SerieOrig;
                                int numero = linhaLiq.NumDocOrig;

                                // Each settled origin document adds one line in the form "type
                                // series\number". AppendLine leaves a trailing newline, and
                                // ListaPen is not set for receipts.
                                sbObs.AppendLine($"{tipoDocOrig} {serieOrig}\\{numero}");
                            }

                            linhaCC.Obs = sbObs.ToString();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Tenta tratar documentos internos recibos que não têm utilizador
        /// ligado mas da série das fatura-recibo da qual poderá obter a informação
        ///
        /// </summary>
        /// <param name="listaDocumentos"></param>
        /// <param name="dadosAcesso"></param>
        public void TentaTratarDocsReciboSemUtilizador(List<ExtratoDocumentosContaCorrente> listaDocumentos,
            AcessoServico dadosAcesso)
        {
            List<TipoDoc> ltCons = new List<TipoDoc>
            {
                TipoDoc.FaturaAdiantamento, TipoDoc.FaturaRecibo, TipoDoc.Recibo
            };
            List<ConfigTipoDoc> lstTipos = dadosAcesso.TipoDocs.FindAll(x => ltCons.Contains(x.TipoIdent));

            HashSet<string> lstTiposFR = dadosAcesso.GetTiposDocsFaturasRecibo();
            // Returns without changes when no invoice-receipt types or no receipt types are
            // configured.
            if (lstTiposFR.Count == 0) return;

            HashSet<string> lstTiposRecibo = dadosAcesso.GetTiposDocsRecibos();
            if (lstTiposRecibo.Count == 0) return;


            //filtra só os recibos que não têm utilizadors
            List<ExtratoDocumentosContaCorrente> lstRecibos = listaDocumentos.FindAll(x =>
             lstTiposRecibo.Contains(x.TipoDoc) && string.IsNullOrEmpty(x.IdUtilizador));

            if (lstRecibos.Count == 0) return;

            //documentos onde procurar o IdUtilizador
            List<ExtratoDocumentosContaCorrente> lstDocsAConsultar = listaDocumentos.FindAll(x =>
             lstTiposFR.Contains(x.TipoDoc) && !string.IsNullOrEmpty(x.IdUtilizador));

            if (lstDocsAConsultar.Count == 0) return;


            Dictionary<string, ExtratoDocumentosContaCorrente> dcDocsFaturasRecibos = new Dictionary<string, ExtratoDocumentosContaCorrente>();
            //tenta aceder retirar o registo pai
            foreach (ExtratoDocumentosContaCorrente faturaRecibos in lstDocsAConsultar)
            {
                // Invoice-receipts are indexed by IdDoc; a duplicate IdDoc keeps the last entry.
                dcDocsFaturasRecibos[faturaRecibos.IdDoc] = faturaRecibos;
            }

            //tenta obter as associações de documentos para o utilizador
            WsFaturacaoDocumentosV3 wsDocumentos = new WsFaturacaoDocumentosV3(dadosAcesso);
            string auxErro = "";
            List<string> lstInternos = dcDocsFaturasRecibos.Keys.ToList();
            // A single web service call returns the settlement records for all source
            // invoice-receipts at once.
            List<DocumentoRecibo> ltDocumentosRecibos = wsDocumentos.GetLiquidacoesDocumento(ref auxErro,
                lstInternos);


            Dictionary<string, string> dcLigacoesDocExternoDocInternos = new Dictionary<string, string>();
            foreach (DocumentoRecibo recibo in ltDocumentosRecibos)
            {
                foreach (LinhasLiquidacao linhaLiq in recibo.LinhaRecibo)
                {
                    // Maps a receipt id to the document it settles. If one receipt has several
                    // settlement lines, the last one wins.
                    dcLigacoesDocExternoDocInternos[linhaLiq.IdRecibo] = linhaLiq.IdDoc;
                }
            }

            foreach (ExtratoDocumentosContaCorrente recibo in lstRecibos)
            {
                // Both lookups must succeed: the receipt has to be linked, and the linked document
                // has to be an invoice-receipt in this list. Otherwise the receipt is left
                // unchanged.
                if (!dcLigacoesDocExternoDocInternos.ContainsKey(recibo.IdDoc)) continue;
                string idDoc = dcLigacoesDocExternoDocInternos[recibo.IdDoc];
                if (!dcDocsFaturasRecibos.ContainsKey(idDoc)) continue;


                ExtratoDocumentosContaCorrente docsFaturaRecibos = dcDocsFaturasRecibos[idDoc];
                // The receipt object in the caller's list is changed directly.
                recibo.IdUtilizador = docsFaturaRecibos.IdUtilizador;
            }
        }

        /// <summary>
        /// Retira dos resultados o que está relacionado com faturas recibo
        /// e que foi convertido internamente
        /// </summary>
        /// <param name="listaDocumentos"></param>
        /// <param name="dadosAcesso"></param>
        public void TentaTratarDocsReciboFaturasRecibos(List<ExtratoDocumentosContaCorrente> listaDocumentos,
            AcessoServico dadosAcesso)
        {
            List<TipoDoc> ltCons = new List<TipoDoc>
            {
                TipoDoc.FaturaAdiantamento, TipoDoc.FaturaRecibo, TipoDoc.Recibo
            };
            List<ConfigTipoDoc> lstTipos = dadosAcesso.TipoDocs.FindAll(x => ltCons.Contains(x.TipoIdent));

            HashSet<string> lstTiposFR = dadosAcesso.GetTiposDocsFaturasRecibo();
            if (lstTiposFR.Count == 0) return;

            HashSet<string> lstTiposRecibo = dadosAcesso.GetTiposDocsRecibos();
            if (lstTiposRecibo.Count == 0) return;


            //filtra os recibos
            List<ExtratoDocumentosContaCorrente> lstRecibos = listaDocumentos.FindAll(x =>
             lstTiposRecibo.Contains(x.TipoDoc));

            if (lstRecibos.Count == 0) return;

            //faturas recibo a consultar
            List<ExtratoDocumentosContaCorrente> lstDocsAConsultar = listaDocumentos.FindAll(x =>
             lstTiposFR.Contains(x.TipoDoc));

            if (lstDocsAConsultar.Count == 0) return;


            Dictionary<string, ExtratoDocumentosContaCorrente> dcDocsFaturasRecibos = new Dictionary<string, ExtratoDocumentosContaCorrente>();
            //tenta aceder retirar o registo pai
            foreach (ExtratoDocumentosContaCorrente faturaRecibos in lstDocsAConsultar)
            {
                dcDocsFaturasRecibos[faturaRecibos.IdDoc] = faturaRecibos;
            }

            //tenta obter as associações de documentos
            WsFaturacaoDocumentosV3 wsDocumentos = new WsFaturacaoDocumentosV3(dadosAcesso);
            string auxErro = "";
            List<string> lstInternos = dcDocsFaturasRecibos.Keys.ToList();
            // Same settlement lookup as in TentaTratarDocsReciboSemUtilizador, built from the same
            // kind of IdDoc-keyed index.
            List<DocumentoRecibo> ltDocumentosRecibos = wsDocumentos.GetLiquidacoesDocumento(ref auxErro,
                lstInternos);


            Dictionary<string, string> dcLigacoesDocExternoDocInternos = new Dictionary<string, string>();
            foreach (DocumentoRecibo recibo in ltDocumentosRecibos)
            {
                foreach (LinhasLiquidacao linhaLiq in recibo.LinhaRecibo)
                {
                    dcLigacoesDocExternoDocInternos[linhaLiq.IdRecibo] = linhaLiq.IdDoc;
                }
            }

            HashSet<string> hDocsRetirar = new HashSet<string>();
            // A receipt is marked for removal when it settles an invoice-receipt that is itself
            // present in the list.
            foreach (ExtratoDocumentosContaCorrente recibo in lstRecibos)
            {
                if (!dcLigacoesDocExternoDocInternos.ContainsKey(recibo.IdDoc)) continue;
                string idDoc = dcLigacoesDocExternoDocInternos[recibo.IdDoc];
                if (!dcDocsFaturasRecibos.ContainsKey(idDoc)) continue;


                ExtratoDocumentosContaCorrente docsFaturaRecibos = dcDocsFaturasRecibos[idDoc];
                hDocsRetirar.Add(recibo.IdDoc);

            }

            if(hDocsRetirar.Count>0)
            {
                // RemoveAll matches on IdDoc alone, so every entry sharing a marked id is removed,
                // not only the receipt entry.
                listaDocumentos.RemoveAll(x => hDocsRetirar.Contains(x.IdDoc));
            }
        }


    }
}
