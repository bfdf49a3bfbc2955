/*
 * Handles three jobs against the access configuration row with id 1 and the remote invoicing
 * services: paid pre-registrations, checks on student documents and accounts, and credit notes. A
 * paid Multibanco reference goes through AtualizaPreInscricaoPaga in four steps: read the unpaid
 * local reference rows, fetch the candidate's billing data over REST with
 * GetDadosCantidaturasParaFaturar, create the invoice, then report the payment back.
 * GetCodigosClientesParaContaCorrente builds the key list that DocumentoPertenceAoAluno matches
 * documents against. Both choose between NIF and client code with the same hClientesVerPorCodigo
 * test. Most methods read the configuration again on every call and signal failure through false,
 * empty or error results.
 */
using Faturacao.API.V1;
using Faturacao.Helpers;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net;
using static Faturacao.DBASE.Services.Documentos.DocumentosGeralService;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Models.Multibanco;
using Faturacao.DBASE.Services;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {
        /// <summary>
        /// Fetches the billing data of one candidature from the students endpoint in the
        /// configuration row. A missing row and a blank endpoint give the same error text.
        /// </summary>
        public APIAlunosResponse<CandidaturasDadosFaturar> GetDadosCantidaturasParaFaturar(string cnnIdent, int idCandidatura)
        {
            AcessoAoServico acs = new AcessoAoServico(cnnIdent);

            AcessoServico Ac = acs.Get(1);
            if (Ac == null)
                return APIAlunosResponse<CandidaturasDadosFaturar>.FromError("Não existe configuração para aceder à faturação");

            string EndPoint_Alunos = Ac.EndPoint_Alunos;
            if (string.IsNullOrWhiteSpace(EndPoint_Alunos))
                return APIAlunosResponse<CandidaturasDadosFaturar>.FromError("Não existe configuração para aceder à faturação");

            try
            {

                RestClient c = new RestClient(EndPoint_Alunos);
                RestRequest r = new RestRequest($"api/faturacaoweb/preinscricao/dadosfaturar/{idCandidatura}", Method.GET);
                r.RequestFormat = DataFormat.Json;
                r.AddHeader("apikey", "YOUR_API_KEY");
                // The JSON body is read into the same response wrapper this method returns, so the
                // remote Ok, Message and Value are passed through unchanged.
                IRestResponse<APIAlunosResponse<CandidaturasDadosFaturar>> response = c.Execute<APIAlunosResponse<CandidaturasDadosFaturar>>(r);

                if (!response.Data.Ok)
                {
                    return APIAlunosResponse<CandidaturasDadosFaturar>.FromError(response.Data.Message);
                }

                return APIAlunosResponse<CandidaturasDadosFaturar>.FromOk(response.Data.Value);

            }
            catch (Exception ex)
            {
                return APIAlunosResponse<CandidaturasDadosFaturar>.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Marks a pre-registration as paid for a Multibanco reference: invoices the candidate and
        /// then records the payment in the students system. The invoice is created before that
        /// update, so a failed update can leave an invoice that exists but is not linked.
        /// </summary>
        public APIAlunosResponse<Documento> AtualizaPreInscricaoPaga(string cnnIdent, string referenciaMB)
        {
            try
            {

                var referenciaMBCandidaturaService = new DBASE.Services.Multibanco.ReferenciaMBCandidaturaService();
                List<ReferenciaMBCandidatura> refMB = referenciaMBCandidaturaService.GetRefenciasPorPagar(referenciaMB);
                // An unknown or already paid reference is reported as Ok with a null document, so
                // callers treat it as nothing to do and not as a failure.
                if (refMB.Count == 0)
                    return APIAlunosResponse<Documento>.FromOk($"Não existe a referência {referenciaMB} ou já está paga", null);

                // Several rows for one reference are accepted only if they all belong to one
                // candidature. Rows for candidatures 7 and 9, for example, give a Distinct count
                // of 2 and are rejected.
                var candidaturas = refMB.Select(x => x.IdCandidatura).Distinct();
                if (candidaturas.Count() > 1)
                    return APIAlunosResponse<Documento>.FromError($"A referência {referenciaMB} existe para duas candidaturas diferentes");

                // The last row supplies both the candidature id and the amount to invoice. With
                // rows valued 20 and 25, the invoice is for 25.
                var dados = refMB.Last();
                var dadosFaturar = GetDadosCantidaturasParaFaturar(cnnIdent, dados.IdCandidatura);
                if (!dadosFaturar.Ok)
                    return APIAlunosResponse<Documento>.FromError($"Referência {referenciaMB}, erro: {dadosFaturar.Message}");

                var candidaturasNomeNif = dadosFaturar.Value;
                APIResponse<Documento> result = FaturarPreInscricao(cnnIdent, dados.Valor, candidaturasNomeNif);
                if (result.Dados == null)
                    return APIAlunosResponse<Documento>.FromError($"Erro ao criar documento. Referência {referenciaMB}, erro: {result.Message}");

                var candidaturasDadosPagamento = new CandidaturasDadosPagamento();
                candidaturasDadosPagamento.Id = candidaturasNomeNif.Id;
                candidaturasDadosPagamento.IdDocumento = result.Dados.IDdoc;
                // The invoice total, not the reference amount, is what gets reported as paid.
                candidaturasDadosPagamento.Valor = (decimal)result.Dados.TotalDocumento;

                var atualizarCandidatura = RegistoPreIncricaoPagaAlunos(cnnIdent, candidaturasDadosPagamento);
                if (!atualizarCandidatura.Ok)
                {
                    var erroAtualizar = APIAlunosResponse<Documento>.FromError($"Não foi atualizada como paga a candidatura com a referência {referenciaMB}. erro: {atualizarCandidatura.Message}");
                    // The created document is still attached to the error so the caller can see
                    // that an invoice exists for this reference.
                    erroAtualizar.Value = result.Dados;
                    return erroAtualizar;
                }

                return APIAlunosResponse<Documento>.FromOk($"referência {referenciaMB} paga da candidatura com o nome {candidaturasNomeNif.Nome} e NIF {candidaturasNomeNif.Nif}", result.Dados);
            }
            catch (Exception ex)
            {
                // Unlike the other error paths, this one embeds the full exception text from
                // ToString.
                return APIAlunosResponse<Documento>.FromError($"Não foi atualizada como paga a candidatura com a referência {referenciaMB}. erro: {ex.ToString()}");
            }
        }


        /// <summary>
        /// Returns true only if the system is configured, the system NIF has access to the
        /// invoicing menu, and the first document found for idDocumento belongs to one of the
        /// student's keys. Every failed check returns false and none of them throws.
        /// </summary>
        public bool DocumentoPertenceAoAluno(string cnnIdent, int alunoId, string idDocumento)
        {
            if (string.IsNullOrEmpty(cnnIdent) || alunoId == 0 || string.IsNullOrWhiteSpace(idDocumento))
                return false;

            #region ---------------------- validar sistema ------------------------
            var sisAcesso = new AcessoAoServico(cnnIdent);

            var acsSistema = sisAcesso.Get(1);

            if (acsSistema == null) return false;
            #endregion

            WsGerais wsGerais = new WsGerais();
            if (!wsGerais.NifTemAcessoMenuFaturacao(acsSistema.Nif))
                return false;

            #region ---------------------- validar aluno ------------------------


            // The keys are NIFs, or client codes for systems in hClientesVerPorCodigo. The match
            // below has to use the same kind of key.
            var nifsAluno = GetCodigosClientesParaContaCorrente(cnnIdent, alunoId);
            if (nifsAluno.Count == 0)
                return false;


            ExternalServices.WebServiceFaturacao.Documentos.WsFaturacaoDocumentosV2 wsDoc = new ExternalServices.WebServiceFaturacao.Documentos.WsFaturacaoDocumentosV2(acsSistema);

            DadosFiltro filtro = new DadosFiltro(new List<string>() { idDocumento });
            string erro = "";
            List<DocumentosHistorico> lstDocumentos = wsDoc.GetDocumentosHistorico(ref erro, filtro);


            if (lstDocumentos.Count == 0)
                return false;

            // Only the first document returned by the history lookup is checked.
            var doc = lstDocumentos.First();

            // In code mode the document's Entidade is compared with the keys. Otherwise its NIF is
            // compared.
            if (hClientesVerPorCodigo.Contains(acsSistema.Nif))
            {
                if (nifsAluno.Contains(doc.Entidade))
                    return true;
            }
            else
            {
                if (nifsAluno.Contains(doc.NIF))
                    return true;
            }

            return false;

            #endregion
        }

        /// <summary>
        /// Builds the account keys of a student and of the student's financial guardians. An empty
        /// list means there is nothing to show, which happens when the configuration is missing,
        /// the student lookup gives null, or the student's key is blank or "0".
        /// </summary>
        public List<string> GetCodigosClientesParaContaCorrente(string cnnIdent, int alunoId)
        {
            var nifsPorVer = new List<string>();

             #region ---------------------- validar sistema ------------------------
            var sisAcesso = new AcessoAoServico(cnnIdent);

            var acsSistema = sisAcesso.Get(1);

            if (acsSistema == null) return nifsPorVer;
            #endregion

            #region ---------------------- Validar aluno ------------------------
            var numeroProcessoNifAluno = GetNumeroProcessoNifAluno(cnnIdent, alunoId);
            if (numeroProcessoNifAluno == null) return nifsPorVer;

            // Item2 is the student's NIF and Item1 the key used in code mode. The blank and "0"
            // check below applies to whichever of the two is chosen.
            string nifAluno = numeroProcessoNifAluno.Item2;
            if(hClientesVerPorCodigo.Contains(acsSistema.Nif))
                nifAluno = numeroProcessoNifAluno.Item1;


            if (string.IsNullOrWhiteSpace(nifAluno) || (nifAluno == "0")) return nifsPorVer;

            ResponsaveisFinanceiros responsaveisFinanceiros = new ResponsaveisFinanceiros(cnnIdent);

            // The student's own key goes first, followed by each financial guardian's NIF (its
            // client code where customers are keyed by code). Duplicates are kept, which is
            // harmless because callers only test Contains.
            nifsPorVer.Add(nifAluno);

            var responsaveis = responsaveisFinanceiros.GetResponsaveisAluno(alunoId);
            if (responsaveis.Any())
            {
                foreach (var r in responsaveis)
                {
                    nifsPorVer.Add(hClientesVerPorCodigo.Contains(acsSistema.Nif) ? r.CodEntidade : r.Nif);
                }
            }

            // Guardians with no NIF or code are dropped here. For example, a student key 123 with
            // guardian keys 456 and "" gives [123, 456].
            nifsPorVer.RemoveAll(x => string.IsNullOrWhiteSpace(x) || (x == "0"));

            return nifsPorVer;
            #endregion
        }
        /// <summary>
        /// Returns the structured current-account statement for a NIF. A blank or "0" NIF counts as
        /// success with an empty list, not as an error.
        /// </summary>
        public APIResponse<List<ContaCorrenteEstruturada>> GetContaCorrenteGeralByNIF(string cnnIdent, string nif)
        {
            var sisAcesso = new AcessoAoServico(cnnIdent);

            AcessoServico sisConfig = sisAcesso.Get(1);

            #region ---------------------- validar sistema ------------------------
            if (!Utils.TemDadosAcesso(sisConfig))
                return new APIResponse<List<ContaCorrenteEstruturada>>()
                {
                    Success = false,
                    Message = "Sem dados de acesso"
                };
            #endregion

            if (string.IsNullOrEmpty(nif) || nif == "0")
            {
                return new APIResponse<List<ContaCorrenteEstruturada>>()
                {
                    Success = true,
                    Message = "Sucesso",
                    Dados = new List<ContaCorrenteEstruturada>()
                };
            }

            // When either of these checks on the system NIF holds, the statement is built locally,
            // from a fixed start date to 31 December of the current year, and the remote service
            // is not called.
            if (UsaInovarSIGE(sisConfig.Nif) || UsaInovar_SAGE(sisConfig.Nif))
            {
                var contas = GetContaCorrenteGeral(cnnIdent, nif, new DateTime(2000, 1, 1), new DateTime(DateTime.Today.Year, 12, 31), false, true);
                return new APIResponse<List<ContaCorrenteEstruturada>>()
                {
                    Success = true,
                    Message = "Sucesso",
                    Dados = contas
                };
            }

            var rClient = new RestClient(sisConfig.WsUrl);
            // The remote call authenticates with HTTP basic auth, using the system NIF as user and
            // its Secret as password.
            rClient.Authenticator = new HttpBasicAuthenticator(sisConfig.Nif, sisConfig.Secret);

            var request = new RestRequest($"api/Primavera/Documentosv2/ExtratoCCGeral/{nif}", Method.GET);
            IRestResponse<ServerRequest<List<ContaCorrenteEstruturada>>> response = rClient.Execute<ServerRequest<List<ContaCorrenteEstruturada>>>(request);
            // A failure at the transport level, an unreadable body, and a failure reported by the
            // server are each returned with their own message.
            if (response.StatusCode != HttpStatusCode.OK)
                return new APIResponse<List<ContaCorrenteEstruturada>>()
                {
                    Success = false,
                    Message = response.StatusDescription
                };

            if (response.Data == null)
                return new APIResponse<List<ContaCorrenteEstruturada>>()
                {
                    Success = false,
                    Message = "Erro ao Processar Pedido"
                };

            if (!response.Data.Success)
                return new APIResponse<List<ContaCorrenteEstruturada>>()
                {
                    Success = false,
                    Message = response.Data.Message
                };

            List<ContaCorrenteEstruturada> lstContas = response.Data.Dados;
            if (lstContas.Count > 0)
            {
                DBASE.Services.Documentos.DocumentosGeralService documentosGeralService = new DBASE.Services.Documentos.DocumentosGeralService();
                HashSet<string> hIncobraveis = documentosGeralService.GetIdsDocsIncobraveis();

                foreach (var item in lstContas)
                {
                    // Lines whose document is in the uncollectable set are removed. The header
                    // totals are rebuilt only when something was removed, so in all other cases
                    // the server's header stays as it was. For example, debit lines of 100 and 50
                    // and a credit of 30, with the 50 removed, become Debito 100, Credito 30 and
                    // Saldo 70.
                    var qtd = item.LinhasDetalhe.RemoveAll(x => hIncobraveis.Contains(x.IdDoc));
                    if (qtd > 0)
                    {
                        item.LinhaCabecalho.Debito = item.LinhasDetalhe.Sum(x => x.Debito);
                        item.LinhaCabecalho.Credito = item.LinhasDetalhe.Sum(x => x.Credito);
                        item.LinhaCabecalho.Saldo = item.LinhaCabecalho.Debito - item.LinhaCabecalho.Credito;
                    }
                }
            }

            return new APIResponse<List<ContaCorrenteEstruturada>>()
            {
                Success = true,
                Message = "Sucesso",
                Dados = lstContas
            };
        }


        /// <summary>
        /// Reports whether the remote invoicing system has a client with this NIF. Any failed
        /// precondition gives false, the same answer as a client that is not found.
        /// </summary>
        public bool ExisteCliente(string cnnIdent, string nif)
        {
            if (string.IsNullOrEmpty(nif) || nif == "0") return false;

            var sisAcesso = new AcessoAoServico(cnnIdent);

            AcessoServico sisConfig = sisAcesso.Get(1);
            if (sisConfig == null) return false;


            #region ---------------------- validar sistema ------------------------
            if (!Utils.TemDadosAcesso(sisConfig))
                return false;
            #endregion

            WsGerais wsGerais = new WsGerais();
            if (!wsGerais.NifTemAcessoMenuFaturacao(sisConfig.Nif))
                return false;

            bool existe = false;
            ExternalServices.WebServiceFaturacao.Clientes.WsFaturacaoClientes wsClientes = new ExternalServices.WebServiceFaturacao.Clientes.WsFaturacaoClientes(sisConfig);
            string erro = "";
            // Existence is judged only by a non-null result. The error text is not used.
            DadosCliente dadosCliente = wsClientes.GetClienteNif(nif, out erro);
            existe = dadosCliente != null;

            return existe;
        }
        /// <summary>
        /// Returns the default series of the first document type configured with this code, or an
        /// empty string when none matches. Ac must not be null.
        /// </summary>
        public string GetSeriePorDefeito(AcessoServico Ac, string tipoDocumento)
        {
            string result = "";
            var get = Ac.TipoDocs.Find(x => x.CodTipoDoc == tipoDocumento);
            if (get != null)
                result = get.SeriePorDefeito;
            return result;
        }

        /// <summary>
        /// Builds credit notes for agenda lines that are flagged NC, already have a source document
        /// and have no credit note yet. The work is done only when Mocambique is true; otherwise,
        /// or when no line qualifies, the result is an empty list.
        /// </summary>
        public List<Documento> GeraListaNotasDeCredito(DateTime DataDocumento, List<DBASE.Models.Agenda.Agenda> LstAg, string CnnIdent, bool Mocambique, string tipoDoc)
        {
            List<Documento> lst = new List<Documento>();
            if (!Mocambique) return lst;

            if (LstAg.Count == 0) return lst;

            var AgendaService = new DBASE.Services.Agendas.AgendaService();

            List<int> lstIdAgenda = LstAg.Select(x => x.ID).ToList();
            var dicLinhas = AgendaService.GetDicIdAgendaLinhasAgenda(lstIdAgenda);
            var lstTodasLinhas = dicLinhas.SelectMany(x => x.Value).ToList();

            bool temNC = lstTodasLinhas.Exists(x => x.NC && string.IsNullOrWhiteSpace(x.IdDocNC) && !string.IsNullOrWhiteSpace(x.IDdoc));
            if (!temNC) return lst;

            var lstLinhasComNC = lstTodasLinhas.FindAll(x => x.NC && string.IsNullOrWhiteSpace(x.IdDocNC) && !string.IsNullOrWhiteSpace(x.IDdoc));

            // Ids of the source documents that need a note. They restrict which local sales
            // documents are loaded below.
            HashSet<string> hashIdsDoc = new HashSet<string>(lstLinhasComNC.Select(x => x.IDdoc).Distinct());

            var apiPlanoPagamento = new PlanosDePagamento(CnnIdent);

            AcessoAoServico acs = new AcessoAoServico(CnnIdent);

            AcessoServico sisConfig = acs.Get(1);


            var infoTipos = sisConfig.GetTiposDocs(new List<TipoDoc>()
            {
                TipoDoc.Fatura
            });


            var lstPlanoIds = AgendaService.GetIdsPlanoEmAgendas(LstAg.Select(x => x.ID).ToList());

            List<PlanoPagamento> lstPlanos = apiPlanoPagamento.GetPorIds(lstPlanoIds);
            // ToDictionary requires every plan Id to be distinct.
            Dictionary<int, PlanoPagamento> dicPlanos = lstPlanos.ToDictionary(x => x.Id, y => y);

            var documentosVendaService = new DBASE.Services.Documentos.DocumentosVendaService();
            // Only invoice-type sales documents that are referenced by a qualifying line are kept.
            List<DocumentoDeVenda> lstDocsVenda = documentosVendaService.GetDocumentosAgenda(lstIdAgenda).FindAll(y => infoTipos.Contains(y.TipoDoc) && hashIdsDoc.Contains(y.ExternalIDdoc));
            Dictionary<string, DocumentoDeVenda> dicDoc = new Dictionary<string, DocumentoDeVenda>();
            foreach (var d in lstDocsVenda)
            {
                // The client code takes the place of the NIF on each document before the notes are
                // built from it.
                if (Mocambique) d.NIFEntidade = d.CodEntidade;

                // When several sales documents share an external id, the first one is kept.
                if (!dicDoc.ContainsKey(d.ExternalIDdoc))
                    dicDoc.Add(d.ExternalIDdoc, d);
            }


            var dicEstadosAtuais = new Dictionary<string, EstadoDocumento>();

            ExternalServices.WebServiceFaturacao.Documentos.WsFaturacaoDocumentosV3 wsDocumentosAtuais = new ExternalServices.WebServiceFaturacao.Documentos.WsFaturacaoDocumentosV3(sisConfig);
            string erroDocsAtuais = "";
            // The current cancelled or closed state of each source document is fetched so the note
            // builder can take it into account. Without it no note is built.
            var lstDocsAtuais = wsDocumentosAtuais.GetDocsAnuladosOuTerminados(dicDoc.Keys.ToList(), out erroDocsAtuais);
            if (!string.IsNullOrEmpty(erroDocsAtuais))
                throw new Exception(erroDocsAtuais);


            foreach (var doc in lstDocsAtuais)
            {
                if (!dicEstadosAtuais.ContainsKey(doc.IdCabecDoc))
                    dicEstadosAtuais.Add(doc.IdCabecDoc, doc);
            }

            string serieDoc = GetSeriePorDefeito(sisConfig, tipoDoc);
            foreach (var ag in LstAg)
            {
                // Agendas that have no lines in the lookup are skipped.
                if (!dicLinhas.ContainsKey(ag.ID))
                    continue;
                var linhas = dicLinhas[ag.ID];

                lst.AddRange(AgendaService.GeraNotasCreditoProcessar(sisConfig
                    , dicPlanos, DataDocumento, dicEstadosAtuais, dicDoc, ag, linhas, serieDoc, tipoDoc)
                );
            }

            if (Mocambique)
            {
                foreach (var d in lst)
                {
                    // Every note gets this fixed reason code.
                    d.MotivoEs = "011";
                }
            }
            return lst;
        }



        /// <summary>
        /// Looks up the default series for a document type from the configuration row with id 1.
        /// The result is an empty string when the type is not configured.
        /// </summary>
        public string SeriesDoTipo(string CnnIdent, string tipoDoc)
        {
            AcessoAoServico acs = new AcessoAoServico(CnnIdent);

            AcessoServico sisConfig = acs.Get(1);
            return GetSeriePorDefeito(sisConfig, tipoDoc);
        }
    }
}
