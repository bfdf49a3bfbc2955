/*
 * Copies billing documents from an external web service into local tables, linking each one to a
 * payment agenda that is read once through AgendasDePagamentos and kept on the instance.
 * MigrarTudo runs sales documents, then pending current-account documents, then settlements. Each
 * migrator builds a set of external IDs already stored and skips those, asks the database per
 * document as a second check, enriches new records from historical data where it is found, saves
 * them under the UserLOG name, and returns report lines. The report is one summary line, one line
 * per created record, and a trailing blank line. The shared ID dictionary lets invoice and
 * credit/debit note passes see each other's inserts.
 */
using Faturacao.API.V1;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.DBASE.Services.MigradorDeDados
{
    /// <summary>
    /// Meant to be used as one instance per migration run, because agendas, client lists and
    /// inserted IDs are cached on the instance and never refreshed.
    /// </summary>
    public class MigracaoDadosService
    {
        /// <summary>
        /// Compared with Acesso.Nif to switch to a different set of document type codes and to skip
        /// the pending current-account migration.
        /// </summary>
        const string NIFMocambique = "600063500";
        const string NIFSaoTomePrincipe = "600087000";
        const string NIFQuavevex = "5417150738";
        const string NIFMinerva = "501921168";
        const string NIFSybenia = "507106148";

        /// <summary>
        /// Stamped as CreatedBy on new records and passed to every save call, so migrated rows can
        /// be told apart from ones made by users.
        /// </summary>
        const string UserLOG = "MigracaoDeDados";

        /// <summary>
        /// Stays null until CheckCarregamentoAgendas first runs. After that it is reused by every
        /// migrator, so an empty list makes each of them return straight away.
        /// </summary>
        List<AgendaPagamento> LstAgendas = null;
        AcessoServico Acesso;
        string CnnIdent;
        /// <summary>
        /// Holds external sales document IDs known to be stored locally; only the keys matter. It
        /// is created lazily in MigrarDocumentosVenda, which both Save helpers rely on having run
        /// first.
        /// </summary>
        Dictionary<string, string> DcIdDocumentosInseridos;
        /// <summary>
        /// Filled lazily by CheckCarregamentoClientesPrimavera and cached like the agendas.
        /// </summary>
        List<ClienteSimplificado> LstClientesPrimavera = null;

        #region PublicMethod

        /// <summary>
        /// Stores the web service credentials and the connection identifier that the agenda,
        /// history and SQL lookups need.
        /// </summary>
        public MigracaoDadosService(AcessoServico Acesso, string CnnIdent)
        {
            this.Acesso = Acesso;
            this.CnnIdent = CnnIdent;
        }

        /// <summary>
        /// The order matters only for the report, since each step loads agendas on demand. A throw
        /// from the settlements step still leaves the earlier steps' records saved.
        /// </summary>
        public void MigrarTudo()
        {
            this.MigrarDocumentosVenda();
            this.MigrarDocumentosPendentesContaCorrente();
            this.MigrarLiquidacoes();
        }

        /// <summary>
        /// Migrates receipts (settlements) that belong to some agenda, together with their lines,
        /// and returns a report in the same shape as the other migrators.
        /// </summary>
        public List<string> MigrarLiquidacoes()
        {
            var result = new List<string>();

            #region Get Relacao Recibos Agenda

            this.CheckCarregamentoAgendas();

            if (this.LstAgendas.Count == 0)
                return result;

            var dcIdRecibos = new Dictionary<string, Recibos>();

            // Builds a map from receipt ID to local receipt across all agendas. If the same
            // receipt appears in two agendas, the first agenda seen keeps it.
            foreach (var item in this.LstAgendas)
            {
                var recibos = item.GetRecibos(this.CnnIdent);
                foreach (var rec in recibos)
                {
                    // DescricaoDoc is reused to carry the owning agenda's Id as text, which is
                    // parsed back into idAgenda when the receipt is saved.
                    rec.DescricaoDoc = item.Id.ToString();
                    if (!dcIdRecibos.ContainsKey(rec.Id))
                        dcIdRecibos.Add(rec.Id, rec);
                }
            }

            #endregion

            var wsDocs = new WsFaturacaoDocumentosV2(this.Acesso);

            #region Migrar recibos

            string mensagemErroDocs = "";
            // A non-empty error message aborts the whole step before anything is saved, and that
            // message is the only report line.
            var lstRecibosPrimavera = wsDocs.GetLiquidacoes(ref mensagemErroDocs);
            if (!string.IsNullOrEmpty(mensagemErroDocs))
            {
                result.Add(mensagemErroDocs);
                return result;
            }

            var dbmanager = new DocumentosLiquidacaoService();

            // Used for the set of IDs already stored and, in the summary, as the count of receipts
            // that existed before.
            var lstDocs = dbmanager.GetDocumentos();

            #region Linhas

            // Loaded before the loop, so a line-fetch failure throws before any receipt header is
            // written.
            var dcLinhasRecibos = this.GetDcLinhasLiquidacoes();

            #endregion

            #region Documentos

            var existentes = new HashSet<string>();
            foreach (var item in lstDocs)
            {
                if (!existentes.Contains(item.ExternalIDRecibo))
                    existentes.Add(item.ExternalIDRecibo);
            }

            // Filters, in order: the receipt must belong to an agenda, must not be in the known-ID
            // set, and must not already exist in the database.
            foreach (var item in lstRecibosPrimavera)
            {
                if (!dcIdRecibos.ContainsKey(item.IdRecibo))
                    continue;

                if (existentes.Contains(item.IdRecibo))
                    continue;

                if (dbmanager.ExisteDoc(item.IdRecibo))
                    continue;

                int idAgenda = 0;
                // Starts from the mapped external type; the local receipt's own TipoDoc then takes
                // over in the block below.
                string tipoDoc = this.GetNossoTipoDoc(item.TipoDoc);

                if (dcIdRecibos.ContainsKey(item.IdRecibo))
                {
                    var recibo = dcIdRecibos[item.IdRecibo];
                    tipoDoc = recibo.TipoDoc;

                    // Falls back to 0 when the text is not numeric, so the receipt is saved with
                    // no agenda link instead of failing.
                    if (Faturacao.Helpers.Utils.IsNumeric(recibo.DescricaoDoc))
                        idAgenda = Convert.ToInt32(recibo.DescricaoDoc);
                }

                var novoDoc = new Faturacao.DBASE.Models.Documentos.DocumentoDeLiquidacao(
                    0,
                    item.IdRecibo,
                    item.NomeCli,
                    item.Entidade,
                    item.NIF,
                    item.DataDoc,
                    tipoDoc,
                    item.TipoDoc,
                    item.Serie,
                    item.NumDoc,
                    item.Valor,
                    item.ModoPag,
                    item.Obs,
                    item.DataIntro,
                    item.DataAtualizacao,
                    idAgenda);

                novoDoc.CreatedBy = UserLOG;
                // The instance returned by the save supplies the ID that each receipt line below
                // uses as its parent reference.
                novoDoc = dbmanager.SaveDocumento(novoDoc, UserLOG);

                // Recorded so that a receipt ID repeated later in the web service list is not
                // saved twice.
                existentes.Add(item.IdRecibo);

                #region Linhas do Documento

                if (dcLinhasRecibos.ContainsKey(item.IdRecibo))
                {
                    var lstLinhas = dcLinhasRecibos[item.IdRecibo];

                    foreach (var itemLinha in lstLinhas)
                    {
                        var linhaDoc = new Faturacao.DBASE.Models.Documentos.LinhaDocumentoDeLiquidacao(
                            0,
                            itemLinha.IdLinha,
                            itemLinha.IdRecibo,
                            novoDoc.ID,
                            itemLinha.ValorRecebido,
                            itemLinha.ValorPendente,
                            itemLinha.TipoDocOrig,
                            itemLinha.SerieOrig,
                            itemLinha.NumDocOrig,
                            itemLinha.IdDoc);

                        linhaDoc.CreatedBy = UserLOG;

                        dbmanager.SaveLinhaDocumento(linhaDoc, UserLOG);
                    }
                }

                #endregion

                // Only created receipts add a message here, so the count taken right after equals
                // the number of records made.
                result.Add("Recibo " + novoDoc.GetDescricaoDoc() + " criado com sucesso");
            }

            int all = result.Count;
            // Example: 10 agenda receipts, 4 stored receipts and 3 new ones give a summary with
            // (10), (4), (3), then 3 messages and a blank line. The middle figure counts every
            // stored receipt, not only those in agendas.
            result.Insert(0, "Existem (" + dcIdRecibos.Count + ") recibos na agenda para migrar. Nº de documentos que já existiam (" + lstDocs.Count + "). Nº de registos criados (" + all + ").");
            result.Add("");
            return result;

            #endregion

            #endregion
        }

        /// <summary>
        /// Groups every settlement line from the web service by IdRecibo, keeping the order in
        /// which lines arrive within each receipt.
        /// </summary>
        private Dictionary<string, List<LinhasLiquidacao>> GetDcLinhasLiquidacoes()
        {
            var wsLinhas = new WsFaturacaoDocumentosV2(this.Acesso);
            string mensagemErroLinhas = "";
            var lstLinhasPrimavera = wsLinhas.GetLinhasLiquidacoes(ref mensagemErroLinhas);
            // Without the lines no receipt is migrated, or it would be saved without them for good.
            if (!string.IsNullOrEmpty(mensagemErroLinhas))
                throw new Exception(mensagemErroLinhas);

            Dictionary<string, List<LinhasLiquidacao>> dicLinhasFilhos
                = new Dictionary<string, List<LinhasLiquidacao>>();

            foreach (var item in lstLinhasPrimavera)
            {
                if (!dicLinhasFilhos.ContainsKey(item.IdRecibo))
                    dicLinhasFilhos.Add(item.IdRecibo, new List<LinhasLiquidacao>());

                dicLinhasFilhos[item.IdRecibo].Add(item);
            }

            return dicLinhasFilhos;
        }

        /// <summary>
        /// Migrates invoices and credit and debit notes from every agenda and builds three report
        /// sections, one per kind, each closed by a blank line.
        /// </summary>
        public List<string> MigrarDocumentosVenda()
        {
            var result = new List<string>();
            var infoFa = new List<string>();
            var infoNc = new List<string>();
            var infoNd = new List<string>();

            this.CheckCarregamentoAgendas();

            if (this.LstAgendas.Count == 0)
                return result;

            // The type list is passed as the filter for the history lookup. The Mozambique access
            // uses its own codes, which GetNossoTipoDoc later maps back to FA and NC.
            var TipoDocumentosFatura = new List<string> { "FA", "FR", "NC", "ND" };
            if (Acesso.Nif == NIFMocambique)
                TipoDocumentosFatura = new List<string> { "FAC", "FAR", "NCR", "FAP" };

            var wsDocsHistorico = new FaturacaoService();
            // Returns historical records keyed by external document ID, which are used to
            // overwrite fields of new records.
            var dcIdDocHistorico = wsDocsHistorico.GetDicIdDocDocumentosHistorico(CnnIdent, new DadosFiltro(new List<string>(), true, TipoDocumentosFatura));

            var dbmanager = new DocumentosVendaService();
            var lstdocumentos = dbmanager.GetDocumentos();

            #region Check DocumentosCriados

            // Seeded from every stored sales document so that both Save helpers can skip them
            // without a database call.
            if (DcIdDocumentosInseridos == null)
                DcIdDocumentosInseridos = new Dictionary<string, string>();

            foreach (var itemdoc in lstdocumentos)
                if (!DcIdDocumentosInseridos.ContainsKey(itemdoc.ExternalIDdoc))
                    DcIdDocumentosInseridos.Add(itemdoc.ExternalIDdoc, "");

            #endregion

            var RE = new List<ResultadoProcesso>();
            var RN_NC = new List<ResultadoProcesso>();
            var RN_ND = new List<ResultadoProcesso>();

            // These pre-existing counts come from local TipoDoc values, so Mozambique codes stored
            // unmapped would not be counted here.
            var fa1 = lstdocumentos.FindAll( x => x.TipoDoc == "FA" || x.TipoDoc == "FR").Count;
            var nc1 = lstdocumentos.FindAll(x => x.TipoDoc == "NC").Count;
            var nd1 = lstdocumentos.FindAll(x => x.TipoDoc == "ND").Count;

            foreach (var Agenda in LstAgendas)
            {
                // One result per agenda and per kind. The credit note pass runs before the debit
                // note pass, so an ID present in both lists is saved only as a credit note.
                RE.Add(this.SaveDocumentoVendaAgenda(Agenda, Agenda.Id, dcIdDocHistorico));
                RN_NC.Add(this.SaveNotasCreditoDebitoAgenda(Agenda.Id, Agenda.LstNotasCredito, dcIdDocHistorico, true));
                RN_ND.Add(this.SaveNotasCreditoDebitoAgenda(Agenda.Id, Agenda.LstNotasDebito, dcIdDocHistorico, false));
            }

            var TotalFaturas = RE.SelectMany(x=>x.ResultadoProcessados).ToList();
            // A sum of per-agenda distinct counts, so an invoice referenced by two agendas is
            // counted twice here.
            var far = RE.Sum(x => x.Existentes);

            infoFa.Add("Existem (" + far + ") Faturas na agenda para migrar. Nº de documentos que já existiam (" + fa1 + "). Nº de registos criados (" + TotalFaturas.Count + ").");
            infoFa.AddRange(TotalFaturas);

            result.AddRange(infoFa);
            result.Add("");

            #region Notas Credito

            var TotalNotasCredito = RN_NC.SelectMany(x => x.ResultadoProcessados).ToList();
            var nc2 = RN_NC.Sum(x => x.Existentes);

            infoNc.Add("Existem (" + nc2 + ") notas de crédito na agenda para migrar. Nº de documentos que já existiam (" + nc1 + "). Nº de registos criados (" + TotalNotasCredito.Count + ").");
            infoNc.AddRange(TotalNotasCredito);

            result.AddRange(infoNc);
            result.Add("");

            #endregion

            #region Notas de Debito

            var TotalNotasDebito = RN_ND.SelectMany(x => x.ResultadoProcessados).ToList();
            var nd2 = RN_ND.Sum(x => x.Existentes);

            infoNd.Add("Existem (" + nd2 + ") notas de dédito na agenda para migrar. Nº de documentos que já existiam (" + nd1 + "). Nº de registos criados (" + TotalNotasDebito.Count + ").");
            infoNd.AddRange(TotalNotasDebito);

            result.AddRange(infoNd);
            result.Add("");

            #endregion

            return result;
        }

        /// <summary>
        /// Saves the generated invoice of each agenda line that has one and reports the created
        /// invoices. Existentes is the number of distinct document IDs in this agenda, whether new
        /// or already stored.
        /// </summary>
        private ResultadoProcesso SaveDocumentoVendaAgenda(AgendaPagamento Agenda, int IdAgendaNovo, Dictionary<string, DocumentosHistorico> DcIdDocDocumento)
        {
            var ret = new List<string>();
            var dbmanager = new DocumentosVendaService();
             var existentes = new HashSet<string>();

            foreach (var l in Agenda.LinhasAgenda)
            {
                // Lines with no generated document or no document ID are skipped and not counted.
                if (l.DocGerado == null || string.IsNullOrEmpty(l.IDdoc))
                    continue;

                var faGerada = l.DocGerado;

                if (!existentes.Contains(l.IDdoc))
                    existentes.Add(l.IDdoc);

                // Checked after counting, so documents already migrated still count toward
                // Existentes.
                if (DcIdDocumentosInseridos.ContainsKey(l.IDdoc))
                    continue;


                if (dbmanager.ExisteDoc(l.IDdoc))
                {
                    // Cached so that later agendas or the note passes skip this ID without asking
                    // the database again.
                    DcIdDocumentosInseridos.Add(l.IDdoc, "");
                    continue;
                }

                var doc = new Faturacao.DBASE.Models.Documentos.DocumentoDeVenda();
                doc.ExternalIDdoc = l.IDdoc;
                doc.ValorTotal = faGerada.TotalDocumento;
                doc.TipoDoc = faGerada.TipoDoc;
                doc.Serie = faGerada.Serie;
                doc.Numero = faGerada.Numero;
                doc.NIFEntidade = faGerada.NifEntidade;
                doc.DataDocumento = faGerada.DataDoc;
                doc.LinhaGuid = l.LinhaGuid;
                doc.Anulado = faGerada.Anulado;
                doc.IdAgenda = IdAgendaNovo;
                doc.NomeEntidade = faGerada.NomeCliente;
                doc.CodEntidade = faGerada.CodigoEntidade;
                doc.ModoPag = faGerada.ModoPag;

                // When history exists it overrides entity, dates, series, number, total and
                // cancelled flag with the external values; without history the generated
                // document's values stay.
                if (DcIdDocDocumento.ContainsKey(l.IDdoc))
                {
                    var historico = DcIdDocDocumento[l.IDdoc];

                    doc.TipoDocExternal = historico.TipoDoc;
                    doc.CAE = historico.CAE;
                    doc.CodEntidade = historico.Entidade;
                    doc.NIFEntidade = historico.NIF;
                    doc.NomeEntidade = historico.NomeEnt;
                    doc.DataVencimento = historico.DataVenc;
                    doc.Anulado = historico.Anulado;
                    doc.ModoPag = historico.ModoPag;
                    doc.CondPag = historico.CondPag;
                    doc.ModifiedOnExternal = historico.DataUltimaActualizacao;
                    doc.CreatedOnExternal = historico.DataIntroducao;
                    doc.Serie = historico.Serie;
                    doc.Numero = historico.NumDoc;
                    doc.ValorTotal = historico.ValorTotal;
                    doc.DataDocumento = historico.DataDoc;

                    // The type is filled from history only when the generated document had none.
                    // For example, a Mozambique history type FAR becomes FA.
                    if (string.IsNullOrEmpty(doc.TipoDoc))
                        doc.TipoDoc = this.GetNossoTipoDoc(historico.TipoDoc);
                }

                dbmanager.SaveDocumento(doc, UserLOG);
                DcIdDocumentosInseridos.Add(l.IDdoc, "");

                ret.Add("Fatura " + doc.GetDescricaoDoc() + " criado com sucesso");
            }

            // JaGravados is always 0 here; the created messages and the distinct count are what
            // the caller reads.
            return new ResultadoProcesso(0, ret, existentes.Count);
        }

        /// <summary>
        /// Same flow as the invoice helper, for credit notes or debit notes depending on
        /// IsNotaCredito, which only changes the report wording.
        /// </summary>
        private ResultadoProcesso SaveNotasCreditoDebitoAgenda(int IdAgenda, List<DetalheNotaCredito> LstDocs, Dictionary<string, DocumentosHistorico> DcIdDocDocumento, bool IsNotaCredito)
        {
            var dbmanager = new DocumentosVendaService();
            int Existentes = 0;

            var ret = new List<string>();

            foreach (var item in LstDocs)
            {
                if (string.IsNullOrEmpty(item.IdDoc))
                    continue;

                // Counts every entry with an ID, repeats included, unlike the distinct set the
                // invoice helper uses.
                Existentes++;

                if (DcIdDocumentosInseridos.ContainsKey(item.IdDoc))
                    continue;

                if (dbmanager.ExisteDoc(item.IdDoc))
                {
                    DcIdDocumentosInseridos.Add(item.IdDoc, "");
                    continue;
                }

                var doc = new Faturacao.DBASE.Models.Documentos.DocumentoDeVenda();
                doc.ExternalIDdoc = item.IdDoc;
                doc.ValorTotal = item.Valor;
                doc.TipoDoc = item.TipoDoc;
                doc.Serie = item.Serie;
                doc.Numero = item.Numero;
                doc.NIFEntidade = item.NifEntidade;
                doc.DataDocumento = item.DataDoc;
                doc.LinhaGuid = item.LinhaGuid;
                doc.Anulado = item.Anulado;
                doc.IdAgenda = IdAgenda;

                if (DcIdDocDocumento.ContainsKey(item.IdDoc))
                {
                    var historico = DcIdDocDocumento[item.IdDoc];

                    doc.TipoDocExternal = historico.TipoDoc;
                    doc.CAE = historico.CAE;
                    doc.CodEntidade = historico.Entidade;
                    doc.NIFEntidade = historico.NIF;
                    doc.NomeEntidade = historico.NomeEnt;
                    doc.DataVencimento = historico.DataVenc;
                    doc.Anulado = historico.Anulado;
                    doc.ModoPag = historico.ModoPag;
                    doc.CondPag = historico.CondPag;
                    doc.ModifiedOnExternal = historico.DataUltimaActualizacao;
                    doc.CreatedOnExternal = historico.DataIntroducao;
                    doc.Serie = historico.Serie;
                    doc.Numero = historico.NumDoc;
                    doc.ValorTotal = historico.ValorTotal;
                    doc.DataDocumento = historico.DataDoc;

                    if (string.IsNullOrEmpty(doc.TipoDoc))
                        doc.TipoDoc = this.GetNossoTipoDoc(historico.TipoDoc);
                }

                dbmanager.SaveDocumento(doc, UserLOG);
                DcIdDocumentosInseridos.Add(item.IdDoc, "");

                var desc = IsNotaCredito ? "Nota de crédito" : "Nota de débito";
                ret.Add(desc + " " + doc.GetDescricaoDoc() + " criado com sucesso");
            }

            return new ResultadoProcesso(0, ret, Existentes);
        }

        /// <summary>
        /// Migrates each agenda's pending current-account documents into their own table.
        /// Mozambique access returns an empty report, with no summary line.
        /// </summary>
        public List<string> MigrarDocumentosPendentesContaCorrente()
        {
            var result = new List<string>();

            if (Acesso.Nif == NIFMocambique)
                return result;

            this.CheckCarregamentoAgendas();

            if (this.LstAgendas.Count == 0)
                return result;

            // History is filtered to these two types only, so pending documents of other types
            // keep the agenda's values.
            var TipoDocumentosFatura = new List<string> { "FAC", "RGC" };
            var wsDocsHistorico = new FaturacaoService();
            var dcIdDocHistorico = wsDocsHistorico.GetDicIdDocDocumentosHistorico(CnnIdent, new DadosFiltro(new List<string>(), true, TipoDocumentosFatura));

            var dbmanager = new DocumentosPendentesCCService();
            var lstdocumentos = dbmanager.GetDocumentos();
            // A local set separate from DcIdDocumentosInseridos, because these documents go to a
            // different table.
            var existentes = new HashSet<string>();

            foreach (var itemdoc in lstdocumentos)
                if (!existentes.Contains(itemdoc.ExternalIDdoc))
                    existentes.Add(itemdoc.ExternalIDdoc);


            int all = 0;

            foreach (var Agenda in LstAgendas)
            {
                // Counts every pending entry, including ones without an ID that the loop then
                // skips, so the summary total can exceed the number of migratable documents.
                all += Agenda.LstPendentes.Count;

                foreach (var itemPendente in Agenda.LstPendentes)
                {
                    if (string.IsNullOrEmpty(itemPendente.IdDoc))
                        continue;

                    if (existentes.Contains(itemPendente.IdDoc))
                        continue;

                    if (dbmanager.ExisteDoc(itemPendente.IdDoc))
                        continue;

                    var doc = new Faturacao.DBASE.Models.Documentos.DocumentoPendenteCC();
                    doc.ExternalIDdoc = itemPendente.IdDoc;
                    doc.ValorTotal = itemPendente.Valor;
                    doc.TipoDoc = itemPendente.TipoDoc;
                    doc.Serie = itemPendente.Serie;
                    doc.Numero = itemPendente.Numero;
                    doc.NIFEntidade = itemPendente.NifEntidade;
                    doc.DataDocumento = itemPendente.DataDoc;
                    doc.LinhaGuid = itemPendente.LinhaGuid;
                    doc.Anulado = itemPendente.Anulado;
                    doc.IdAgenda = Agenda.Id;
                    doc.NomeEntidade = itemPendente.NomeCliente;

                    if (dcIdDocHistorico.ContainsKey(itemPendente.IdDoc))
                    {
                        var historico = dcIdDocHistorico[itemPendente.IdDoc];

                        doc.TipoDocExternal = historico.TipoDoc;
                        doc.CAE = historico.CAE;
                        doc.CodEntidade = historico.Entidade;
                        doc.NIFEntidade = historico.NIF;
                        doc.NomeEntidade = historico.NomeEnt;
                        doc.DataVencimento = historico.DataVenc;
                        doc.Anulado = historico.Anulado;
                        doc.ModoPag = historico.ModoPag;
                        doc.CondPag = historico.CondPag;
                        doc.ModifiedOnExternal = historico.DataUltimaActualizacao;
                        doc.CreatedOnExternal = historico.DataIntroducao;
                        doc.Serie = historico.Serie;
                        doc.Numero = historico.NumDoc;
                        doc.ValorTotal = historico.ValorTotal;
                        doc.DataDocumento = historico.DataDoc;

                        if (string.IsNullOrEmpty(doc.TipoDoc))
                            doc.TipoDoc = this.GetNossoTipoDoc(historico.TipoDoc);
                    }

                    // Reassigned to the saved instance, so the message is built from what was
                    // stored.
                    doc = dbmanager.SaveDocumento(doc, UserLOG);

                    // Stops a pending document shared by two agendas from being saved twice in
                    // this run.
                    existentes.Add(itemPendente.IdDoc);

                    result.Add("Pendente " + doc.GetDescricaoDoc() + " criado com sucesso");
                }
            }

            int jaCriados = result.Count;
            result.Insert(0, "Existem (" + all + ") pendentes na agenda para migrar. Nº de documentos que já existiam (" + lstdocumentos.Count + "). Nº de registos criados (" + jaCriados + ").");
            result.Add("");

            return result;
        }

        #endregion

        #region PrivateMethod

        /// <summary>
        /// Loads agendas at most once per instance. A call to Get that returns an empty list is
        /// cached too and is not retried.
        /// </summary>
        private void CheckCarregamentoAgendas()
        {
            if (this.LstAgendas == null)
            {
                var wsAgendas = new AgendasDePagamentos(CnnIdent);
                this.LstAgendas = wsAgendas.Get();
            }
        }

        /// <summary>
        /// Loads the simplified client list at most once per instance; the out message is not
        /// examined.
        /// </summary>
        private void CheckCarregamentoClientesPrimavera()
        {
            if (this.LstClientesPrimavera == null)
            {
                var wsClientes = new WsFaturacaoClientes(Acesso);
                string msg = "";
                this.LstClientesPrimavera = wsClientes.GetListaClientesSimples(out msg);
            }
        }

        /// <summary>
        /// Maps each student key to its process number from one SQL query. Missing values use the 0
        /// passed as the fallback, and the first row wins when a key repeats.
        /// </summary>
        private Dictionary<int, int> GetDcIdAlunosNumProcesso()
        {
            var Dc = new Dictionary<int, int>();

            const string SQL = @"SELECT PK_IdentAluno,NumeroProcesso FROM I_IdentAluno";
            var Dt = InovarMais.Core.SQL.Q(this.CnnIdent, SQL);

            foreach (System.Data.DataRow Dr in Dt.Rows)
            {
                var PK_IdentAluno = InovarMais.Core.Extensions.Data.DataRows.Try(Dr, "PK_IdentAluno", 0);
                var NumeroProcesso = InovarMais.Core.Extensions.Data.DataRows.Try(Dr, "NumeroProcesso", 0);

                if (!Dc.ContainsKey(PK_IdentAluno))
                    Dc.Add(PK_IdentAluno, NumeroProcesso);
            }

            return Dc;
        }

        /// <summary>
        /// Maps external type codes to local ones only for Mozambique access: FAC, FAR and FAP give
        /// FA, NCR gives NC, and REC gives RE. Any other code, and every code for other access, is
        /// returned unchanged, including null or empty input.
        /// </summary>
        private string GetNossoTipoDoc(string TipoDocExterno)
        {
            if (Acesso.Nif == NIFMocambique && !string.IsNullOrEmpty(TipoDocExterno))
            {
                var FATipoDoc = new List<string> { "FAC", "FAR", "FAP" };
                var NCTipoDoc = new List<string> { "NCR" };
                var RETipoDoc = new List<string> { "REC" };

                if (FATipoDoc.Contains(TipoDocExterno))
                    return "FA";
                else if (NCTipoDoc.Contains(TipoDocExterno))
                    return "NC";
                else if (RETipoDoc.Contains(TipoDocExterno))
                    return "RE";
            }

            return TipoDocExterno;
        }
        
        #endregion

        /// <summary>
        /// Carries one agenda's outcome for one document kind: messages for created records and a
        /// count used in the summary line.
        /// </summary>
        private class ResultadoProcesso
        {
            public ResultadoProcesso(int JaGravados, List<string> ResultadoProcessados, int Existentes)
            {
                this.JaGravados = JaGravados;
                this.ResultadoProcessados = ResultadoProcessados;
                this.Existentes = Existentes;
            }

            /// <summary>
            /// Both shown callers set this to 0.
            /// </summary>
            public int JaGravados { get; set; }

            public List<string> ResultadoProcessados { get; set; }

            /// <summary>
            /// The invoice helper counts distinct IDs in the agenda; the note helper counts every
            /// entry that has an ID.
            /// </summary>
            public int Existentes { get; set; }

        }
    }
}
