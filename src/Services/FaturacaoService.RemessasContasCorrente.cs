/*
 * Validates the data behind a direct-debit remittance and builds per-client current-account
 * statements. The two validation methods never throw on bad data. They collect readable messages,
 * so the caller sees every problem at once; one of them also returns the NIFs involved. The
 * statement method reads the service-access record and takes one of two routes. It either hands a
 * filter to the SAGE extract, or it pulls documents from the invoicing web service, removes hidden
 * series and repeated cancelled rows, and groups the rest by NIF. Each group gets debit, credit
 * and running-balance totals and per-document observations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Faturacao.API.V2;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices.WebServiceFaturacao.SAGE;
using Faturacao.Helpers;
using Newtonsoft.Json;
using RestSharp.Extensions;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using AcessoAoServico = Faturacao.API.V1.AcessoAoServico;

namespace Faturacao.Services
{

    public partial class FaturacaoService
    {
        #region Remessas Bancarias
        /// <summary>
        /// Returns early in two cases: with a single message when the NIF list is empty, and when
        /// the creditor record is missing. In that second case no mandate is checked. Otherwise
        /// every failing check adds its own message, so an empty result means everything passed. A
        /// null list throws at the Count check.
        /// </summary>
        public List<string> ValidaContasBancarias(List<string> LstNifs, string CnnIdent)
        {
            List<string> _listaMensagens = new List<string>();

            if (LstNifs.Count == 0)
            {
                _listaMensagens.Add("Não há dados para validar.");
                return _listaMensagens;
            }
            API.V2.MandatosCliente _mandatosDs = new MandatosCliente(CnnIdent);
            API.V2.DadosDoCredor _dadosCredorDs = new DadosDoCredor(CnnIdent);

            // Only active mandates whose NIF is in the list are checked. A NIF with several active
            // mandates is checked once per mandate, and a NIF with none is skipped without any
            // message.
            List<Mandatos> DadosMand = _mandatosDs.GetAtivos().FindAll(x => LstNifs.Contains(x.NIF));

            // The creditor is always read with key 1. If it is missing, the method returns at once
            // with only that message.
            DadosCredor DadosC = _dadosCredorDs.Get(1);
            if (DadosC == null)
            {
                _listaMensagens.Add("Não há dados referentes ao Credor.");
                return _listaMensagens;
            }

            // The four creditor checks are independent, so one creditor can produce up to four
            // messages.
            if (string.IsNullOrWhiteSpace(DadosC.NumSEPA))
                _listaMensagens.Add("O Nº de identificação de credor CEPA é inválido.");

            if (string.IsNullOrWhiteSpace(DadosC.NomeCredor))
                _listaMensagens.Add("O Nome do Credor é inválido.");

            if (!Faturacao.Helpers.Utils.IsValidateIBAN(DadosC.IBAN))
                _listaMensagens.Add("O IBAN do Credor " + DadosC.NomeCredor + " é inválido.");

            if (!Faturacao.Helpers.Utils.IsValidSwift(DadosC.BIC))
                _listaMensagens.Add("O B.I.C do Credor " + DadosC.NomeCredor + " é inválido.");

            foreach (var item in DadosMand)
            {
                // A missing authorization number does not stop the IBAN and BIC checks. Their
                // messages then show an empty authorization number.
                if (string.IsNullOrWhiteSpace(item.GetMandatoStr()))
                    _listaMensagens.Add("O Cliente " + item.NomeCliente + ", NIF " + item.NIF + ", Não tem nº autorizacao para débito direto.");

                if (!Faturacao.Helpers.Utils.IsValidateIBAN(item.IBAN))
                    _listaMensagens.Add("O Cliente " + item.NomeCliente + ", NIF " + item.NIF + ", Nº Autorizacao " + item.GetMandatoStr() + ", Tem o IBAN inválido.");

                if (!Faturacao.Helpers.Utils.IsValidSwift(item.BIC))
                    _listaMensagens.Add("O Cliente " + item.NomeCliente + ", NIF " + item.NIF + ", Nº Autorizacao " + item.GetMandatoStr() + ", Tem o B.I.C inválido.");
            }
            return _listaMensagens;
        }

        /// <summary>
        /// Valida as datas de cobrança da remessa de acordo com o Manual do CEPA
        /// Documentos no mandato : 1.2.1. CORE to B2B --> O último documento cobrado
        /// Sacar a ultima data de cobrança de cada Mandato e verificar a data da remessa atual, penas para computar como erro.
        /// </summary>
        /// <param name="Rem"></param>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public List<string> ValidaDataCobranca(RemessaBancaria Rem, string CnnIdent, ref List<string> ListaErrosNifs)
        {
            // The caller's list is replaced, not added to, so NIFs from earlier calls are dropped.
            // The same NIF can be added more than once when several checks fail for it.
            ListaErrosNifs = new List<string>();
            List<string> _listaMensagens = new List<string>();
            RemessasBanco _remessasDs = new RemessasBanco(CnnIdent);
            // Holds the last recorded collection for each mandate, keyed by mandate number. It
            // drives every history check in the second loop.
            Dictionary<string, EstadoCobranca> _dicUltimaData = _remessasDs.GetInformacaoMandatosUltimaCobranca();
            List<string> lstMandatos = new List<string>();
            // First pass: finds mandates with more than one FRST line in this remittance. The
            // first occurrence only registers the mandate, and each later one adds a message. For
            // example, three FRST lines on mandate M give two messages and two NIF entries.
            foreach (LinhasRemessasBanc Li in Rem.LinhasRem.FindAll(x => x.EstadoCobranca == "FRST"))
            {
                if (lstMandatos.Contains(Li.Mandato))
                {
                    string msg_ = "O Mandato Nº" + Li.Mandato + ", tem mais que uma cobrança INICIAL para " + Rem.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                    msg_ += "Só pode enviar uma cobrança INICIAL nesta data para o Mandato Nº " + Li.Mandato;
                    _listaMensagens.Add(msg_);
                    ListaErrosNifs.Add(Li.NIF);
                }
                lstMandatos.Add(Li.Mandato);
            }

            foreach (LinhasRemessasBanc Li in Rem.LinhasRem)
            {

                // A mandate with no recorded collection has no history to compare against, so only
                // the duplicate check above applies to it.
                if (!_dicUltimaData.ContainsKey(Li.Mandato))
                {
                    continue;
                }

                EstadoCobranca LUD = _dicUltimaData[Li.Mandato];
                // When the last collection carries reversal code RS01, an RCUR line is rejected.
                // The continue skips every date rule below for that line.
                if (LUD.CodigoReversao == "RS01" && Li.EstadoCobranca == "RCUR")
                {
                    _listaMensagens.Add("O Mandato Nº" + Li.Mandato + ", estado da cobrança " + Li.EstadoCobranca + ", não será válido para ficheiro. Recomenda-se que se crie um novo mandato.");
                    ListaErrosNifs.Add(Li.NIF);
                    continue;
                }

                //Mesma Data e Mesmo TIPO de cobrança.
                if (Rem.DataCobranca == LUD.DataCobranca && Li.EstadoCobranca == "FRST" && LUD.EstadoTipoCobranca == "FRST")
                {
                    _listaMensagens.Add("O Mandato Nº" + Li.Mandato + ", já tem uma cobrança inicial nesta data e não pode ser cobrado.");
                    ListaErrosNifs.Add(Li.NIF);
                }
                else if (Li.EstadoCobranca == "FRST" && LUD.EstadoTipoCobranca == "RCUR")
                {
                    string msg_ = "O Mandato Nº" + Li.Mandato + ", tem como ultima cobrança o estado " + LUD.EstadoTipoCobranca + ", na data " + LUD.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                    msg_ += "e foi alterado para FRST. Esta alteração irá dar origem a rejeição no CEPA.";
                    _listaMensagens.Add(msg_);
                    ListaErrosNifs.Add(Li.NIF);
                }
                else if (Li.EstadoCobranca == "FRST" && LUD.EstadoTipoCobranca == "FRST")
                {
                    string msg_ = "O Mandato Nº" + Li.Mandato + ", tem como ultima cobrança o estado " + LUD.EstadoTipoCobranca + ", na data " + LUD.DataCobranca.ToString("dd-MM-yyyy") + ".\r\n";
                    msg_ += "Deve alterar este estado para RCUR, ou criar um novo mandato.";
                    _listaMensagens.Add(msg_);
                    ListaErrosNifs.Add(Li.NIF);
                }//Atualiza um mandato inicial (FRST) por um mandato recorrente (RCUR) alterando a data de cobrança, logo tem que ser a largar 4 dias da ultima, o mandato passa 
                //a ser RCUR e a cobrança também. tem 3 meses uteis para alterar a data de cobrança. passar 4 dias uteis da ultima data de cobrança.
                else
                {
                    if (Li.EstadoCobranca == "RCUR" && LUD.EstadoTipoCobranca == "FRST")
                    {
                        // Counts whole days between the two dates with TimeSpan.Days. For example,
                        // last FRST on 10-03 and remittance on 12-03 gives 2, which is below 4.
                        // The message then says to collect from 14-03.
                        int dias = (Rem.DataCobranca - LUD.DataCobranca).Days;
                        if (dias < 4)
                        {
                            DateTime a_partir_data = LUD.DataCobranca.AddDays(4);
                            string msg_ = "O Mandato Nº" + Li.Mandato + ", tem uma cobrança inicial em " + LUD.DataCobranca.ToString("dd-MM-yyyy") + " e está a tentar fazer uma cobrança recorrente em " + Rem.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                            msg_ += "Esta cobrança deve ser efetuada a partir de " + a_partir_data.ToString("dd-MM-yyyy");
                            _listaMensagens.Add(msg_);
                            ListaErrosNifs.Add(Li.NIF);
                            continue;
                        }
                    }

                    // For RCUR after RCUR, only an earlier date is rejected. The same date gives 0
                    // days and passes.
                    if (Li.EstadoCobranca == "RCUR" && LUD.EstadoTipoCobranca == "RCUR")
                    {
                        int dias = (Rem.DataCobranca - LUD.DataCobranca).Days;
                        if (dias < 0)
                        {
                            string msg_ = "O Mandato Nº" + Li.Mandato + ", tem uma cobrança anterior em " + LUD.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                            msg_ += "A data de cobrança deve ser superior ou igual a " + LUD.DataCobranca.ToString("dd-MM-yyyy");
                            _listaMensagens.Add(msg_);
                            ListaErrosNifs.Add(Li.NIF);
                            continue;
                        }
                    }

                    if (Li.EstadoCobranca == "FRST" && LUD.EstadoTipoCobranca == "RCUR")
                    {
                        int dias = (Rem.DataCobranca - LUD.DataCobranca).Days;
                        if (dias < 0)
                        {
                            string msg_ = "O Mandato Nº" + Li.Mandato + ", tem uma cobrança anterior em " + LUD.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                            msg_ += "A data de cobrança deve ser superior ou igual a " + LUD.DataCobranca.ToString("dd-MM-yyyy");
                            _listaMensagens.Add(msg_);
                            ListaErrosNifs.Add(Li.NIF);
                            continue;
                        }
                    }
                    // For a FRST line whose last collection type matched none of the branches
                    // above, more than one FRST line for the mandate in this remittance adds a
                    // message. The message repeats once for each such line.
                    if (Li.EstadoCobranca == "FRST")
                    {
                        List<LinhasRemessasBanc> lstLinhas = Rem.LinhasRem.FindAll(x => x.Mandato == Li.Mandato && x.EstadoCobranca == "FRST");
                        if (lstLinhas.Count > 1)
                        {
                            string msg_ = "O Mandato Nº" + Li.Mandato + ", tem mais que uma cobrança INICIAL para " + Rem.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                            msg_ += "Só pode enviar uma cobrança INICIAL nesta data para o Mandato Nº " + Li.Mandato;
                            _listaMensagens.Add(msg_);
                            ListaErrosNifs.Add(Li.NIF);
                        }
                    }
                }
            }


            // Every message has a matching NIF in ListaErrosNifs, except the duplicate message
            // from the first pass, which also adds one. The two lists grow together.
            return _listaMensagens;

        }



        #endregion

        #region Contas Corrente

        /// <summary>
        /// Returns one structured entry per client NIF. Each entry has a header with rounded totals
        /// and one detail line per document with a running balance. carregarLinhas controls whether
        /// document lines and pending lines are loaded for observations. ignoraDetalhesLiq controls
        /// whether receipt settlement details are loaded and is passed to the web service.
        /// </summary>
        public List<ContaCorrenteEstruturada> GetContaCorrenteGeral(string CnnIdent, string NifProcurar,
            DateTime DataInicio, DateTime DataFim, bool carregarLinhas, bool ignoraDetalhesLiq)
        {
            List<ContaCorrenteEstruturada> lstEstruturada = new List<ContaCorrenteEstruturada>();

            // The access record is read with key 1. If it is missing, an empty default takes its
            // place, so Cons is never null below.
            AcessoServico Cons = new AcessoAoServico(CnnIdent).Get(1);
            if (Cons == null)
                Cons = new AcessoServico(0, "", "", "", false, false);

            // On the SAGE route only the date range and an optional entity filter are used.
            // carregarLinhas and ignoraDetalhesLiq do not reach GetExtratoSAGE.
            if (UsaInovar_SAGE(Cons.Nif))
            {
                DadosFiltro df = new DadosFiltro();
                df.DataInicio = DataInicio;
                df.DataFim = DataFim;
                if (NifProcurar != "")
                {
                    ClientesService dsClientes = new ClientesService(Cons);
                    string msg = "";
                    // An empty NifProcurar means no entity filter. A NIF the client service cannot
                    // resolve returns an empty list instead of all clients.
                    DadosCliente dce = dsClientes.GetClienteNif(NifProcurar, out msg);
                    if (dce == null)
                        return lstEstruturada;
                    df.IgnorarLstEntidades = false;
                    df.LstEntidades = new List<string>();
                    df.LstEntidades.Add(dce.CodEntidade);
                }
                return GetExtratoSAGE(df, Cons, true);
            }

            WsFaturacaoDocumentosV2 Ws =
                           new WsFaturacaoDocumentosV2(Cons);
            string ErroServico = "";
            List<ExtratoDocumentosContaCorrente> lst_aux =
                Ws.GetExtratoDocumentosContaCorrente(NifProcurar, DataInicio, DataFim, out ErroServico, ignoraDetalhesLiq, false);
            // Any error text from the service is thrown as a plain Exception with that text. A
            // null list with no error returns an empty result.
            if (!string.IsNullOrEmpty(ErroServico))
                throw new Exception(ErroServico);

            if (lst_aux == null)
                return lstEstruturada;

            // OrderBy is stable, so documents within one NIF keep the order the service sent them
            // in. That order decides how the running balance builds up.
            lst_aux = lst_aux.OrderBy(x => x.Nif).ToList();
            DocumentosGeralService dsDoc = new DocumentosGeralService();
            HashSet<string> HashSeriesQueNaoLevam =
                dsDoc.GetHashSerieConfigMostrarNaContaCorrente(false);
            // Removes documents whose type-and-series key is in the set returned by
            // GetHashSerieConfigMostrarNaContaCorrente(false). The key comes from
            // SerieConfig.CriaChave.
            if (HashSeriesQueNaoLevam.Count > 0)
                lst_aux.RemoveAll(
                                x => HashSeriesQueNaoLevam.Contains(Faturacao.DBASE.Models.Documentos.SerieConfig.CriaChave(x.TipoDoc, x.Serie))
                                    );
            DateTime now_aux = DateTime.Now;

            Dictionary<string, List<LinhaPendentes>> dcIdDocLinhasDocumento = new Dictionary<string, List<LinhaPendentes>>();
            // When carregarLinhas is false the dictionary stays empty, so sales documents get no
            // observations later.
            if (carregarLinhas)
                dcIdDocLinhasDocumento = GetDcIdDocLinhasDocumento(DataInicio, DataFim, CnnIdent);

            Dictionary<string, List<LinhasLiq>> lstDetalhesRecLocal = new Dictionary<string, List<LinhasLiq>>();
            if (!ignoraDetalhesLiq)
            {
                // The upper date for receipt details is the later of today and DataFim. For
                // example, if DataFim is last month, today is used. If DataFim is next month,
                // DataFim is used.
                DateTime MinDate = new DateTime(now_aux.Year, now_aux.Month, now_aux.Day);
                if (MinDate < DataFim.Date)
                    MinDate = DataFim.Date;
                lstDetalhesRecLocal = GetDcIdLinhasRecibosSemValores(DataInicio, MinDate, CnnIdent);
            }

            Dictionary<string, ExtratoDocumentosContaCorrente> hashAnuladoDc = new Dictionary<string, ExtratoDocumentosContaCorrente>();
            //Verificar documentos que estão anulados em Úncio de Documentos
            HashSet<string> HashAnuladoIdDc = new HashSet<string>(lst_aux.FindAll(x => x.Anulado == true).Select(x => x.IdDoc));
            //Colocar a anulado a true
            foreach (var x in lst_aux)
            {
                if (HashAnuladoIdDc.Contains(x.IdDoc))
                {
                    x.Anulado = true;
                    x.Total = 0;
                }
            }

            //Apagar das linhas de conta corrente
            foreach (var dc in lst_aux)
            {
                if (dc.Anulado == false)
                    continue;
                //Zerar os totais de anulados
                dc.Total = 0;
                if (!hashAnuladoDc.ContainsKey(dc.IdDoc))
                    hashAnuladoDc.Add(dc.IdDoc, dc);
                else
                    dc.IdDoc = null;
            }
            // Also removes any row that came from the service with a null id.
            lst_aux.RemoveAll(x => x.IdDoc == null);
            List<string> lstNifs = lst_aux.Select(x => x.Nif).Distinct().ToList();
            List<TipoDocNatureza> lstTiposDoc = Ws.GetNaturezaDocs(out ErroServico);
            // ToDictionary throws if the natures list has the same document type twice.
            Dictionary<string, string> hashNatureza = lstTiposDoc.ToDictionary(x => x.Documento, y => y.Natureza);
            HashSet<string> hashDocRecibosC = Cons.GetTiposDocsRecibos();
            HashSet<string> hashsetDocVendasCativos = Cons.GetTiposDocsVendas();
            HashSet<string> hashTiposInternos = Cons.GetTiposDocInternos();
            // Nature "D" types count as debit and "C" types as credit. A type with any other
            // nature adds nothing to the totals or the balance, but it still appears as a detail
            // line with zero debit and credit.
            List<string> lstDocsDebito = lstTiposDoc.FindAll(x => x.Natureza == "D").Select(x => x.Documento).ToList();
            List<string> lstDocsCredito = lstTiposDoc.FindAll(x => x.Natureza == "C").Select(x => x.Documento).ToList();
            bool BoolExistemPendentes = lst_aux.Exists(x => hashTiposInternos.Contains(x.TipoDoc));
            Dictionary<string, List<LinhaPendentes>> nifLinhasPen = new Dictionary<string, List<LinhaPendentes>>();

            // Pending lines are loaded only when lines are requested and at least one
            // internal-type document is present.
            if (carregarLinhas & BoolExistemPendentes)
                nifLinhasPen = GetDcNifLinhasPendendentes(CnnIdent);

            foreach (var Nif in lstNifs)
            {
                List<ExtratoDocumentosContaCorrente> extratos_aux = lst_aux.FindAll(x => x.Nif == Nif);
                if (extratos_aux.Count == 0)
                    continue;

                // Name and entity code in the header come from the first document of the NIF.
                ExtratoDocumentosContaCorrente ede =
                    extratos_aux.FirstOrDefault();
                // Each total is rounded to 2 places before summing, and the sums are rounded
                // again. The credit total is taken as an absolute value. For example, debits
                // 120.50 and 30.00 with a credit of -50.25 give Debito 150.50, Credito 50.25 and
                // Saldo 100.25.
                double totalDebito_aux =
                    extratos_aux.FindAll(x => lstDocsDebito.Contains(x.TipoDoc)).Sum(x => x.Total.Arredonda(2));
                double totalCredito_aux =
                    extratos_aux.FindAll(x => lstDocsCredito.Contains(x.TipoDoc)).Sum(x => x.Total.Arredonda(2));

                totalDebito_aux = totalDebito_aux.Arredonda(2);
                totalCredito_aux = totalCredito_aux.Arredonda(2);
                totalCredito_aux = Math.Abs(totalCredito_aux);

                double saldoNif_aux = (totalDebito_aux - totalCredito_aux).Arredonda(2);
                ContaCorrenteEstruturada cce_aux = new ContaCorrenteEstruturada();
                cce_aux.LinhaCabecalho.NifCliente = Nif;
                cce_aux.LinhaCabecalho.Credito = totalCredito_aux;
                cce_aux.LinhaCabecalho.Debito = totalDebito_aux;
                cce_aux.LinhaCabecalho.Documento = "";
                cce_aux.LinhaCabecalho.NomeCliente = ede.NomeCliente;
                cce_aux.LinhaCabecalho.Saldo = saldoNif_aux;
                cce_aux.LinhaCabecalho.TipoDoc = "";
                cce_aux.LinhaCabecalho.Serie = "";
                cce_aux.LinhaCabecalho.IdDoc = "";
                cce_aux.LinhaCabecalho.Obs = "";
                cce_aux.LinhaCabecalho.CodEntidade = ede.CodEntidade;
                // The running balance is built in decimal from unrounded totals. The last detail
                // Saldo can therefore differ slightly from the header Saldo.
                decimal saldoAcumulado_aux = 0;

                foreach (var ex in extratos_aux)
                {
                    ContaCorrente cc = new ContaCorrente();
                    cc.NomeCliente = ex.NomeCliente;
                    cc.Numero = ex.Numero;
                    cc.Serie = ex.Serie;
                    cc.Documento = ex.Documento;
                    cc.IdDoc = ex.IdDoc;
                    cc.TipoDoc = ex.TipoDoc;
                    cc.DataDoc = ex.DataDoc;
                    cc.NifCliente = ex.Nif;
                    decimal debito_aux2 = 0;
                    decimal credito_aux2 = 0;
                    cc.Pendente = ex.Pendente;

                    if (lstDocsDebito.Contains(ex.TipoDoc))
                        debito_aux2 = (decimal)ex.Total;
                    if (lstDocsCredito.Contains(ex.TipoDoc))
                        credito_aux2 = Math.Abs((decimal)ex.Total);

                    if (debito_aux2 != decimal.Zero)
                        saldoAcumulado_aux = saldoAcumulado_aux + debito_aux2;
                    if (credito_aux2 != decimal.Zero)
                        saldoAcumulado_aux = saldoAcumulado_aux - credito_aux2;

                    cc.Debito = (double)debito_aux2;
                    cc.Credito = (double)credito_aux2;
                    cc.Saldo = (double)saldoAcumulado_aux;
                    cc.Obs = "";
                    // Observations follow the first category that matches, in this order:
                    // internal, sales, receipt. Any other type keeps an empty Obs.
                    if (hashTiposInternos.Contains(cc.TipoDoc))
                    {
                        if (nifLinhasPen.ContainsKey(cc.NifCliente))
                        {
                            List<LinhaPendentes> val = nifLinhasPen[cc.NifCliente];
                            // Only descriptions belonging to this document are joined with "; ".
                            // ListaPen, however, gets the NIF's whole pending list.
                            List<string> lst_Descricoes =
                                val.FindAll(x => x.IdDoc == cc.IdDoc).Select(y => y.Descricao).ToList();
                            cc.Obs = string.Join("; ", lst_Descricoes);
                            cc.ListaPen = val;
                        }
                    }
                    else if (hashsetDocVendasCativos.Contains(cc.TipoDoc))
                    {
                        // Sales lines are found by document id, their descriptions are joined with
                        // line breaks, and that list becomes ListaPen.
                        if (dcIdDocLinhasDocumento.ContainsKey(cc.IdDoc))
                        {
                            List<LinhaPendentes> val = dcIdDocLinhasDocumento[cc.IdDoc];
                            List<string> lst_Descricoes =
                                val.FindAll(x => x.IdDoc == cc.IdDoc).Select(y => y.Descricao).ToList();
                            cc.Obs = string.Join(Environment.NewLine, lst_Descricoes);
                            cc.ListaPen = val;
                        }
                    }
                    else if (hashDocRecibosC.Contains(cc.TipoDoc))
                    {
                        if (lstDetalhesRecLocal.ContainsKey(cc.IdDoc))
                        {
                            List<LinhasLiq> listaLinhasLiq = lstDetalhesRecLocal[cc.IdDoc];
                            StringBuilder sb = new StringBuilder();
                            // Each settled source document of the receipt becomes one line in the
                            // form "type series\number".
                            foreach (LinhasLiq linhalocal in listaLinhasLiq)
                            {
                                string tipodoc = linhalocal.TipoDocOrig;
                                string serie = linhalocal.SerieOrig;
                                int numero = linhalocal.NumDocOrig;
                                sb.AppendLine(string.Format("{0} {1}\\{2}", tipodoc, serie, numero));
                            }
                            cc.Obs = sb.ToString();
                        }
                    }
                    // The uncollectable flag is copied for every document, whatever its category.
                    cc.Incobravel = ex.Incobravel;
                    cce_aux.LinhasDetalhe.Add(cc);
                }
                lstEstruturada.Add(cce_aux);
            }

            return lstEstruturada;
        }
        #endregion
    }
}
