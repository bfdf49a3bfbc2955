/*
 * Groups invoicing operations for schools that use an external invoicing web service, each one
 * configured per connection and loaded with AcessoAoServico.Get(1). Most public methods load that
 * configuration first and stop early, returning null or an error response, when it is missing or
 * when the tax number has no access to the invoicing menu. DevLinhasAgendaAgrupada loads a
 * schedule's lines and fills their document descriptions from a single batched lookup. It then
 * groups the ordinary lines and the mirrored credit-note lines with the same private grouping
 * method. The pre-registration flow checks the configuration, finds or creates the client by tax
 * number, issues a document and links it to the application, while separate methods create a
 * Multibanco reference and report the payment to the InovarAlunos endpoint.
 */
using Faturacao.Classes;
using Faturacao.API.V1;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Multibanco;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.ExternalServices.WebServiceFaturacao.Clientes;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Models.Gerais.enums;
using Faturacao.DBASE.Services.Documentos;
using InovarMais.Core;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {
        #region CONSTANTES

        /// <summary>
        /// Tax-number constants referenced by name. Several names hold the same value: NIFJalsaRa
        /// and NIFRuivo, NIFIxbeTor and NIFFendaTo, NIFWelteDex and NIFPrivaRex, NIFSyveBex and
        /// NIFDaldaNor, and NIFColTeltavo, NIFColVeltaRel and NIFColIxraNo. A comparison against
        /// either name of a pair therefore matches the same number.
        /// </summary>
        public const string NIFDorbezo = "5417187526";
        public const string NIFMocambique = "600063500";
        public const string NIFGalnozo1 = "999999001";
        public const string NIFGalnozo = "5417150738";
        public const string NIFSaoTome = "600087000";
        public const string NIFSaoTomeTeste1 = "600087001";
        public const string NIFSaoTomeTeste2 = "600087002";
        public const string NIFSaoTomeTeste3 = "600087003";

        public const string NIFIxbeTor = "5417331058";

        public const string NIFRalvoVanPRI = "500224226";

        public const string NIFJalsaRa = "501670084";
        public const string NIFLanriRex = "506692663";
        
        public const string NIFWelteDex= "517392445";
        public const string NIFWelnoVex = "507358023";

        public const string NIFTalroMex = "511214758";

        public const string NIFPeldera = "509765238";

        public const string NIFExternatoZenviLix = "501354700";

        public const string NIFBralaTor = "508958393";

        public const string NIFColLordeTix = "5417120529";
        /// <summary>
        /// Holds the first nine digits of NIFColLordeTix, so an exact string comparison treats the
        /// two as different numbers.
        /// </summary>
        public const string NIFColLordeTix1 = "541712052";

        public const string NIFRalnetra = "504768069";
        public const string NIFIrmasBrivalin = "500731179";
        public const string NIFExtIxreTor = "500977461";
        public const string NIFPrivaRex = "517392445";
        public const string NIFLorveZo = "513776303";

        public const string NIFSyveBex = "500224250";

        public const string NIFRalvoVan_SAGE = "591002558";

        public const string NIFLuanda = "600087611";

        public const string NIFMoita = "507106148";

        public const string NIFRuivo = "501670084";
        public const string NIFInovar = "508775876";

        public const string NIFFendaTo = "5417331058";

        public const string NIFColCalbetixAPI = "500988706";
        public const string NIFColCalbetixINA = "506625435";
        public const string NIFColCalbetixOFI = "506625451";
        public const string NIFEvvoRa = "508019583";

        public const string NIFMelneVel = "500071659";

        public const string NIFZalrerio = "509003249";

        public const string NIFDaldaNor = "500224250";

        public const string NIFColJalveTix = "501953019";
        public const string NIFColTeltavo = "500224234";
        public const string NIFColVeltaRel = "500224234";
        public const string NIFColIxraNo = "500224234";

        public const string NIFColRalnoFen = "515897280";

        public const string NIFQuasavik = "501528598";

        public const string NIFEltaRen = "501869182";

        public const string NIFOSMOPE = "509055540";

        public const string NIFMelneVelNovo = "591002191";

        public const string NIFAlraNo = "500099898";

        public const string NIFColPriroRex = "517952629";
        public const string NIFVelmeZo = "507134184";
        public const string WelvaNix = "510488447";

        private object VERIFICAR_ISTO_SEMPRE_QUE_HOUVER_ESCOLA_NOVA;


        #endregion

        #region CODIGOS FIXOS
        /// <summary>
        /// Fixed product code exposed as a constant so callers compare against one shared value.
        /// </summary>
        public const string CODPRODUTO_MULTAS = "PR0006";
        #endregion

        /// <summary>
        /// Builds a new set on every call, so a caller that changes the returned set changes only
        /// its own copy. It mixes literal numbers with constants, and the equal values collapse
        /// into one entry: the literal "501670084" equals NIFJalsaRa, "5417331058" equals
        /// NIFIxbeTor, NIFWelteDex equals NIFPrivaRex, and the three NIFCol entries that share a
        /// value become one. NIFSaoTomeTeste1 to 3 and NIFColLordeTix1 are never added, so a lookup
        /// of those numbers returns false.
        /// </summary>
        public static HashSet<string> GetListaNifsComAcessoFaturacao()
        {
            var hNifs = new HashSet<string>();
            hNifs.Add("123456789");
            hNifs.Add("513003657");
            hNifs.Add("506302970");
            hNifs.Add("502634880");
            hNifs.Add("500436800");
            hNifs.Add("501283358");
            hNifs.Add("505180774");
            hNifs.Add(NIFLanriRex);
            hNifs.Add("501921168");
            hNifs.Add(NIFMocambique);
            hNifs.Add("513663720");
            hNifs.Add(NIFMoita);
            hNifs.Add(NIFGalnozo1);
            hNifs.Add(NIFGalnozo);
            hNifs.Add(NIFSaoTome);
            hNifs.Add("501670084");
            hNifs.Add("508885159");
            hNifs.Add("503590088");
            hNifs.Add(NIFInovar);
            hNifs.Add("5417331058");
            hNifs.Add(NIFIrmasBrivalin);
            hNifs.Add(NIFColCalbetixAPI);
            hNifs.Add(NIFColCalbetixINA);
            hNifs.Add(NIFColCalbetixOFI);
            hNifs.Add(NIFEvvoRa);
            hNifs.Add(NIFMelneVel);
            hNifs.Add(NIFZalrerio);
            hNifs.Add(NIFRalvoVanPRI);
            hNifs.Add(NIFRalvoVan_SAGE);
            hNifs.Add(NIFBralaTor);
            hNifs.Add(NIFTalroMex);
            hNifs.Add(NIFRalnetra);
            hNifs.Add(NIFSyveBex);
            hNifs.Add(NIFColJalveTix);
            hNifs.Add(NIFColTeltavo);
            hNifs.Add(NIFColVeltaRel);
            hNifs.Add(NIFColIxraNo);
            hNifs.Add(NIFPeldera);
            hNifs.Add(NIFColRalnoFen);
            hNifs.Add(NIFWelteDex);

            hNifs.Add(NIFQuasavik);
            hNifs.Add(NIFEltaRen);
            hNifs.Add(NIFOSMOPE);
            hNifs.Add(NIFMelneVelNovo);
            hNifs.Add(NIFAlraNo);
            hNifs.Add(NIFColPriroRex);
            hNifs.Add(NIFVelmeZo);
            hNifs.Add(NIFLuanda);
            hNifs.Add(NIFPrivaRex);
            hNifs.Add(WelvaNix);
            hNifs.Add(NIFDorbezo);
            hNifs.Add(NIFWelnoVex);
            hNifs.Add(NIFExternatoZenviLix);
            hNifs.Add(NIFColLordeTix);
            hNifs.Add(NIFExtIxreTor);
            hNifs.Add(NIFLorveZo);

            return hNifs;
        }



        /// <summary>
        /// Diz se o cliente e verificado por numero de processo ou codigo cliente
        /// </summary>
        public static bool IsNIF_NumProcessoCodigoCliente(string Nif)
        {
            // True only when the exact string is in hClientesVerPorCodigo; a number with extra
            // spaces or a missing digit does not match.
            return hClientesVerPorCodigo.Contains(Nif);
        }


        /// <summary>
        /// Diz se a escola usa Sige como sistema de faturação
        /// </summary>
        public static bool UsaInovarSIGE(string nif)
        {
            // Exact-string membership test against nifsUsamSIGE. ImprimirDocumento uses it to skip
            // the document-type lookup for these schools.
            return nifsUsamSIGE.Contains(nif);
        }



        /// <summary>
        /// Diz se a escola usa SAGE como sistema de faturação
        /// </summary>
        public static bool UsaInovar_SAGE(string nif)
        {
            // Exact-string membership test against nifsUsam_SAGE, used alongside UsaInovarSIGE in
            // ImprimirDocumento.
            return nifsUsam_SAGE.Contains(nif);
        }

        /// <summary>
        /// Groups schedule lines that share plan, product and expected invoicing date, using a key
        /// built as "IdPlano#IdProduto#DataFaturacaoEsperada". Example: lines for plan 3 and
        /// product 7 on the same date, with IdResponsavel 2 and 1, form one group whose main line
        /// is the one with IdResponsavel 1. The Agenda argument does not take part in the grouping.
        /// </summary>
        private List<LinhaAgendaAgrupada> DevLinhasAgendaAgrupadaSemNC(Faturacao.DBASE.Models.Agenda.Agenda Agenda, List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> LinhasAgenda)
        {
            List<LinhaAgendaAgrupada> l = new List<LinhaAgendaAgrupada>();

            Dictionary<string, List<Faturacao.DBASE.Models.Agenda.LinhaAgenda>> dcChaveLinhas = new Dictionary<string, List<Faturacao.DBASE.Models.Agenda.LinhaAgenda>>();
            // The date is turned into text with its default formatting. Grouping still holds
            // because both this key and the filter below build the text the same way.
            List<string> lChaves = LinhasAgenda.Select(x => $"{x.IdPlano}#{x.IdProduto}#{x.DataFaturacaoEsperada}").Distinct().ToList();
            foreach (string Chave in lChaves)
            {
                LinhaAgendaAgrupada lla = new LinhaAgendaAgrupada();

                // FindAll runs once for each distinct key, so the work grows with keys times
                // lines. That is fine for one schedule's lines.
                List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> LinhasFiltradas = LinhasAgenda.FindAll(x => $"{x.IdPlano}#{x.IdProduto}#{x.DataFaturacaoEsperada}" == Chave);

                if (LinhasFiltradas.Count == 0)
                {
                    continue;
                }
                else
                {
                    // Sorting by IdResponsavel makes the main line the one with the lowest
                    // responsible id in the group.
                    LinhasFiltradas = LinhasFiltradas.OrderBy(x => x.IdResponsavel).ToList();
                    lla.LinhaPrincipal = LinhasFiltradas.FirstOrDefault();

                    // The full list is attached only when the group has more than one line or
                    // contains a line whose responsible is not the student. A lone student line
                    // keeps just LinhaPrincipal, and Linhas stays at the default
                    // LinhaAgendaAgrupada gives it.
                    if (LinhasFiltradas.Count > 1 || LinhasFiltradas.Exists(x => x.IdResponsavel != (int)TiposResponsaveis.Aluno))
                        lla.Linhas = LinhasFiltradas;

                    l.Add(lla);
                }

            }

            return l;
        }

        /// <summary>
        /// Loads every line of the schedule and fills in the descriptions of their sale and
        /// credit-note documents. It returns the ordinary groups first and the credit-note groups
        /// after them. The Mocambique flag decides which document ids are looked up; CnnIdent is
        /// not read here.
        /// </summary>
        public List<LinhaAgendaAgrupada> DevLinhasAgendaAgrupada(Faturacao.DBASE.Models.Agenda.Agenda Agenda, string CnnIdent, bool Mocambique)
        {
            List<string> IdsDocsVenda = new List<string>();

            AgendaService agendaService = new AgendaService();
            List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> LinhasAgendaTodas = agendaService.GetLinhasAgendas(Agenda.ID);

            if (Mocambique)
            {
                // For Mocambique every linked invoice and credit-note id is looked up, so
                // descriptions already stored are refreshed from the current documents.
                IdsDocsVenda.AddRange(LinhasAgendaTodas.FindAll(x => !string.IsNullOrEmpty(x.IDdoc)).Select(y => y.IDdoc));
                IdsDocsVenda.AddRange(LinhasAgendaTodas.FindAll(x => !string.IsNullOrEmpty(x.IdDocNC)).Select(y => y.IdDocNC));
            }
            else
            {
                // For other schools only lines that have a document id but no description are
                // looked up, so descriptions already stored are kept as they are.
                List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> SemDescrPost = LinhasAgendaTodas.FindAll(x => string.IsNullOrEmpty(x.DescricaoDocumento) && !string.IsNullOrEmpty(x.IDdoc));
                List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> SemDescrNCPost = LinhasAgendaTodas.FindAll(x => string.IsNullOrEmpty(x.DescrNC) && !string.IsNullOrEmpty(x.IdDocNC));

                IdsDocsVenda.AddRange(SemDescrPost.Select(y => y.IDdoc));
                IdsDocsVenda.AddRange(SemDescrNCPost.Select(y => y.IdDocNC));
            }

            // Removes duplicate ids, since several lines can point to the same document, so each
            // document is requested once.
            IdsDocsVenda = IdsDocsVenda.Distinct().ToList();

            // Starts as an empty dictionary, not null, so the ContainsKey checks below and
            // DevLinhasAgendaAgrupadaNC still work when no lookup is needed.
            Dictionary<string, DBASE.Models.Documentos.DocumentoDeVenda> DcIdDoc = new Dictionary<string, DBASE.Models.Documentos.DocumentoDeVenda>();
            if (IdsDocsVenda.Count > 0)
            {
                DocumentosGeralService DocService = new DocumentosGeralService();
                DcIdDoc = DocService.GetDicIdDocumentoVenda(IdsDocsVenda);
            }

            foreach (Faturacao.DBASE.Models.Agenda.LinhaAgenda linha in LinhasAgendaTodas)
            {
                // Fills descriptions on the shared line objects. DevLinhasAgendaAgrupadaNC later
                // copies linha.DescrNC, so this step must run before it.
                if (!string.IsNullOrEmpty(linha.IdDocNC) && DcIdDoc.ContainsKey(linha.IdDocNC))
                    linha.DescrNC = DcIdDoc[linha.IdDocNC].GetDescricaoDoc();

                if (!string.IsNullOrEmpty(linha.IDdoc) && DcIdDoc.ContainsKey(linha.IDdoc))
                    linha.DescricaoDocumento = DcIdDoc[linha.IDdoc].GetDescricaoDoc();
            }


            // Credit-note groups are appended after all ordinary groups, so callers see the two
            // kinds in that order.
            List<LinhaAgendaAgrupada> LinhasResposta = DevLinhasAgendaAgrupadaSemNC(Agenda, LinhasAgendaTodas);
            LinhasResposta.AddRange(DevLinhasAgendaAgrupadaNC(Agenda, LinhasAgendaTodas, DcIdDoc));

            return LinhasResposta;

        }

        /// <summary>
        /// Turns every line flagged NC into a simulated line for its credit note and groups these
        /// with the same method as ordinary lines. Each resulting group is marked
        /// SaoNotasDeCredito.
        /// </summary>
        private List<LinhaAgendaAgrupada> DevLinhasAgendaAgrupadaNC(Faturacao.DBASE.Models.Agenda.Agenda Agenda, List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> LinhasAgenda, Dictionary<string, DBASE.Models.Documentos.DocumentoDeVenda> DcIdDoc)
        {
            // A new agenda object carrying only ID, AnoLetivo, IdAluno and NIF is passed to the
            // grouping method in place of the original.
            Faturacao.DBASE.Models.Agenda.Agenda TempNc = new Faturacao.DBASE.Models.Agenda.Agenda(Agenda.ID, Agenda.AnoLetivo, Agenda.IdAluno, Agenda.NIF);
            List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> LinhasNC = LinhasAgenda.FindAll(x => x.NC);

            List<Faturacao.DBASE.Models.Agenda.LinhaAgenda> LinhasSimulacao = new List<Faturacao.DBASE.Models.Agenda.LinhaAgenda>();
            foreach (Faturacao.DBASE.Models.Agenda.LinhaAgenda linha in LinhasNC)
            {

                // The simulated line takes a zero id, every date passed is DataPrevNC, and both
                // value arguments are the negated ValorNC. Example: ValorNC 50 becomes -50. Plan,
                // product and responsible are copied over, so credit notes with the same plan,
                // product and DataPrevNC group together. A fresh Guid string is passed for every
                // simulated line.
                Faturacao.DBASE.Models.Agenda.LinhaAgenda SimulaNc = new Faturacao.DBASE.Models.Agenda.LinhaAgenda(0,
                        linha.AgendaID,
                        linha.IdPlano,
                        linha.IdProduto,
                        linha.NomeProd,
                        linha.Descricao,
                        linha.Referencia,
                        linha.Iva,
                        linha.DataPrevNC,
                        -linha.ValorNC,
                        linha.IdResponsavel,
                        linha.DataPrevNC,
                        linha.Desconto,
                        "",
                        linha.PrSD,
                        linha.Quantidade,
                        linha.NC,
                        -linha.ValorNC,
                        "",
                        linha.DataPrevNC,
                        linha.NC,
                        "",
                        linha.DescrNC,
                        linha.TxDescontoNC,
                        false,
                        "",
                        "",
                        "",
                        Guid.NewGuid().ToString(),
                        linha.DescrNC,
                        "", linha.PrecoUnitario, linha.QuantVariavel);

                // The credit note's document id becomes the simulated line's IDdoc, so the line
                // points at the credit note rather than at the original invoice.
                SimulaNc.IDdoc = linha.IdDocNC;
                SimulaNc.DescrNC = linha.DescrNC;
                SimulaNc.DescricaoDocumento = linha.DescrNC;

                // Takes the description straight from the looked-up document when that document is
                // in the batch. Otherwise the values copied from linha.DescrNC are used, and the
                // caller has already refreshed them from the same dictionary.
                if (!string.IsNullOrEmpty(linha.IdDocNC) && DcIdDoc.ContainsKey(linha.IdDocNC))
                {
                    SimulaNc.DescrNC = DcIdDoc[linha.IdDocNC].GetDescricaoDoc();
                    SimulaNc.DescricaoDocumento = linha.DescrNC;
                }

                LinhasSimulacao.Add(SimulaNc);
            }

            List<LinhaAgendaAgrupada> l = DevLinhasAgendaAgrupadaSemNC(TempNc, LinhasSimulacao);

            foreach (LinhaAgendaAgrupada linha in l)
                linha.SaoNotasDeCredito = true;

            return l;
        }




        /// <summary>
        /// Devolve o conteudo do pdf para impressão do documento. Tipo F Fatura; R Recibo; N Nota de Credito; ND Nota de debito
        /// </summary>
        /// <param name="cnnIdent"></param>
        /// <param name="idDocumento"></param>
        /// <param name="tipoDocumento"></param>
        /// <param name="A5"></param>
        /// <param name="ComLogotipo"></param>
        /// <param name="IBAN"></param>
        /// <param name="IdVia">usado mesmo quando e S2</param>
        /// <returns></returns>
        public byte[] ImprimirDocumentos(string cnnIdent, string idDocumento, string tipoDocumento, bool A5, bool ComLogotipo, string IBAN, int IdVia = 1)
        {
            // Stops with null when the connection has no access configuration, so a null return
            // means either that or a null from the print calls.
            AcessoAoServico api = new AcessoAoServico(cnnIdent);
            AcessoServico Acesso = api.Get(1);
            if (Acesso == null)
                return null;

            // Receipt-like types are taken from the school's configuration for Recibo,
            // AutoLiquidacao and PagamentoCliente. The code "NCL" is added by hand, so documents
            // of that type also go through the receipt printing path.
            HashSet<string> hTiposRecibo = Acesso.GetTiposDocs(new List<TipoDoc>() { TipoDoc.Recibo, TipoDoc.AutoLiquidacao, TipoDoc.PagamentoCliente });
            hTiposRecibo.Add("NCL"); // nota de credito

            WsFaturacaoDocumentosV2 wsDocs = new WsFaturacaoDocumentosV2(Acesso);

            // The match is an exact string comparison on tipoDocumento; any type outside the set
            // goes to the general printing call.
            if (hTiposRecibo.Contains(tipoDocumento)) // se for recibo faz o tratamento especial (van sair no mesmo PDF)
                return wsDocs.ImprimirRecibo(idDocumento, A5, ComLogotipo, tipoDocumento, IdVia);
            else
            {
                string Erro = "";
                // The error text set by the service is not read, so a failed print is seen only
                // through the returned bytes.
                return wsDocs.ImprimirDocumentos(idDocumento, tipoDocumento, A5, ComLogotipo, IBAN, cnnIdent, IdVia, 0, ref Erro);
            }
        }


        /// <summary>
        /// Imprime o documento de venda encontrando-o atraves do seu Id encontrando o tipo automaticamente (Id é do Inovar IDdoc)
        /// </summary>
        /// <param name="cnnIdent"></param>
        /// <param name="idDocumento"></param>
        /// <returns></returns>
        public byte[] ImprimirDocumento(string cnnIdent, string idDocumento)
        {
            // Finds the document type by itself and then prints on the default layout: not A5,
            // with logo, no IBAN, copy 1.
            AcessoAoServico api = new AcessoAoServico(cnnIdent);
            AcessoServico Acesso = api.Get(1);

            if (Acesso == null)
                return null;

            WsGerais wsGerais = new WsGerais();
            // Besides the access configuration, the school's tax number must have access to the
            // invoicing menu; otherwise null is returned.
            if (!wsGerais.NifTemAcessoMenuFaturacao(Acesso.Nif))
                return null;

            WsFaturacaoDocumentosV2 wsDoc = new WsFaturacaoDocumentosV2(Acesso);

            string TipoDoc = "";
            string Erro = "";
            // For schools on neither SIGE nor SAGE, the type is read from the service's document
            // history filtered by this id. For SIGE or SAGE schools TipoDoc stays empty and the
            // print call gets an empty type.
            if (!UsaInovarSIGE(Acesso.Nif) && !UsaInovar_SAGE(Acesso.Nif))
            {
                List<Faturacao.ExternalServices.Domain.DocumentosHistorico> lDocsHistorico = wsDoc.GetDocumentosHistorico(ref Erro, new DadosFiltro(new List<string>() { idDocumento }));
                // An id that has no history entry returns null instead of printing.
                if (lDocsHistorico.Count == 0)
                    return null;

                // Only the first history entry's type is used when the filter returns several.
                TipoDoc = lDocsHistorico.First().TipoDoc;
            }
            

            return wsDoc.ImprimirDocumentos(idDocumento, TipoDoc, false, true, "", cnnIdent, 1, 0, ref Erro);
        }



        /// <summary>
        /// Para pre incrições vai criar um documento com valor e cria uma referencia MB para esse valor e anexa esse documento a candidatura
        /// </summary>
        /// <param name="cnnIdent"></param>
        /// <param name="valor"></param>
        /// <param name="cand"></param>
        /// <returns></returns>
        public APIResponse<Documento> FaturarPreInscricao(string cnnIdent, decimal valor, CandidaturasDadosFaturar cand)
        {
            // Starts with a "no access" BadRequest response, which is returned as it is by the two
            // access checks below.
            APIResponse<Documento> doc = new APIResponse<Documento>();
            doc.SetValores(null, false, "Sem acesso à faturação", "", HttpStatusCode.BadRequest);

            AcessoAoServico api = new AcessoAoServico(cnnIdent);
            AcessoServico Acesso = api.Get(1);

            if (Acesso == null)
                return doc;

            WsGerais wsGerais = new WsGerais();
            if (!wsGerais.NifTemAcessoMenuFaturacao(Acesso.Nif))
                return doc;

            ArtigosServicos artsService = new ArtigosServicos(cnnIdent);
            // Uses the article configured for pre-registrations; if the product does not exist, no
            // document is created.
            Artigos art = artsService.Get(Acesso.IdProdPreInsc);
            if (art == null)
            {
                doc.SetValores(null, false, "O produto não existe para criar o documento", "", HttpStatusCode.BadRequest);
                return doc;
            }

            // The document type, series and payment mode for pre-registrations must all be set in
            // the configuration. Each missing one returns its own BadRequest message.
            if (string.IsNullOrEmpty(Acesso.TipoDocPreInsc))
            {
                doc.SetValores(null, false, "Não foi encontrada nenhuma configuração do tipo de documento a usar em configurações gerais da faturação", "", HttpStatusCode.BadRequest);
                return doc;
            }

            if (string.IsNullOrEmpty(Acesso.SeriePreInsc))
            {
                doc.SetValores(null, false, "Não foi encontrada nenhuma configuração da série a usar em configurações gerais da faturação", "", HttpStatusCode.BadRequest);
                return doc;
            }

            if (string.IsNullOrEmpty(Acesso.ModoPagPreInsc))
            {
                doc.SetValores(null, false, "Não foi encontrada nenhuma configuração do modo de pagamento a usar em configurações gerais da faturação", "", HttpStatusCode.BadRequest);
                return doc;
            }

            // Beyond being set, the configured type code must match an active entry whose
            // TipoIdent is FaturaRecibo. A code that is inactive or of another kind gives the same
            // message as an empty one.
            ConfigTipoDoc tipoDoc = Acesso.TipoDocs.FirstOrDefault(x => x.TipoIdent == TipoDoc.FaturaRecibo && x.Ativo && x.CodTipoDoc == Acesso.TipoDocPreInsc);

            if (tipoDoc == null)
            {
                doc.SetValores(null, false, "Não foi encontrada nenhuma configuração do tipo de documento a usar em configurações gerais da faturação", "", HttpStatusCode.BadRequest);
                return doc;
            }


            //VERIFICA SE O CLIENTE EXISTE - VERIFICA POR NIF POIS E SEMPRE INDIVIDUAL
            string erro = "";
            WsFaturacaoClientes wsCli = new WsFaturacaoClientes(Acesso);
            // Looks the client up by the candidate's tax number, since a pre-registration is
            // always invoiced to an individual.
            DadosCliente cliente = wsCli.GetClienteNif(cand.Nif, out erro);
            if (cliente == null)
            {
                // Builds a new client from the candidate's data. The tax number serves as entity
                // code, tax number and invoicing tax number, and the country is fixed to "PRT".
                DadosCliente c = new DadosCliente();
                c.Localidade = cand.Localidade;
                c.CodEntidade = cand.Nif;
                c.CodPostal = cand.CodigoPostal;
                c.Email = cand.Email;
                c.Morada = cand.Morada;
                c.Nif = cand.Nif;
                c.NIFFaturacao = cand.Nif;
                c.Nome = cand.Nome;
                c.Country = "PRT";

                // If saving fails, the service's error text is added to the response and no
                // document is issued.
                cliente = wsCli.GuardarCliente(c, out erro);
                if (cliente == null)
                {
                    doc.SetValores(null, false, $"Não foi criado o cliente com o NIF {cand.Nif} no sistema de faturação. Erro: {erro}", "", HttpStatusCode.BadRequest);
                    return doc;
                }
            }
            //FIM VERIFICAÇÃO DO CLIENTE PARA SABER SE O CLIENTE EXISTE

            double ValorDouble = decimal.ToDouble(valor);

            WsFaturacaoDocumentosV2 wsFact = new WsFaturacaoDocumentosV2(Acesso);
            List<LinhasDocumento> LinhasD = new List<LinhasDocumento>();
            LinhasD.Add(new LinhasDocumento(art.Referencia, art.Descricao, ValorDouble, art.Iva, 0, 1, true, ValorDouble));

            // Document type, series and payment mode come from the pre-registration configuration,
            // and the date is the current local time.
            Documento objd = new Documento(cliente, LinhasD);
            objd.TipoDocumento = Acesso.TipoDocPreInsc;
            objd.Serie = Acesso.SeriePreInsc;
            objd.DataDoc = DateTime.Now;
            objd.TotalDocumento = decimal.ToDouble(valor);
            objd.ModoPag = Acesso.ModoPagPreInsc;

            // The service's response replaces the default one, so its success flag, message and
            // status reach the caller unchanged.
            doc = wsFact.CriaDocumento(objd, cnnIdent);

            // The document id is saved against the application only when the service returned a
            // document; on failure nothing is linked.
            if (doc.Dados != null)
            {
                Faturacao.DBASE.Services.Multibanco.ReferenciaMBCandidaturaService referenciaMBCandidaturaService = new DBASE.Services.Multibanco.ReferenciaMBCandidaturaService();
                referenciaMBCandidaturaService.SaveIdDocumentoDaCandidatura(cand.Id, doc.Dados.IDdoc, "");
            }

            return doc;
        }


        /// <summary>
        /// Para pre incrições cria uma referencia MB para esse valor
        /// </summary>
        /// <param name="ano"></param>
        /// <param name="valor"></param>
        /// <param name="idCandidatura"></param>
        /// <param name="utilizadorLog"></param>
        /// <returns></returns>
        public APIResponse<GenericMBConfig> GeraRefenciaMB_PreInscricao(int ano, double valor, int idCandidatura, string utilizadorLog)
        {
            // Requires a configured Multibanco reference service and returns a MethodNotAllowed
            // response when none exists.
            Faturacao.DBASE.Services.Multibanco.ConfigMultibancoService cfg = new DBASE.Services.Multibanco.ConfigMultibancoService();
            IReferenciasMultibanco service = cfg.GetService();
            if (service == null)
            {
                return new APIResponse<GenericMBConfig>(null, false, "Serviço de referências MB não configurado no sistema de faturação", "", HttpStatusCode.MethodNotAllowed);
            }


            //o cnn é diferente de cada maquina não interessa por isso é fixo também (sendo o mesmo que no projecto zeus)
            string cnnIdent = SQL.GetConnectionString(InovarMais.Core.Shared.BdItem.Zeus);

            // The access configuration is read through the fixed Zeus connection, not a
            // caller-supplied one. All checks below use that configuration.
            AcessoAoServico api = new AcessoAoServico(cnnIdent);
            AcessoServico Acesso = api.Get(1);

            if (Acesso == null)
                return new APIResponse<GenericMBConfig>(null, false, "Não existe configuração para aceder à faturação", "", HttpStatusCode.MethodNotAllowed);

            // Reference generation for pre-registrations must be switched on in the configuration.
            if (!Acesso.UsaReferenciasPreInsc)
                return new APIResponse<GenericMBConfig>(null, false, "Não está configurado na faturação para gerar referências MB para pré inscrição em configurações gerais da faturação", "", HttpStatusCode.MethodNotAllowed);

            // Document type, series and payment mode are only checked for presence here; they are
            // not passed to the reference call.
            if (string.IsNullOrEmpty(Acesso.TipoDocPreInsc))
            {
                return new APIResponse<GenericMBConfig>(null, false, "Não foi encontrada nenhuma configuração do tipo de documento em configurações gerais da faturação", "", HttpStatusCode.MethodNotAllowed);
            }

            if (string.IsNullOrEmpty(Acesso.SeriePreInsc))
            {
                return new APIResponse<GenericMBConfig>(null, false, "Não foi encontrada nenhuma configuração da série em configurações gerais da faturação", "", HttpStatusCode.MethodNotAllowed);
            }

            if (string.IsNullOrEmpty(Acesso.ModoPagPreInsc))
            {
                return new APIResponse<GenericMBConfig>(null, false, "Não foi encontrada nenhuma configuração do modo de pagamento a usar em configurações gerais da faturação", "", HttpStatusCode.MethodNotAllowed);
            }

            // The reference is created with the service's second entity and sub-entity, for the
            // given year, amount and application id. The service's own response is returned.
            return service.CriarReferenciaMBgenerica(service.GetSubEntidade2(), service.GetEntidade2(), ano, valor, idCandidatura, utilizadorLog);
        }


        /// <summary>
        /// Para pre incrições regista no InovarAlunos que a pre inscrição foi paga
        /// </summary>
        /// <param name="cnnIdent"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public APIAlunosResponse RegistoPreIncricaoPagaAlunos(string cnnIdent, CandidaturasDadosPagamento obj)
        {
            // Sends the payment of a pre-registration to the InovarAlunos endpoint configured for
            // this connection. Any failure is reported through APIAlunosResponse.FromError.
            AcessoAoServico api = new AcessoAoServico(cnnIdent);
            AcessoServico Acesso = api.Get(1);

            if (Acesso == null)
                return APIAlunosResponse.FromError("Não existe configuração para aceder à faturação");

            string endpointAlunos = Acesso.EndPoint_Alunos;
            // A blank or whitespace-only endpoint stops the call before any request is made.
            if (string.IsNullOrWhiteSpace(endpointAlunos))
                return APIAlunosResponse.FromError("Não está definido o endpoint do InovarAlunos");

            try
            {
                RestClient c = new RestClient(endpointAlunos);

                // Posts to the path "api/faturacaoweb/preinscricao/paga" relative to the
                // configured endpoint.
                RestRequest request = new RestRequest("api/faturacaoweb/preinscricao/paga", Method.POST);

                request.RequestFormat = DataFormat.Json;
                request.AddHeader("apikey", "YOUR_API_KEY");
                request.RequestFormat = DataFormat.Json;

                // The payment object is sent as the JSON request body, serialized with Json.NET.
                string json = JsonConvert.SerializeObject(obj);
                request.AddParameter("application/json", json, ParameterType.RequestBody);

                // The reply is deserialized into APIAlunosResponse. Only its Ok flag and Message
                // are read.
                var response = c.Execute<APIAlunosResponse>(request);

                // When the remote side reports failure, its message is passed on in a new error
                // response.
                if (!response.Data.Ok)
                {
                    return APIAlunosResponse.FromError(response.Data.Message);
                }

                // On success a new OK response is returned, not the remote response object.
                return APIAlunosResponse.FromOk();
            }
            catch (Exception e)
            {
                // Any exception thrown while building, sending or reading the request becomes an
                // error response with the exception's message.
                return APIAlunosResponse.FromError(e.Message);
            }
        }
    }
}
