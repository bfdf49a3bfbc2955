/*
 * Builds a receipts report and several lookup dictionaries from the billing web service. Each
 * method that takes CnnIdent reads access record 1, wraps it in a WsFaturacaoDocumentosV2 client,
 * calls one endpoint and reshapes the reply into a list or a dictionary keyed by document id or
 * NIF. GetMapaRecebimentosModoPagamento keeps the receipt-type statement lines in a date range and
 * attaches to each the user found for it in the emission logs. It then sets the sign of each total
 * by the variant detected from the NIF, and either sums rows per payment mode, NIF, day and user
 * or emits one row per document. The email-log methods count sends and gather error texts per
 * document id.
 */
using Faturacao.API.V1;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.Helpers;
using Faturacao.Logs;
using Faturacao.Logs.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {
        /// <summary>
        /// Builds the receipts map for DataInicial to DataFinal, compared by calendar day.
        /// IdUtilizador "0" keeps every user, and any other value keeps only documents whose logged
        /// issuer equals it, so "" selects documents with no logged issuer. With AgruparDocumentos
        /// each (payment mode, NIF, day, user) group becomes one summed row; otherwise every
        /// document becomes its own row, still emitted group by group. A null statement reply
        /// yields an empty list.
        /// </summary>
        public List<ExtratoDocumentosContaCorrente> GetMapaRecebimentosModoPagamento(string CnnIdent, DateTime DataInicial, DateTime DataFinal, string IdUtilizador, bool AgruparDocumentos)
        {
            List<ExtratoDocumentosContaCorrente> LstRecebimentos = new List<ExtratoDocumentosContaCorrente>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            // When no access record exists, a default AcessoServico built from zero, empty strings
            // and false flags is used so the client can still be built.
            AcessoServico objServ = objAcessos.Get(1);
            if (objServ == null) objServ = new AcessoServico(0, "", "", "", false, false);

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";

            // Document types counted as receipts; only statement lines whose type code is
            // configured for one of these pass the filter below.
            List<TipoDoc> ltCons = new List<TipoDoc>()
            {
                TipoDoc.FaturaAdiantamento,
                TipoDoc.FaturaRecibo,
                TipoDoc.Recibo,
                TipoDoc.PagamentoCliente,
                TipoDoc.Adiantamento,
            };

            // Access configurations whose TipoIdent is in ltCons; their CodTipoDoc codes become
            // docsRecebimentos.
            var lstConfigsRecebimentos = objServ.TipoDocs.FindAll(x => ltCons.Contains(x.TipoIdent));

            // Advance-payment type codes, used only to decide whether pending emissions must also
            // be read.
            var lstTiposRAD = objServ.GetTiposDocs(new List<TipoDoc>() { TipoDoc.Adiantamento });

            // Client-payment type codes, whose totals are forced non-positive under SIGE.
            var docRecibo = objServ.GetTiposDocs(new List<TipoDoc>() { TipoDoc.PagamentoCliente });

            // Invoice-receipt type codes, whose totals are negated when not under SIGE.
            var tipDocFaturas = objServ.GetTiposDocsFaturasRecibo();

            List<string> docsRecebimentos = lstConfigsRecebimentos.Select(x => x.CodTipoDoc).ToList();

            //obter lista de recebimentos
            var response = ws.GetExtratoDocumentosContaCorrente("", DataInicial, DataFinal, out Error,true, false);
            if (response != null)
            {
                // Sorted by date and then payment mode, and the grouping loop emits each group
                // when it meets its first member, so this order fixes the order of the output
                // rows.
                response = response.OrderBy(x => x.DataDoc).ThenBy(y => y.ModoPag).ToList();

                // Both sides are cut to the day, so a document timed 18:00 on the final day is
                // kept even when DataFinal is at midnight.
                response = response.FindAll(x => x.DataDoc.Date >= DataInicial.Date && x.DataDoc.Date <= DataFinal.Date && docsRecebimentos.Contains(x.TipoDoc));

                response = response.FindAll(x => !x.Anulado);

                // Holds payment-mode code to description, and later also each grouping key mapped
                // to itself to mark it as done, so one dictionary serves both uses.
                Dictionary<string, string> dicModosPag = new Dictionary<string, string>();


                //obter descrição dos modos de pagamento para na listagem card mostrar a descrição proveniente da MapaRecebimentos no iNOVAR e não o código.
                var lstModos = ws.GetModosPagamento(ref Error, true);
                foreach (var item in lstModos)
                {
                    if (!dicModosPag.ContainsKey(item.CodMov))
                        dicModosPag.Add(item.CodMov, item.Desc);
                }


                //verificar se existem documentos de adiantamento; nesse caso obter também as emissões pendentes.
                bool ExistemClientesPorResponsavelEducativo = false;
                // True only when advance types are configured and at least one remaining document
                // has such a type; only then are pending emissions read.
                if (lstTiposRAD.Count > 0)
                    ExistemClientesPorResponsavelEducativo = response.Exists(x => lstTiposRAD.Contains(x.TipoDoc));

                List<EmissaoPendente> lstEmissoesPendentes = new List<EmissaoPendente>();
                // The whole emission log is read on every call.
                IEnumerable<EmissaoFaturaRecibo> EmissoesLogs = new LogsService().ReadAll();
                List<EmissaoFaturaRecibo> lstEmissoes = EmissoesLogs.ToList();
                if (ExistemClientesPorResponsavelEducativo)
                    lstEmissoesPendentes = new LogsService().GetEmissaoPendentes().ToList();

                //Criar dicionario de logs de emissão
                Dictionary<string, string> dicIDDocIDUser = new Dictionary<string, string>();
                // The first log entry per IDDoc wins, and a null or empty IDUser is stored as ""
                // so lookups never give null. Logs are loaded before pending emissions, so a
                // document found in both keeps the user from the log.
                foreach (var item in lstEmissoes)
                {
                    if (string.IsNullOrEmpty(item.IDUser))
                        item.IDUser = "";

                    if (!dicIDDocIDUser.ContainsKey(item.IDDoc))
                        dicIDDocIDUser.Add(item.IDDoc, item.IDUser);
                }
                foreach (var item in lstEmissoesPendentes)
                {
                    if (string.IsNullOrEmpty(item.IDUser))
                        item.IDUser = "";

                    if (!dicIDDocIDUser.ContainsKey(item.IDDoc))
                        dicIDDocIDUser.Add(item.IDDoc, item.IDUser);
                }

                var TiposRecibos = objServ.GetTiposDocsRecibos();

                // The variant flags depend only on the NIF of the access record and steer the sign
                // rules below.
                bool IsInovarSIGE = UsaInovarSIGE(objServ.Nif);

                bool IsInovarSAGE = UsaInovar_SAGE(objServ.Nif);

                foreach (ExtratoDocumentosContaCorrente item in response)
                {
                    // Rounded to two decimals before any sign change.
                    item.Total = Utils.Arredonda(item.Total, 2);

                    // A document with no emission entry gets "" as its user.
                    string idUser = "";
                    if (dicIDDocIDUser.ContainsKey(item.IdDoc))
                        idUser = dicIDDocIDUser[item.IdDoc];

                    item.IdUtilizador = idUser;

                    // The sign rules run in this order and SAGE's absolute value comes last, so
                    // with SAGE every total ends non-negative. Without SIGE or SAGE the output
                    // step negates again. An invoice-receipt of 50 becomes -50 here and 50 in the
                    // output, while a receipt, which the service gives as a credit of -30, is
                    // output as 30.
                    if (tipDocFaturas.Contains(item.TipoDoc) && !IsInovarSIGE)
                    {
                        item.Total = -item.Total;
                    }

                    // Under SIGE a client payment of 30 becomes -30, while -30 stays as it is.
                    if (IsInovarSIGE && docRecibo.Contains(item.TipoDoc))
                    {
                        if (item.Total > 0)
                            item.Total = -item.Total;
                    }

                    if (IsInovarSAGE)
                    {
                        item.Total = Math.Abs(item.Total);
                    }
                }

                // Apenas para tratar docs antigos Historico de Docs resposta Recebimentos por isso pode ser necessário verificar para outros Clientes e os docs antigos no servidor!
                if (IsInovarSIGE)
                {
                    TentaTratarDocsReciboSemUtilizador(response, objServ);
                }
                else if (objServ.Nif == FaturacaoService.NIFBralaTor)
                {
                    TentaTratarDocsReciboFaturasRecibos(response, objServ);
                }

                // Filtering happens after sign handling and before grouping, so groups only ever
                // hold documents of the chosen user.
                if (IdUtilizador != "0")
                {
                    response = response.FindAll(x => x.IdUtilizador == IdUtilizador);
                }

                Dictionary<string, string> dicWork = new Dictionary<string, string>();
                foreach (ExtratoDocumentosContaCorrente Doc in response)
                {
                    string idUserLinha = Doc.IdUtilizador;
                    // The key joins mode, NIF, day and user, e.g. mode "NU", NIF "123" and user
                    // "7" give "NU#123#<day>#7". Only the first document of a group finds the key
                    // absent; later members are skipped, so each group is emitted once.
                    string key = Doc.ModoPag + "#" + Doc.Nif + "#" + Doc.DataDoc.Date + "#" + idUserLinha;
                    if (!dicModosPag.ContainsKey(key))
                    {
                        dicModosPag.Add(key, key);
                        // Gathers every document that shares the four values, Doc included, by
                        // scanning the whole filtered list again.
                        List<ExtratoDocumentosContaCorrente> lstDocs = response.FindAll(x => x.Nif == Doc.Nif && x.ModoPag == Doc.ModoPag && x.DataDoc.Date == Doc.DataDoc.Date && x.IdUtilizador == idUserLinha);

                        if (lstDocs.Count == 0)
                            continue;

                        if (AgruparDocumentos)
                        {
                            // The grouped row takes its identity fields (number, series, IdDoc,
                            // client) from the first document of the group and only the total from
                            // the whole group.
                            ExtratoDocumentosContaCorrente obj = new ExtratoDocumentosContaCorrente();
                            obj.DataDoc = Doc.DataDoc.Date;
                            obj.DataLiq = Doc.DataLiq;
                            obj.DataVenc = Doc.DataVenc;
                            obj.Documento = Doc.Documento;
                            obj.Filial = Doc.Filial;
                            obj.IdDoc = Doc.IdDoc;
                            obj.ModoPag = Doc.ModoPag;
                            // A known mode code is replaced by its description, an unknown code is
                            // kept as it is, and an empty one becomes a fixed label.
                            if (dicModosPag.ContainsKey(Doc.ModoPag)) obj.ModoPag = dicModosPag[Doc.ModoPag];
                            if (obj.ModoPag == "") obj.ModoPag = "Recebimento sem modo definido";
                            obj.Nif = Doc.Nif;
                            obj.NomeCliente = Doc.NomeCliente;
                            obj.Numero = Doc.Numero;
                            obj.Pendente = 0;
                            obj.Serie = Doc.Serie;
                            obj.TipoDoc = Doc.TipoDoc;
                            // Sum of the already signed member totals. Without SIGE or SAGE,
                            // invoice-receipts of 50 and 20 were turned into -50 and -20, so they
                            // sum to -70 and the negation below outputs 70.
                            obj.Total = Utils.Arredonda(lstDocs.Sum(x => x.Total), 2);
                            // SAGE totals are already absolute and SIGE totals keep the sign set
                            // above, so only the remaining case is negated.
                            if (IsInovarSAGE)
                            {

                            }
                            else if(!IsInovarSIGE)
                            {
                                obj.Total = obj.Total * -1;
                            } 
                            obj.ValorDesconto = 0;
                            obj.IdUtilizador = idUserLinha;

                            LstRecebimentos.Add(obj);
                        }
                        else
                        {
                            // One output row per document of the group, in the order of the sorted
                            // list.
                            foreach (var item in lstDocs)
                            {
                                ExtratoDocumentosContaCorrente obj = new ExtratoDocumentosContaCorrente();
                                obj.DataDoc = item.DataDoc.Date;
                                obj.DataLiq = item.DataLiq;
                                obj.DataVenc = item.DataVenc;
                                obj.Documento = item.Documento;
                                obj.Filial = item.Filial;
                                obj.IdDoc = item.IdDoc;
                                obj.ModoPag = item.ModoPag;
                                // Same mode translation and empty-mode label as for grouped rows.
                                if (dicModosPag.ContainsKey(item.ModoPag)) obj.ModoPag = dicModosPag[item.ModoPag];
                                if (obj.ModoPag == "") obj.ModoPag = "Recebimento sem modo definido";
                                obj.Nif = item.Nif;
                                obj.NomeCliente = item.NomeCliente;
                                obj.Numero = item.Numero;
                                obj.Pendente = 0;
                                obj.Serie = item.Serie;
                                obj.TipoDoc = item.TipoDoc;
                                obj.Total = Utils.Arredonda(item.Total, 2);

                                // Same variant sign rule as for grouped rows, applied to the
                                // single total.
                                if (IsInovarSAGE)
                                {

                                }
                                else if (!IsInovarSIGE)
                                {
                                    obj.Total = obj.Total * -1;
                                }

                                obj.ValorDesconto = 0;
                                obj.IdUtilizador = idUserLinha;
                                LstRecebimentos.Add(obj);
                            }
                        }
                    }
                }
            }

            return LstRecebimentos;
        }

        /// <summary>
        /// Pending lines of one NIF keyed by document id, with the descriptions of the same
        /// document joined by "; ", e.g. lines "A" and "B" give "A; B". A null reply gives an empty
        /// dictionary.
        /// </summary>
        public Dictionary<string, string> GetDcIdDocDescricaoLinhasPendendentes(string CnnIdent, string Nif)
        {
            Dictionary<string, string> dicIdDoc = new Dictionary<string, string>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            if (objServ == null) objServ = new AcessoServico(0, "", "", "", false, false);

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";

            var response = ws.GetLinhasPendentes(Nif, out Error);
            if (response == null)
                return dicIdDoc;
            else
            {
                foreach (LinhaPendentes item in response)
                {
                    if (!dicIdDoc.ContainsKey(item.IdDoc))
                        dicIdDoc.Add(item.IdDoc, item.Descricao);
                    else
                        dicIdDoc[item.IdDoc] += "; " + item.Descricao;
                }

                return dicIdDoc;

            }
        }

        /// <summary>
        /// Pending lines of all clients grouped by NIF, each list kept in reply order.
        /// </summary>
        public Dictionary<string, List<LinhaPendentes>> GetDcNifLinhasPendendentes(string CnnIdent)
        {
            Dictionary<string, List<LinhaPendentes>> dic = new Dictionary<string, List<LinhaPendentes>>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            if (objServ == null) objServ = new AcessoServico(0, "", "", "", false, false);

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";

            var response = ws.GetLinhasPendentes(out Error);
            if (response == null)
                return dic;
            else
            {
                foreach (LinhaPendentes item in response)
                {
                    if (!dic.ContainsKey(item.NIF))
                        dic.Add(item.NIF, new List<LinhaPendentes>());

                    dic[item.NIF].Add(item);
                }

                return dic;

            }
        }

        /// <summary>
        /// Statement lines of receipts with no values in the date range, grouped by their id.
        /// ToDictionary throws ArgumentNullException if any id is null.
        /// </summary>
        public Dictionary<string, List<LinhasLiq>> GetDcIdLinhasRecibosSemValores(DateTime DataInicio, DateTime DataFim, string CnnIdent)
        {
            Dictionary<string, List<LinhasLiq>> dic = new Dictionary<string, List<LinhasLiq>>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            if (objServ == null) objServ = new AcessoServico(0, "", "", "", false, false);

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";

            var response = ws.GetLinhasRecibosSemValores(DataInicio, DataFim, out Error);
            if (response == null)
                return dic;
            else
            {
                dic = response.GroupBy(x => x.id).ToDictionary(x => x.Key, x => x.ToList());
                return dic;
            }
        }

        /// <summary>
        /// Document lines of the date range grouped by IdDoc in reply order. A null reply gives an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, List<LinhaPendentes>> GetDcIdDocLinhasDocumento(DateTime DataInicio, DateTime DataFim, string CnnIdent)
        {
            var dic = new Dictionary<string, List<LinhaPendentes>>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            if (objServ == null) objServ = new AcessoServico(0, "", "", "", false, false);

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";

            var response = ws.GetLinhasDocumentos(DataInicio, DataFim, out Error);
            if (response == null)
                return dic;
            else
            {
                foreach (LinhaPendentes item in response)
                {
                    if (!dic.ContainsKey(item.IdDoc))
                        dic.Add(item.IdDoc, new List<LinhaPendentes>());

                    dic[item.IdDoc].Add(item);
                }

                return dic;

            }
        }

        /// <summary>
        /// Takes the access data directly instead of a connection identifier. An empty id list
        /// returns at once without building a client. Ids are sent in lists built by
        /// Utils.GetSplittedList with 1000 passed as the size; a reply with null Dados is skipped,
        /// so the result holds only the lists that answered. Lines of one document from several
        /// replies end up in the same list.
        /// </summary>
        public Dictionary<string, List<LinhaPendentes>> GetDcIdDocLinhasDocumento(AcessoServico DadosAcesso, List<string> LstIdsDoc)
        {
            var dic = new Dictionary<string, List<LinhaPendentes>>();

            if (LstIdsDoc.Count == 0) return dic;

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(DadosAcesso);

            var splittedLst = Utils.GetSplittedList(LstIdsDoc, 1000);
            foreach (var lst in splittedLst)
            {
                var response = ws.GetLinhasDocumentos(lst);
                if (response.Dados == null)
                    continue;
                foreach (LinhaPendentes item in response.Dados)
                {
                    if (!dic.ContainsKey(item.IdDoc))
                        dic.Add(item.IdDoc, new List<LinhaPendentes>());

                    dic[item.IdDoc].Add(item);
                }
            }

            return dic;
        }

        /// <summary>
        /// Same pending-lines query as GetDcNifLinhasPendendentes, but grouped by document id
        /// instead of NIF.
        /// </summary>
        public Dictionary<string, List<LinhaPendentes>> GetDcIdDocLinhasPendendentes(string CnnIdent)
        {
            Dictionary<string, List<LinhaPendentes>> dic = new Dictionary<string, List<LinhaPendentes>>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            if (objServ == null) objServ = new AcessoServico(0, "", "", "", false, false);

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";

            var response = ws.GetLinhasPendentes(out Error);
            if (response == null)
                return dic;
            else
            {
                foreach (LinhaPendentes item in response)
                {
                    if (!dic.ContainsKey(item.IdDoc))
                        dic.Add(item.IdDoc, new List<LinhaPendentes>());

                    dic[item.IdDoc].Add(item);
                }

                return dic;

            }
        }

        /// <summary>
        /// Returns documents of the school year, as listed by the service, that are not linked to
        /// any agenda, sorted by last update from oldest to newest.
        /// </summary>
        public List<DocumentosHistorico> GetDocsPrimaveraNaoPresentesAgenda(string CnnIdent, int AnoLetivo, string NIFEscola)
        {
            List<DocumentosHistorico> lst = new List<DocumentosHistorico>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            if (objServ == null) objServ = new AcessoServico(0, "", "", "", false, false);

            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";

            //flags para filtrar documentos que não estejam na agenda
            var response = ws.GetListaDocumentosAgendas(ref Error, AnoLetivo);

            #region obter documentos da agenda

            AgendaService ag = new AgendaService();
            // Agendas of the year with a positive ID.
            var AgendasAnoLetivo = ag.GetAgendasAnoLetivo(AnoLetivo).FindAll(x => x.ID > 0);

            // External document id mapped to agenda id, built only from invoices and
            // invoice-receipts; the first agenda seen per document is kept.
            Dictionary<string, int> dicDocs = new Dictionary<string, int>();

            //obter tipos de documento a tratar (Fatura e FaturaRecibo)
            var docs = objServ.GetTiposDocs(new List<TipoDoc>() { TipoDoc.Fatura, TipoDoc.FaturaRecibo });

            //obter documentos de venda associados a uma agenda
            DocumentosVendaService doc = new DocumentosVendaService();
            var lstDocs = doc.GetDocumentosAgenda();
            foreach (var items in lstDocs)
            {
                if (!docs.Contains(items.TipoDoc))
                    continue;
                if (!dicDocs.ContainsKey(items.ExternalIDdoc))
                    dicDocs.Add(items.ExternalIDdoc, items.IdAgenda);
            }
            #endregion

            foreach (var item in response)
            {
                // A document with no NIF gets its Entidade in that field; this changes the item
                // that is returned.
                if (string.IsNullOrEmpty(item.NIF)) item.NIF = item.Entidade;

                // Service documents whose id is absent from the agenda map are the ones returned.
                if (!dicDocs.ContainsKey(item.Iddoc))
                {
                    lst.Add(item);
                }
            }

            lst = lst.OrderBy(x => x.DataUltimaActualizacao).ToList();

            return lst;
        }

        /// <summary>
        /// Settlement lines grouped by document id in reply order. Unlike the other lookups, there
        /// is no default access record here when none is found.
        /// </summary>
        public Dictionary<string, List<LinhasLiquidacao>> GetDcIdDocLinhasLiquidacao(string CnnIdent)
        {
            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";
            var response = ws.GetLinhasLiquidacoes(ref Error);

            Dictionary<string, List<LinhasLiquidacao>> dic = new Dictionary<string, List<LinhasLiquidacao>>();
            foreach (LinhasLiquidacao item in response)
            {
                if (!dic.ContainsKey(item.IdDoc)) dic.Add(item.IdDoc, new List<LinhasLiquidacao>());
                dic[item.IdDoc].Add(item);
            }

            return dic;
        }

        /// <summary>
        /// Historical documents matching Filtro, keyed by document id; the first entry per id is
        /// kept and later duplicates are dropped.
        /// </summary>
        public Dictionary<string, DocumentosHistorico> GetDicIdDocDocumentosHistorico(string CnnIdent, DadosFiltro Filtro)
        {
            Dictionary<string, DocumentosHistorico> dic = new Dictionary<string, DocumentosHistorico>();

            //primeiro obter dados de acesso para o serviço
            Faturacao.API.V1.AcessoAoServico objAcessos = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            AcessoServico objServ = objAcessos.Get(1);
            WsFaturacaoDocumentosV2 ws = new WsFaturacaoDocumentosV2(objServ);

            string Error = "";
            var response = ws.GetDocumentosHistorico(ref Error, Filtro);

            foreach (var item in response)
            {
                if (!dic.ContainsKey(item.Iddoc))
                    dic.Add(item.Iddoc, item);
            }

            return dic;
        }

        /// <summary>
        /// Reads every email log entry and hands the list to the overload below.
        /// </summary>
        public Dictionary<string, DetalhesEnvioDocEmail> GetDicIdDocDetalhesEnvioEmail()
        {
            //obter logs de email
            LogsService logs = new LogsService();
            var logsEmail = logs.ReadAllEnvioDeEmail();
            return GetDicIdDocDetalhesEnvioEmail(logsEmail.ToList());
        }

        /// <summary>
        /// Per document id, NumEnvios counts the log entries that list it, starting at 1, and Erros
        /// gathers the non-empty error text of each such entry. One failed email listing three
        /// documents adds its error to all three. Entries with no document list and documents with
        /// an empty id are skipped, and a document listed twice in one entry is counted twice.
        /// </summary>
        public Dictionary<string, DetalhesEnvioDocEmail> GetDicIdDocDetalhesEnvioEmail(List<EnvioDeEmail> lst)
        {
            Dictionary<string, DetalhesEnvioDocEmail> dicEmail = new Dictionary<string, DetalhesEnvioDocEmail>();
            foreach (var item in lst)
            {
                if (item.Documentos == null) continue;
                foreach (var items in item.Documentos)
                {
                    if (string.IsNullOrEmpty(items.IDDoc)) continue;

                    if (!dicEmail.ContainsKey(items.IDDoc))
                    {
                        DetalhesEnvioDocEmail obj = new DetalhesEnvioDocEmail(items.IDDoc, 1, new List<string>());
                        if (!string.IsNullOrEmpty(item.Erro)) obj.Erros.Add(item.Erro);
                        dicEmail.Add(items.IDDoc, obj);
                    }
                    else
                    {
                        DetalhesEnvioDocEmail obj = dicEmail[items.IDDoc];
                        obj.NumEnvios++;

                        if (!string.IsNullOrEmpty(item.Erro)) obj.Erros.Add(item.Erro);
                    }
                }
            }

            return dicEmail;
        }
    }
}
