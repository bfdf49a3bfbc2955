/*
 * Creates Multibanco references for invoicing documents and for candidaturas with the IFTHENPAY
 * Generator, and saves them through ReferenciasDocService or ReferenciaMBCandidaturaService. It
 * also reads paid references back from the ifthenpay web service and matches them to documents
 * that still have a pending amount. The constructor loads the configuration once into _conf, and
 * every method reads its entity, sub-entity and key from there. CriaReferencias calls
 * CriarReferencia for each document, and CriarReferencia calls SaveReferencia.
 * GetListaPagamentosParaRecibo calls the static GetPagamentos, regroups each reference into the
 * spaced form that SaveReferencia stores, maps the references to document ids and reloads pending
 * values before it builds DadosMB rows.
 */
using Faturacao.DBASE;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.Helpers;
using Faturacao.Services;
using IFTHENPAY;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Faturacao.ExternalServices.Multibanco
{
    public class IFThenpayAPIservice : IReferenciasMultibanco
    {
        /// <summary>
        /// These wrapper fragments are removed from the response body in GetPagamentos so that only
        /// the JSON array is left. The three element openings cover both namespaced forms and the
        /// plain form.
        /// </summary>
        private const string headerUm = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

        private const string headerDois = "<string xmlns=\"https://www.ifthensoftware.com/\">";

        private const string headerDois1 = "<string xmlns=\"https://www.ifthenpay.com/\">";

        private const string headerDois2 = "<string>";

        /// <summary>
        /// Line breaks between the wrapper and the JSON are removed as well.
        /// </summary>
        private const string schars = "\r\n";

        private const string footer = "</string>";

        /// <summary>
        /// Never null after the constructor. With no stored configuration every field is an empty
        /// string, so ConfiguracaoValida returns false.
        /// </summary>
        private IFTHENPAYConfigNew _conf;

        public IFThenpayAPIservice()
        {
            // Carrega dados de configuração
            ConfigMultibancoService _cms = new ConfigMultibancoService();
            // If nothing is stored, the fallback to an empty IFTHENPAYConfigNew lets the other
            // methods read fields without null checks on the properties.
            _conf = _cms.GetConfiguracao<IFTHENPAYConfigNew>();
            if (_conf == null)
            {
                _conf = new IFTHENPAYConfigNew();
            }
        }

        public string GetServiceName()
        {
            return "IFThenPay";
        }

        /// <summary>
        /// Funcao que permite criar uma referencia multibanco para o ifthenpay
        /// </summary>
        /// <param name="dataDoc">data do documento</param>
        /// <param name="idDoc">id do documento</param>
        /// <param name="serieDoc">serie do documento</param>
        /// <param name="valorDoc">valor do documento</param>
        /// <param name="numeroDoc">numero do documento</param>
        /// <param name="tipoDoc">tipo do documento</param>
        /// <param name="utilizadorLog">utilizador que estah no login</param>
        /// <returns></returns>  
        public APIResponse<string> CriarReferencia(DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string tipoDoc, string utilizadorLog, decimal? valorPagar, string processo)
        {
            Generator _generator = new Generator();
            // The seed is the next number of the references generated for documents, so documents
            // of other series or years with the same number and amount get other references. The
            // value passed is the document total; valorPagar and processo are ignored here.
            Generator.GeneratorResult result = _generator.Generate(_conf.Entidade, _conf.Subentidade, new ReferenciasDocService().GetProximoNumero().ToString(), (decimal)valorDoc);

            // A successful generation is saved before the method returns. If the save throws, the
            // caller gets Success false with the exception message. Every outcome carries HTTP
            // status OK, so callers must check Success.
            if (result.Success)
            {
                try
                {
                    // The stored entity is the configured Entidade. The reference is saved as the
                    // Generator returned it, and SaveReferencia spaces it out if it has 9
                    // characters.
                    SaveReferencia(result.Result, "", dataDoc, idDoc, serieDoc, valorDoc, numeroDoc, _conf.Entidade, utilizadorLog);
                    return new APIResponse<string>(result.Result, true, result.Message, "", System.Net.HttpStatusCode.OK);
                }
                catch(Exception e)
                {
                    return new APIResponse<string>("", false, e.Message, "", System.Net.HttpStatusCode.OK);
                }                
            }
            return new APIResponse<string>("", false, result.Message, "", System.Net.HttpStatusCode.OK);
        }

        /// <summary>
        /// Works out the amount payable with the fine and groups a 9-character reference into three
        /// blocks. It then saves a ReferenciaGeradaDocFat with Servico 1 and returns it with the ID
        /// assigned by the save.
        /// </summary>
        public DBASE.Models.ReferenciaGeradaDocFat SaveReferencia(string referenciaGerada, string idExterno, DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string entidade, string utilizadorLog)
        {

            // Calcular Multa

            string dadosConn = InovarMais.Core.SQL.GetConnectionString(InovarMais.Core.Shared.BdItem.Ctl);
            MultasServices _srv = new MultasServices(dadosConn);
            // Fines are read through the connection string of the Ctl database.
            List<Multa> lstMultes = _srv.GetMultas();

            // Only the first fine whose DiaDe is 11 is used. With no such fine the rate stays 0
            // and the amount payable equals the document amount.
            Multa multaQuebrar = lstMultes.FirstOrDefault(x => x.DiaDe == 11);
            decimal taxaMulta = 0;
            if (multaQuebrar != null)
            {
                taxaMulta = multaQuebrar.Taxa;
            }

            decimal cem = 100;
            decimal valor = (decimal)valorDoc;

            // The divisor is 100, so Taxa is a percentage: a rate of 5 on 200.00
            // gives 210.00.
            decimal valorPagampentoMBComMulta = taxaMulta == 0 ? valor : (1 + (taxaMulta / cem)) * valor;
            // The amount with the fine is rounded to two decimals by Utils.Arredonda before it is
            // stored.
            valorPagampentoMBComMulta = Faturacao.Helpers.Utils.Arredonda(valorPagampentoMBComMulta, 2);

            // save

            ReferenciasDocService _refSer = new ReferenciasDocService();

            // Example: "123456789" becomes "123 456 789". References of any other length are
            // stored unchanged. GetListaPagamentosParaRecibo regroups incoming references the same
            // way so the strings match.
            if (referenciaGerada.Length == 9)
            {
                String str1 = new string(referenciaGerada.Take(3).ToArray());
                String str2 = new string((referenciaGerada.Skip(3)).Take(3).ToArray());
                String str3 = new string((referenciaGerada.Skip(6)).Take(3).ToArray());
                referenciaGerada = string.Format("{0} {1} {2}", str1, str2, str3);
            }

            // ValorTotalReferenciaGerada keeps the plain document amount and
            // ValorTotalReferenciaGeradaAuxDois the amount with the fine. Servico is 1 here and 2
            // in IFThenpayAPIserviceMZ. IdExterno is always stored empty, whatever idExterno
            // holds.
            var _ref = new DBASE.Models.ReferenciaGeradaDocFat
            {
                Data = dataDoc,
                IDDoc = idDoc,
                ReferenciaGerada = referenciaGerada,
                CreatedOn = DateTime.Now,
                Serie = serieDoc,
                Numero = numeroDoc.ToString(),
                ValorTotalReferenciaGerada = (decimal)valorDoc,
                ValorTotalReferenciaGeradaAuxDois = valorPagampentoMBComMulta,
                ValorTotalReferenciaGeradaAuxUm = 0,
                Deleted = false,
                ReferenciaGeradaAuxDois = "",
                ModifiedOn = System.DateTime.Now,
                ModifiedBy = utilizadorLog,
                TaxaDeCambio = 0,
                Servico = 1,
                IdExterno = "",
                Entidade = entidade
            };

            var res = _refSer.Save(_ref, utilizadorLog);

            // The ID comes from the save result, so the returned record points at the stored row.
            _ref.ID = res.ID;

            return _ref;

        }

        public APIResponse<string> CancelaReferenciaIdDoc(string idDoc)
        {
            return new APIResponse<string>("", true, "", "", System.Net.HttpStatusCode.OK);

        }

        /// <summary>
        /// All three of Entidade, Subentidade and APIKey must be non-empty. Entidade2 and
        /// Subentidade2 are not checked.
        /// </summary>
        public bool ConfiguracaoValida()
        {
            if (_conf == null || string.IsNullOrEmpty(_conf.Entidade) || string.IsNullOrEmpty(_conf.Subentidade) || string.IsNullOrEmpty(_conf.APIKey))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a blank configuration object with every field set to an empty string.
        /// </summary>
        public object GetObjectConfigStruct()
        {
            return new IFTHENPAYConfigNew();
        }

        /// <summary>
        /// The progress range is one step longer than the list. For 3 documents the range is 0..4:
        /// the loop reports 1, 2 and 3, and "Concluido" reports 4. A failed document does not stop
        /// the loop; its message is collected, and Success is true only when no document failed.
        /// Each call passes a null valorPagar and an empty processo.
        /// </summary>
        public APIResponse<List<string>> CriaReferencias(List<DocumentosHistorico> lst, string utilizadorLog, InovarMais.Core.Shared.ProgressReporter pBar)
        {
            List<string> retMensagens = new List<string>();

            int total = lst.Count + 1;
            int index = 0;

            pBar.SetMinMaxProgressBar(0, total);
            pBar.ReportProgress(index, "", "Carregar dados...");

            foreach (var doc in lst)
            {
                var resC = CriarReferencia(doc.DataDoc, doc.Iddoc, doc.Serie, doc.ValorTotal, doc.NumDoc, doc.TipoDoc, utilizadorLog, null, "");
                if (!resC.Success)
                    retMensagens.Add(resC.Message);
                index++;
                pBar.ReportProgress(index, "", "Processados " + index + " de " + lst.Count);
            }

            pBar.ReportProgress(total, "", "Concluido");

            return new APIResponse<List<string>>(retMensagens, retMensagens.Count == 0, "", "", System.Net.HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns one DadosMB row for each payment whose reference maps to a document that is not
        /// cancelled and still has a non-zero pending value. Errors from the invoicing service are
        /// thrown, and errors from GetPagamentos propagate.
        /// </summary>
        public List<DadosMB> GetListaPagamentosParaRecibo(DateTime de, DateTime ate, AcessoServico acesso)
        {
            List<DadosMB> lstRef = new List<DadosMB>();

            // The end of the range moves to 23:59:59 on the day of ate, so payments made late that
            // day are included. The start de is used as given.
            DateTime ateMax = new DateTime(ate.Year, ate.Month, ate.Day, 23, 59, 59);

            // Obtem Pagamentos MB

            var values = GetPagamentos(_conf.APIKey, _conf.Entidade, _conf.Subentidade, de, ateMax);
            // Payment entries that carry an error message are discarded.
            values.RemoveAll(x => !string.IsNullOrEmpty(x.MensagemErro));

            // obtem documentos associados sera com chave ref
            if (!values.Any())
                return lstRef;

            foreach (var valor in values)
            {
                string refC = valor.Referencia;
                // The same 3-3-3 grouping as SaveReferencia, so the strings match the stored
                // ReferenciaGerada values.
                if (refC.Length == 9)
                {
                    String str1 = new string(refC.Take(3).ToArray());
                    String str2 = new string((refC.Skip(3)).Take(3).ToArray());
                    String str3 = new string((refC.Skip(6)).Take(3).ToArray());
                    valor.Referencia = string.Join(" ", str1, str2, str3);
                }
            }

            var refsC = values.Select(x => x.Referencia);
            // The lookup uses the year of ate and returns a map from reference to document id.
            Dictionary<string, string> mapRef = new ReferenciasDocService().GetDocumntosDasReferencias(refsC.ToList(), ate.Year);

            // Refs encontradas

            List<string> refsEncontradas = mapRef.Values.ToList();
            // Refs nao encontradas

            List<string> refsNEncontradas = mapRef.Keys.ToList();
            // References not found under ate's year are looked up again under the year before.
            // Those hits are merged into mapRef, so the later steps see both years.
            IEnumerable<string> refsNaoPesquisar = refsC.Except(refsNEncontradas);

            if (refsNaoPesquisar.Any())
            {
                Dictionary<string, string> mapRef2 = new ReferenciasDocService().GetDocumntosDasReferencias(refsNaoPesquisar.ToList(), ate.Year - 1);
                foreach (var rf in mapRef2)
                {
                    mapRef[rf.Key] = rf.Value;
                }
            }

            // Documentos com valores pendentes

            List<string> ids = mapRef.Values.ToList();
            // With no matched document there is nothing to show, and no call is made to the
            // invoicing service.
            if (ids.Count == 0)
                return lstRef;


            WsFaturacaoDocumentosV2 _fatDocs = new WsFaturacaoDocumentosV2(acesso);

            DateTime dtMaxAtual = new DateTime(DateTime.Now.Year, 12, 31);

            var lstTipos = acesso.GetTiposDocsFaturas();
            // Filters on document date from 1 January 2000 to 31 December of the current year,
            // limited to invoice document types and to the matched ids.
            DadosFiltro filtrosImp = new DadosFiltro(new List<string>(), new DateTime(2000, 1, 1), dtMaxAtual, true, lstTipos.ToList(), ids, DadosFiltro.DataPesquisa.DataDoc);

            string erroC = "";
            // The service reports errors through erroC instead of throwing, so any non-empty
            // message is turned into an exception here.
            var lstHis = _fatDocs.GetDocumentosHistorico(ref erroC, filtrosImp);
            if (!string.IsNullOrEmpty(erroC))
                throw new Exception(erroC);

            // Only documents that are not cancelled and still have a non-zero pending value are
            // kept. Payments for any other document are skipped in the final loop because docC is
            // null.
            var lstHistC = lstHis.FindAll(x => x.ValorPendente != 0 && !x.Anulado);
            if (lstHistC.Count > 0)
            {
                var idsVparC = lstHistC.Select(x => x.Iddoc).ToList();
                var vlsPendentesC = _fatDocs.ValorPendente(idsVparC, true, out erroC);
                if (!string.IsNullOrEmpty(erroC))
                    throw new Exception(erroC);

                Dictionary<string, ValorPendente> mapaValoresPendentes = new Dictionary<string, ValorPendente>();
                foreach (var vpendente in vlsPendentesC)
                {
                    // Keyed by IdDoc. If an id appears twice, the later entry overwrites the
                    // earlier one.
                    mapaValoresPendentes[vpendente.IdDoc] = vpendente;
                }

                // atribui Valores pendentes.

                foreach (var doc in lstHistC)
                {
                    // ValorAPagar first takes the pending value from the history. When the service
                    // returned fresh values for the document, they replace the pending value, the
                    // total and ValorAPagar.
                    doc.ValorAPagar = doc.ValorPendente;

                    if (!mapaValoresPendentes.ContainsKey(doc.Iddoc))
                        continue;

                    var vpendente = mapaValoresPendentes[doc.Iddoc];
                    doc.ValorPendente = vpendente.Pendente;
                    doc.ValorTotal = vpendente.TotalDocumento;
                    doc.ValorAPagar = vpendente.Pendente;
                }
            }


            // retorna dados mb para exibição na página
            foreach (var valor in values)
            {
                if (!mapRef.ContainsKey(valor.Referencia))
                {
                    continue;
                }

                string idoc = mapRef[valor.Referencia];
                var docC = lstHistC.FirstOrDefault(x => x.Iddoc == idoc);
                if (docC == null)
                {
                    continue;
                }

                string processoC = docC.NomeEnt;
                string documento = docC.TipoDoc + " " + docC.NumDoc + "/" + docC.Serie;
                // The displayed Valor is the document total formatted with two decimals, not the
                // amount in the payment record. The decimal separator follows the current culture.
                double pagamentoDouble = docC.ValorTotal;
                string dtPagamento = valor.DtHrPagamento;
                DateTime dataDocC = docC.DataDoc;

                // wrapper para mantencao de dados legados
                Documento legDocMB = new Documento(docC);
                // The legacy Documento wrapper is built from the history entry and marked as paid
                // by Multibanco.
                legDocMB.ModoPag = "MB";

                var dadosMb = new DadosMB
                {
                    Data = dataDocC,
                    DataPagamento = dtPagamento,
                    Documento = documento,
                    Processo = processoC,
                    Referencia = valor.Referencia,
                    IDDocumento = idoc,
                    Valor = pagamentoDouble.ToString("0.00"),
                    NomeCliente = docC.NomeEnt,
                    NIF = docC.NIF,
                    DocumentoPrimavera = legDocMB

                };
                lstRef.Add(dadosMb);
            }

            return lstRef;

        }

        public string GetEntidade()
        {
            // Returns an empty string when _conf is null, the same fallback the next two getters
            // use.
            if (_conf == null)
                return "";
            return _conf.Entidade;
        }

        public string GetEntidade2()
        {
            if (_conf == null)
                return "";
            return _conf.Entidade2;
        }

        public string GetSubEntidade2()
        {
            if (_conf == null)
                return "";
            return _conf.Subentidade2;
        }

        /// <summary>
        /// Queries the ifthenpay getPaymentsJson endpoint for payments in a date range and returns
        /// them as Pagamento objects. It throws on transport errors and on any non-200 status.
        /// </summary>
        public static List<Pagamento> GetPagamentos(string apikey, string entidade, string subEntidade, DateTime de, DateTime ate)
        {
            // A two-character sub-entity is padded on the right to three characters, so "12"
            // becomes "120". Other lengths are sent as they are.
            if (subEntidade.Length == 2)
                subEntidade = subEntidade.PadRight(3, '0');
            Utils.CheckTLS();

            // Dates go out as day-month-year with a 24-hour clock. For example, 5 March 2024 at
            // 14:07 becomes "05-03-2024 14:07:00".
            string deStr = de.ToString("dd-MM-yyyy HH:mm:ss");
            string ateStr = ate.ToString("dd-MM-yyyy HH:mm:ss");

            // The base URL comes from the IFThenpay.Url setting, with the public ifthenpay address
            // as the default.
            var client = new RestClient(Settings.Get("IFThenpay.Url", "https://www.ifthenpay.com"));
            var request = new RestRequest("IfmbWS/IfmbWS.asmx/getPaymentsJson", Method.GET);
            request.AddQueryParameter("chavebackoffice", apikey);
            request.AddQueryParameter("entidade", entidade);
            request.AddQueryParameter("subentidade", subEntidade);
            request.AddQueryParameter("dtHrInicio", deStr);
            request.AddQueryParameter("dtHrFim", ateStr);
            // referencia and valor are sent as empty strings; only the key, the entities and the
            // dates carry values.
            request.AddQueryParameter("referencia", "");
            request.AddQueryParameter("valor", "");

            var res = client.Execute(request);
            // A transport failure keeps the original exception as the inner exception. A non-200
            // reply reports the numeric status and the response body.
            if (res.ErrorException != null)
                throw new Exception("Erro IfThenPay: " + res.ErrorMessage, res.ErrorException);
            else if (res.StatusCode != HttpStatusCode.OK)
                throw new Exception("Erro IfThenPay HTTP " + (int)res.StatusCode + ": " + res.Content);

            // The body is treated as text. The XML wrapper and line breaks are stripped before the
            // JSON is parsed.
            string stringJson = res.Content;
            stringJson = stringJson.Replace(headerUm, "");
            stringJson = stringJson.Replace(headerDois, "");
            stringJson = stringJson.Replace(headerDois1, "");
            stringJson = stringJson.Replace(headerDois2, "");
            stringJson = stringJson.Replace(schars, "");
            stringJson = stringJson.Replace(footer, "");

            var values = JsonConvert.DeserializeObject<Pagamento[]>(stringJson);
            return values.ToList();
        }

        /// <summary>
        /// Returns an existing reference for the candidatura if there is one; otherwise it takes
        /// the next number for year, entity and sub-entity, generates a reference and saves it. The
        /// amount in the response is always the one passed in, including when an existing reference
        /// is returned.
        /// </summary>
        public APIResponse<GenericMBConfig> CriarReferenciaMBgenerica(string subEntidade, string entidade, int ano, double valorDoc, int idCandidatura, string utilizadorLog)
        {
            // The lookup, the number increment and the save all run under one static lock, so
            // concurrent calls in this process cannot take the same last number.
            lock (_lock)
            {
                var refMB = new ReferenciaMBCandidaturaService();
                var ultRef = refMB.GetByIdCandidatura(idCandidatura);

                decimal valorDecimal = (decimal)valorDoc;

                if (ultRef != null)
                {
                    return new APIResponse<GenericMBConfig>(new GenericMBConfig(ultRef.Entidade, ultRef.Referencia, valorDecimal), true, "Referência já existente", "", System.Net.HttpStatusCode.OK);
                }
                // Example: if the last number stored for the year, entity and sub-entity is 41,
                // the Generator seed is "42".
                int ultNumero = refMB.GetUltimoNumero(ano, entidade, subEntidade);
                ultNumero++;


                Generator _generator = new Generator();
                Generator.GeneratorResult result = _generator.Generate(entidade, subEntidade, ultNumero.ToString(), valorDecimal);

                if (result.Success)
                {
                    try
                    {
                        // The year and number are saved together with the reference and the
                        // candidatura id while the lock is still held.
                        refMB.Save(ano, ultNumero, result.Result, entidade, subEntidade, idCandidatura, valorDecimal, utilizadorLog);
                        return new APIResponse<GenericMBConfig>(new GenericMBConfig(entidade, result.Result, valorDecimal), true, result.Message, "", System.Net.HttpStatusCode.OK);
                    }
                    catch (Exception e)
                    {
                        return new APIResponse<GenericMBConfig>(null, false, e.Message, "", System.Net.HttpStatusCode.OK);
                    }
                }
                return new APIResponse<GenericMBConfig>(null, false, result.Message, "", System.Net.HttpStatusCode.OK);
            }
            
        }

        /// <summary>
        /// Static, so the lock is shared by every instance of the service.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// One entry of the getPaymentsJson array. Every field except SubEntidade and DtHorateste
        /// is a string, including the amounts. MultibancoAutoStart also passes lists of these to
        /// its subscribers.
        /// </summary>
        public class Pagamento
        {
            public string Entidade { get; set; }
            public object SubEntidade { get; set; }
            public string Referencia { get; set; }
            public string Valor { get; set; }
            public string Id { get; set; }
            public string DtHrPagamento { get; set; }
            public string Processamento { get; set; }
            public string Terminal { get; set; }
            public string Tarifa { get; set; }
            public string ValorLiquido { get; set; }
            public string CodigoErro { get; set; }
            public string MensagemErro { get; set; }
            public DateTime DtHorateste { get; set; }
        }


    }

    /// <summary>
    /// Configuration loaded by IFThenpayAPIservice. Entidade2 and Subentidade2 are only exposed
    /// through getters and are not part of the validity check.
    /// </summary>
    public class IFTHENPAYConfigNew
    {
        public string Entidade { get; set; }
        public string Subentidade { get; set; }
        public string APIKey { get; set; }
        public string Subentidade2 { get; set; }
        public string Entidade2 { get; set; }

        public IFTHENPAYConfigNew()
        {
            Entidade = "";
            Subentidade = "";
            APIKey = "";
            Subentidade2 = "";
            Entidade2 = "";
        }
    }
}
