/*
 * Builds billing documents from agenda lines and turns direct-debit documents into SEPA collection
 * data. The two generators filter one agenda's lines and resolve each line's product, plan series
 * and payer. The grouped generator then merges lines into one document per client, payer, series
 * and type, while the individual one makes one document per line.
 * AgrupaDocumentosPorClienteTipoSerie can merge the results further and turns observations into
 * comment lines. CriaRemessaComBaseDocumentos picks direct-debit invoices for a bank remittance,
 * and the SEPA methods group that remittance's lines by EstadoCobranca, then either write a file
 * tied to a stored FicheiroSEPA record or return the XML as a string.
 */
using Faturacao.Classes;
using Faturacao.API.V1;
using Faturacao.API.V2;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.ExternalServices.Domain;
using static Faturacao.ExternalServices.Domain.DadosFicheiroBanco;
using Faturacao.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack;
using System.IO;
using Faturacao.DBASE.Services.Financeiro;
using ServiceStack.Data;
using ServiceStack.DataAnnotations;
using System.Data;
using InovarMais.Core;
using ServiceStack.OrmLite;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {
        /// <summary>
        /// Gives one document per combination of client NIF, payer NIF, agenda, series and document
        /// type, adding each qualifying agenda line to the matching document. Lines whose product
        /// is missing from DcProdutos are skipped. A document's observation text and dates come
        /// from the line that created it; later lines only add lines and update totals. If no line
        /// qualifies, the result is an empty list.
        /// </summary>
        public List<Documento> GeraListaDocumentosAgendaAgrupado(int IdAgenda, int Ano, DadosCliente DadosClienteAluno, string TipoDocumento, DateTime DataDocumento, DateTime DataVencimento, Dictionary<int, Artigos> DcProdutos, Dictionary<int, Responsavel> DcResponsaveis,
           List<LinhaAgenda> Linhas, bool SetorPublico, string CnnIdent, bool Angola)
        {
            // Clamps the document date so it is never after the due date: a document dated the
            // 20th with the 15th as due date is issued on the 15th.
            if (DataDocumento > DataVencimento) DataDocumento = DataVencimento;

            // Only lines of this agenda with empty DescricaoDocumento and LinhaGuid are billed;
            // the other lines in Linhas only add plan ids.
            List<LinhaAgenda> LinhasAgenda = Linhas.FindAll(x => x.DescricaoDocumento == "" && x.AgendaID == IdAgenda && x.LinhaGuid == "");
            List<Documento> ListaDocumentos = new List<Documento>();
            // Plan ids come from every line passed in, not just the filtered ones, so one query
            // fetches all plans that might be needed.
            List<int> IdsPlanos = Linhas.Select(x => x.IdPlano).Distinct().ToList();

            PlanosDePagamento planosSvc = new PlanosDePagamento(CnnIdent);

            List<PlanoPagamento> lstPlanos = planosSvc.GetPorIds(IdsPlanos);

            // ToDictionary throws if GetPorIds returns two plans with the same Id.
            Dictionary<int, PlanoPagamento> dicPlanos = lstPlanos.ToDictionary(x => x.Id, y => y);

            string TipoDocumentoUsar = TipoDocumento;
            AcessoAoServico acessService = new AcessoAoServico(CnnIdent);
            // Settings come from the access record with key 1; they drive observation text,
            // invoice types and the default series.
            AcessoServico acesso = acessService.Get(1);
            AgendaService agServ = new AgendaService();

            // Only invoice types let an NC line produce a payment note with ValorPagar.
            var tiposDocFatura = acesso.GetTiposDocsFaturas();
            string SeriePorDefeito = GetSeriePorDefeito(acesso, TipoDocumento);

            foreach (var linhaAgenda in LinhasAgenda)
            {
                DadosCliente _cliente = new DadosCliente();
                if (!DcProdutos.ContainsKey(linhaAgenda.IdProduto)) continue;

                var produto = DcProdutos[linhaAgenda.IdProduto];

                string NifResponsavel = "", NomeResponsavel = "", Obs = "", LinhaObs = "";
                int IdResponsavel = 0;
                // The series starts as the type's default and is replaced by the plan's choice
                // only when the line's plan was found.
                string SerieDoc = SeriePorDefeito;

                if (dicPlanos.ContainsKey(linhaAgenda.IdPlano))
                {
                    var plano = dicPlanos[linhaAgenda.IdPlano];

                    SerieDoc = plano.EscolheSeriePlano(TipoDocumentoUsar, SeriePorDefeito);
                }

                // With no payer found, NifResponsavel and IdResponsavel stay empty and zero, so
                // these lines group under an empty payer NIF.
                if (!DcResponsaveis.ContainsKey(linhaAgenda.IdResponsavel))
                {
                    // The caller's object itself: nothing below changes it for these lines.
                    _cliente = DadosClienteAluno;
                }
                else
                {
                    var responsavel = DcResponsaveis[linhaAgenda.IdResponsavel];
                    NifResponsavel = responsavel.Nif;
                    NomeResponsavel = responsavel.NomeResponsavel;
                    IdResponsavel = responsavel.Id;
                    // Payer observation text is built unless NaoIncluirObsRespNoDoc is set. Angola
                    // uses name and client number; otherwise the wording says "Ent" instead of
                    // "NIF" for the public sector.
                    if (!acesso.NaoIncluirObsRespNoDoc)
                    {
                        if (Angola)
                        {
                            Obs = "Nome: " + NomeResponsavel + ", Cliente: " + responsavel.Nif;
                            LinhaObs = Obs;
                        }
                        else
                        {
                            Obs = "Responsável pelo Pagamento NIF: " + responsavel.Nif + ", " + NomeResponsavel;
                            if (SetorPublico)
                                Obs = "Responsável pelo Pagamento Ent: " + responsavel.Nif + ", " + NomeResponsavel;
                            LinhaObs = Obs;
                        }
                    }
                    // When the payer is billed directly, the client is the fresh object filled
                    // only with the payer's name, address and tax fields. The observation is then
                    // overwritten with the student's name and Nif, even when
                    // NaoIncluirObsRespNoDoc is set.
                    if (!responsavel.FaturarEmNomeAluno)
                    {
                        _cliente.Nome = responsavel.NomeResponsavel;
                        _cliente.Nif = responsavel.Nif;
                        _cliente.CodPostal = responsavel.CodPostal;
                        _cliente.Localidade = responsavel.Localidade;
                        _cliente.Moeda = responsavel.Moeda;
                        _cliente.Morada = responsavel.Morada;
                        _cliente.Country = responsavel.Country;
                        _cliente.NIFFaturacao = responsavel.NIFfaturacao;
                        _cliente.CodEntidade = responsavel.CodEntidade;
                        Obs = "Nome: " + DadosClienteAluno.Nome + ", Processo: " + DadosClienteAluno.Nif;
                        LinhaObs = Obs;
                    }
                    else
                        _cliente = DadosClienteAluno.Copia();

                    // If FaturarEmNomeAluno is set, _cliente is a copy of the student's data, so
                    // the payer is kept only on this document's client.
                    _cliente.IdResponsavel = responsavel.Id;

                    // When the service NIF equals NIFDorbezo, observations are cleared unless the
                    // payer's Parentesco is "Outro"; this runs last, so it overrides both texts
                    // above.
                    if (acesso.Nif == NIFDorbezo && responsavel.Parentesco != "Outro")
                    {
                        Obs = ""; LinhaObs = "";
                    }
                }

                #region Atualiza referencia do produto nas linhas da agenda
                // A changed product reference is copied onto the agenda line and saved at once,
                // before any document exists, so it persists even if no document is later kept.
                if (linhaAgenda.Referencia != produto.Referencia)
                {
                    linhaAgenda.Referencia = produto.Referencia;
                    agServ.AtualizaReferenciaProdutoLinhasAgenda(linhaAgenda.Referencia, linhaAgenda.ID, "G.Lista.Ag.Agrupado");
                }
                #endregion

                #region Agrupa
                // Lines for the same client NIF but a different payer, series or type land on
                // separate documents.
                var doc = ListaDocumentos.Find(x =>
                                               x.Cliente.Nif == _cliente.Nif
                                               && x.NifResponsavel == NifResponsavel
                                               && x.RefIdAgenda == IdAgenda
                                               && x.Serie == SerieDoc
                                               && x.TipoDocumento == TipoDocumentoUsar
                                         );
                #endregion

                #region Novo Documento
                if (doc == null)
                {
                    doc = new Documento();
                    doc.AnoEconomico = Ano.ToString();
                    doc.RefIdAgenda = IdAgenda;
                    doc.NifResponsavel = NifResponsavel;
                    doc.RefIdResponsavel = IdResponsavel;
                    doc.Obs = Obs;
                    doc.LinhaObs = LinhaObs;
                    doc.DataDoc = DataDocumento;
                    doc.DataVencimento = DataVencimento;
                    doc.LinhasDoc = new List<LinhasDocumento>();
                    doc.TipoDocumento = TipoDocumentoUsar;
                    doc.Serie = SerieDoc;

                    #region Atualiza preencher iva gerir iva e preços iva
                    // The agenda line gets the product's VAT and reference before conversion, so
                    // the converted line and the agenda line it points back to agree.
                    linhaAgenda.Iva = produto.Iva;
                    linhaAgenda.Referencia = produto.Referencia;
                    var docLinha = linhaAgenda.ConvertLinhaDocumento(produto.Referencia, false);

                    docLinha.Iva = produto.Iva;
                    docLinha.TaxaIva = produto.TaxaIva;
                    docLinha.RefLinhaAgenda = linhaAgenda;
                    docLinha.CodigoIva = produto.MotivoIsencao;
                    #endregion

                    doc.Cliente = _cliente;

                    // Line values are stored as positive amounts: -30 on the agenda line becomes
                    // 30 here, and TotalDocumento sums these positive values.
                    docLinha.Valor = Math.Abs(docLinha.Valor);
                    docLinha.PrecoUnitario = linhaAgenda.PrecoUnitario;
                    docLinha.QuantVariavel = linhaAgenda.QuantVariavel;
                    docLinha.Quantidade = linhaAgenda.Quantidade;

                    doc.LinhasDoc.Add(docLinha);

                    doc.TotalDocumento = doc.LinhasDoc.Sum(x => x.Valor);

                    // A payment note is set only when this first line is NC and the type is an
                    // invoice type: a total of 100 with ValorNC 25 gives ValorPagar 75.
                    if (linhaAgenda.NC && tiposDocFatura.Contains(doc.TipoDocumento))
                    {
                        doc.NotaPagamento = true;
                        doc.ValorPagar = Helpers.Utils.Arredonda((decimal)doc.TotalDocumento - (decimal)linhaAgenda.ValorNC, 2);
                    }

                    ListaDocumentos.Add(doc);
                }
                #endregion

                #region ADD Linhas Doc Existente
                else
                {
                    #region Atualiza preencher iva gerir iva e preços iva
                    // Same line preparation as for a new document; both branches must stay in step
                    // so every line of a document carries the same VAT and price fields.
                    linhaAgenda.Iva = produto.Iva;
                    linhaAgenda.Referencia = produto.Referencia;
                    var docLinha = linhaAgenda.ConvertLinhaDocumento(produto.Referencia, false);

                    docLinha.Iva = produto.Iva;
                    docLinha.TaxaIva = produto.TaxaIva;
                    docLinha.RefLinhaAgenda = linhaAgenda;
                    docLinha.CodigoIva = produto.MotivoIsencao;
                    #endregion

                    docLinha.Valor = Math.Abs(docLinha.Valor);
                    docLinha.PrecoUnitario = linhaAgenda.PrecoUnitario;
                    docLinha.QuantVariavel = linhaAgenda.QuantVariavel;
                    docLinha.Quantidade = linhaAgenda.Quantidade;

                    doc.LinhasDoc.Add(docLinha);


                    // The total is recomputed from all lines rather than incremented, so it always
                    // equals the sum of line values.
                    doc.TotalDocumento = doc.LinhasDoc.Sum(x => x.Valor);
                    #region Atualiza Valor a pagar
                    // When a line joins an existing invoice, ValorPagar subtracts the ValorNC of
                    // every line whose agenda line is flagged NC. For example, a total of 150 with
                    // NC values 20 and 10 gives 120.
                    var linhaLstNC = doc.LinhasDoc.FindAll(x => x.RefLinhaAgenda.NC);
                    // With no NC line, ValorPagar and NotaPagamento keep what they had, which for
                    // a document never touched by NC is unset.
                    if (linhaLstNC.Count > 0 && tiposDocFatura.Contains(doc.TipoDocumento))
                    {
                        var totalNC = linhaLstNC.Sum(x => (decimal)x.RefLinhaAgenda.ValorNC);
                        doc.ValorPagar = Helpers.Utils.Arredonda((decimal)doc.TotalDocumento - totalNC, 2);
                        doc.NotaPagamento = true;
                    }
                    #endregion
                }
                #endregion

            }
            return ListaDocumentos;
        }

        /// <summary>
        /// Merges documents sharing client NIF, payer NIF, series and type into the first one met,
        /// regardless of agenda; that document is changed in place and returned, and the others are
        /// absorbed. Each document's LinhaObs becomes a comment line at the top of its own lines
        /// before merging, so in a merged document each source's observation stays above that
        /// source's lines. An empty list gives an empty result.
        /// </summary>
        public List<Documento> AgrupaDocumentosPorClienteTipoSerie(List<Documento> lst)
        {
            Dictionary<string, Documento> dic = new Dictionary<string, Documento>();
            foreach (var doc in lst)
            {
                string key = $"{doc.Cliente.Nif}_{doc.NifResponsavel}_{doc.Serie}_{doc.TipoDocumento}";

                if (!string.IsNullOrEmpty(doc.LinhaObs))
                {
                    var linhaObs = new LinhasDocumento();
                    linhaObs.Descricao = doc.LinhaObs;
                    linhaObs.LinhaComentario = true;
                    linhaObs.Referencia = "";
                    doc.LinhasDoc.Insert(0, linhaObs);
                    // Clearing LinhaObs stops the comment line from being inserted twice if the
                    // same documents pass through again.
                    doc.LinhaObs = "";
                }

                if (!dic.ContainsKey(key))
                {
                    dic.Add(key, doc);
                }
                else
                {
                    var docBase = dic[key];
                    // Later documents' lines, each block led by its comment line, are appended
                    // after the base's lines.
                    docBase.LinhasDoc.AddRange(doc.LinhasDoc);
                    // With a payment note on either side, ValorPagar adds up what each pays (its
                    // ValorPagar, or its total). The rounding to 2 places keeps sums like 0.1 + 0.2
                    // at 0.30. Obs stays as it is on the base document.
                    if (docBase.NotaPagamento || doc.NotaPagamento)
                    {
                        // Base with ValorPagar 80 and total 100, merged with a document with no
                        // ValorPagar and total 50, gives ValorPagar 130 and total 150.
                        docBase.ValorPagar = Helpers.Utils.Arredonda((docBase.ValorPagar ?? (decimal)docBase.TotalDocumento) + (doc.ValorPagar ?? (decimal)doc.TotalDocumento), 2);
                        docBase.NotaPagamento = true;
                    }
                    docBase.TotalDocumento = Helpers.Utils.Arredonda(docBase.TotalDocumento + doc.TotalDocumento, 2);
                }
            }

            return dic.Values.ToList();
        }

        /// <summary>
        /// Resolves series, payer and client for each line as the grouped version does, but each
        /// qualifying line becomes its own single-line document, so ValorPagar reflects only that
        /// line's ValorNC. Lines with a missing product are skipped, and output order follows the
        /// filtered lines.
        /// </summary>
        public List<Documento> GeraListaDocumentosAgendaIndividual(int IdAgenda, int Ano, DadosCliente DadosClienteAluno, string TipoDocumento, DateTime DataDocumento, DateTime DataVencimento,
            Dictionary<int, Artigos> DcProdutos, Dictionary<int, Responsavel> DcResponsaveis, List<LinhaAgenda> Linhas, bool SetorPublico, string CnnIdent, bool Angola)
        {
            if (DataDocumento > DataVencimento) DataDocumento = DataVencimento;

            List<LinhaAgenda> LinhasAgenda = Linhas.FindAll(x => x.DescricaoDocumento == "" && x.AgendaID == IdAgenda && x.LinhaGuid == "");
            List<Documento> ListaDocumentos = new List<Documento>();
            List<int> IdsPlanos = Linhas.Select(x => x.IdPlano).Distinct().ToList();
            string TipoDocumentoUsar = TipoDocumento;

            PlanosDePagamento planosSvc = new PlanosDePagamento(CnnIdent);

            List<PlanoPagamento> lstPlanos = planosSvc.GetPorIds(IdsPlanos);

            AcessoAoServico acessService = new AcessoAoServico(CnnIdent);
            AcessoServico acesso = acessService.Get(1);

            Dictionary<int, PlanoPagamento> dicPlanos = lstPlanos.ToDictionary(x => x.Id, y => y);

            var tiposDocFatura = acesso.GetTiposDocsFaturas();
            string SeriePorDefeito = GetSeriePorDefeito(acesso, TipoDocumento);

            AgendaService agServ = new AgendaService();
            foreach (var linhaAgenda in LinhasAgenda)
            {
                if (!DcProdutos.ContainsKey(linhaAgenda.IdProduto)) continue;

                DadosCliente _cliente = new DadosCliente();

                #region Cria Documento
                var produto = DcProdutos[linhaAgenda.IdProduto];

                string NifResponsavel = "", NomeResponsavel = "", Obs = "", LinhaObs = "";
                int IdResponsavel = 0;
                string SerieDoc = SeriePorDefeito;

                if (dicPlanos.ContainsKey(linhaAgenda.IdPlano))
                {
                    var plano = dicPlanos[linhaAgenda.IdPlano];

                    SerieDoc = plano.EscolheSeriePlano(TipoDocumentoUsar, SeriePorDefeito);
                }

                // A missing payer leaves NifResponsavel empty and IdResponsavel zero on the
                // document.
                if (!DcResponsaveis.ContainsKey(linhaAgenda.IdResponsavel))
                {
                    _cliente = DadosClienteAluno;
                }
                else
                {
                    var responsavel = DcResponsaveis[linhaAgenda.IdResponsavel];

                    NifResponsavel = responsavel.Nif;
                    NomeResponsavel = responsavel.NomeResponsavel;
                    IdResponsavel = responsavel.Id;

                    if (!acesso.NaoIncluirObsRespNoDoc)
                    {
                        if (Angola)
                        {
                            Obs = "Nome: " + NomeResponsavel + ", Cliente: " + responsavel.Nif;
                            LinhaObs = Obs;
                        }
                        else
                        {
                            Obs = "Responsável pelo Pagamento NIF: " + responsavel.Nif + ", " + NomeResponsavel;
                            if (SetorPublico)
                                Obs = "Responsável pelo Pagamento Ent: " + responsavel.Nif + ", " + NomeResponsavel;
                            LinhaObs = Obs;
                        }
                    }

                    // Billing the payer overwrites the observation with the student's name and
                    // Nif, even when NaoIncluirObsRespNoDoc is set.
                    if (!responsavel.FaturarEmNomeAluno)
                    {
                        _cliente.Nome = responsavel.NomeResponsavel;
                        _cliente.Nif = responsavel.Nif;
                        _cliente.CodPostal = responsavel.CodPostal;
                        _cliente.Localidade = responsavel.Localidade;
                        _cliente.Moeda = responsavel.Moeda;
                        _cliente.Morada = responsavel.Morada;
                        _cliente.Country = responsavel.Country;
                        _cliente.NIFFaturacao = responsavel.NIFfaturacao;
                        _cliente.CodEntidade = responsavel.CodEntidade;
                        Obs = "Nome: " + DadosClienteAluno.Nome + ", Processo: " + DadosClienteAluno.Nif;
                        LinhaObs = Obs;
                    }
                    else
                        _cliente = DadosClienteAluno.Copia();

                    _cliente.IdResponsavel = responsavel.Id;

                    // Runs after all observation text is set, so for NIFDorbezo it clears both
                    // unless Parentesco is "Outro".
                    if (acesso.Nif == NIFDorbezo && responsavel.Parentesco != "Outro")
                    {
                        Obs = ""; LinhaObs = "";
                    }
                }
                #endregion

                #region Atualiza referencia do produto nas linhas da agenda
                // The product reference is saved to the agenda line before the document is built.
                if (linhaAgenda.Referencia != produto.Referencia)
                {
                    linhaAgenda.Referencia = produto.Referencia;
                    agServ.AtualizaReferenciaProdutoLinhasAgenda(linhaAgenda.Referencia, linhaAgenda.ID, "G.Lista.Ag.Agrupado");
                }
                #endregion

                #region Novo Documento
                var doc = new Documento();
                doc.AnoEconomico = Ano.ToString();
                doc.RefIdAgenda = IdAgenda;
                doc.NifResponsavel = NifResponsavel;
                doc.RefIdResponsavel = IdResponsavel;
                doc.Obs = Obs;
                doc.LinhaObs = LinhaObs;
                doc.DataDoc = DataDocumento;
                doc.DataVencimento = DataVencimento;
                doc.LinhasDoc = new List<LinhasDocumento>();
                doc.TipoDocumento = TipoDocumentoUsar;
                doc.Serie = SerieDoc;

                #region Atualiza preencher iva gerir iva e preços iva
                // Only Iva is set on the agenda line here; the reference was already synced above
                // when it differed.
                linhaAgenda.Iva = produto.Iva;
                var docLinha = linhaAgenda.ConvertLinhaDocumento(produto.Referencia, false);
                docLinha.Iva = produto.Iva;
                docLinha.TaxaIva = produto.TaxaIva;
                docLinha.RefLinhaAgenda = linhaAgenda;
                docLinha.CodigoIva = produto.MotivoIsencao;
                #endregion

                doc.Cliente = _cliente;

                docLinha.Valor = Math.Abs(docLinha.Valor);
                docLinha.PrecoUnitario = linhaAgenda.PrecoUnitario;
                docLinha.QuantVariavel = linhaAgenda.QuantVariavel;
                docLinha.Quantidade = linhaAgenda.Quantidade;

                doc.LinhasDoc.Add(docLinha);


                doc.TotalDocumento = doc.LinhasDoc.Sum(x => x.Valor);

                // A single line of 40 flagged NC with ValorNC 40 gives ValorPagar 0 and a payment
                // note.
                if (linhaAgenda.NC && tiposDocFatura.Contains(doc.TipoDocumento))
                {
                    doc.ValorPagar = Helpers.Utils.Arredonda((decimal)doc.TotalDocumento - (decimal)linhaAgenda.ValorNC, 2);
                    doc.NotaPagamento = true;
                }
                ListaDocumentos.Add(doc);
                #endregion
            }
            return ListaDocumentos;
        }

        /// <summary>
        /// Calls AtribuiDadosDocumentoParaVerificacao on every document whose type is not a
        /// proforma type; proformas are left as they are.
        /// </summary>
        public void AtribuirGuidsDocumentosLinhaAgenda(List<Documento> listaDocs, AcessoServico acesso)
        {
            var tiposDocProformas = acesso.GetTiposDocsProformas();

            foreach (var d in listaDocs)
            {
                if (!tiposDocProformas.Contains(d.TipoDocumento))
                    d.AtribuiDadosDocumentoParaVerificacao();
            }
        }
        /// <summary>
        /// Makes sure the FICHEIROS_SEPA folder exists under the given path; any exception, such as
        /// a bad path or missing rights, gives false instead of propagating.
        /// </summary>
        public bool CriaCaminhoSEPA(string PhysicalWebPath)
        {
            try
            {
                string VirtualDir = Path.Combine(PhysicalWebPath, "FICHEIROS_SEPA");
                if (!Directory.Exists(VirtualDir)) Directory.CreateDirectory(VirtualDir);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the SEPA collection file for a remittance and returns its FicheiroSEPA record, or
        /// null for a null remittance. A remittance without a stored file gets a new record named
        /// from the current time to the second plus "PAIN008.xml". That record is saved, and the
        /// remittance is updated with its id, replacing the caller's Remessa through ref. A
        /// remittance whose file record exists reuses its PathFile.
        /// </summary>
        public FicheiroSEPA GerarSepaCobranca(ref RemessaBancaria Remessa, string PhysicalWebPath, string CnnIdent, string nifEscola)
        {
            if (Remessa == null) return null;
            DateTime DataCobranca = DateTime.Now;
            CEPAservice cSepaServ = new CEPAservice();

            string VirtualDir = Path.Combine(PhysicalWebPath, "FICHEIROS_SEPA");
            if (!Directory.Exists(VirtualDir)) Directory.CreateDirectory(VirtualDir);

            FichSEPA fSepaServ = new FichSEPA(CnnIdent);
            RemessasBanco remBancoSvc = new RemessasBanco(CnnIdent);
            DadosDoCredor dadosCredorSEPA = new DadosDoCredor(CnnIdent);

            FicheiroSEPA fSepa = fSepaServ.Get(Remessa.IdFicheiro);
            // A missing record is handled like a new one: its Id stays 0, so the branch below
            // creates and saves it.
            if (fSepa == null) fSepa = new FicheiroSEPA();
            string PathFile = fSepa.PathFile;

            if (fSepa.Id == 0)
            {
                string DataCobStr = DataCobranca.ToString("yyyyMMddHHmmss");
                string NomeFile = DataCobStr + "PAIN008.xml";
                PathFile = Path.Combine(VirtualDir, NomeFile);
                fSepa.DataCriacao = DataCobranca;
                fSepa.NomeFicheiro = NomeFile;
                fSepa.PathFile = PathFile;
                fSepa = fSepaServ.Save(fSepa);
                // Must follow Save so the remittance stores the id assigned there.
                Remessa = remBancoSvc.UpdateIdFicheiro(Remessa, fSepa.Id);
            }

            // Creditor name, IBAN, BIC and SEPA ids come from the creditor record with key 1.
            var dadosCredor = dadosCredorSEPA.Get(1);
            List<InformacaoPagamento> LstInfPagamentos = new List<InformacaoPagamento>();

            List<InformacaoPagamento.Movimentos> lstMoves = new List<InformacaoPagamento.Movimentos>();

            foreach (var linha in Remessa.LinhasRem)
            {
                string DtAut = linha.DataAutorizacao.ToString("yyyy-MM-dd");
                // Each remittance line becomes one movement whose amount is rounded to two
                // decimals.
                InformacaoPagamento.Movimentos mov = new InformacaoPagamento.Movimentos(linha.IBAN, linha.SwiftBIC,
                       Helpers.Utils.Arredonda(linha.TotalDocumento, 2), linha.Mandato, linha.DataAutorizacao, linha.NomeCliente, linha.Referencia,
                       linha.TipoCobranca, linha.EstadoCobranca);
                lstMoves.Add(mov);
            }
            // Movements are split by EstadoCobranca into one payment block each, in order of first
            // appearance.
            List<string> lstTipos = lstMoves.Select(x => x.EstadoCobranca).Distinct().ToList();

            foreach (var Tipo in lstTipos)
            {
                var MovsPorTipo = lstMoves.FindAll(x => x.EstadoCobranca == Tipo);

                // The block id joins message id, state and remittance id: MsgId "M1", state "A"
                // and remittance 7 give "M1-A-7".
                string IdMov = fSepa.MsgId + "-" + Tipo + "-" + Remessa.Id.ToString();
                // Every block uses the remittance's DataCobranca as collection date, while the
                // file header uses the current time.
                InformacaoPagamento inf = new InformacaoPagamento(Tipo, IdMov, Remessa.DataCobranca,
                    dadosCredor.NomeCredor, dadosCredor.IBAN, dadosCredor.BIC, dadosCredor.NumSEPA, MovsPorTipo);
                LstInfPagamentos.Add(inf);
            }

            DadosFicheiroBanco dFicheiroBanco = new DadosFicheiroBanco(DataCobranca, fSepa.MsgId, dadosCredor.NomeCredor, LstInfPagamentos);
            cSepaServ.GeraFicheiroSEPA(dFicheiroBanco, PathFile, nifEscola, dadosCredor.IdCredor);

            return fSepa;
        }

        /// <summary>
        /// Builds the same SEPA content as GerarSepaCobranca but returns it as an XML string, with
        /// no folder, file or stored record; a null remittance gives an empty string. The
        /// FicheiroSEPA exists only in memory with Id 0, and SetMsgId gives the message id used in
        /// block ids. Remessa is never reassigned here.
        /// </summary>
        public string GerarSepaXMLCobrancaPrevisao(ref RemessaBancaria Remessa, string CnnIdent, string nifEscola)
        {
            if (Remessa == null) return "";
            DateTime DataCobranca = DateTime.Now;
            CEPAservice cSepaServ = new CEPAservice();
            DadosDoCredor dadosCredorSEPA = new DadosDoCredor(CnnIdent);
            string DataCobStr = DataCobranca.ToString("yyyyMMddHHmmss");
            FicheiroSEPA fSepa = new FicheiroSEPA(0, "", DataCobranca, "");
            fSepa.SetMsgId();

            var dadosCredor = dadosCredorSEPA.Get(1);
            List<InformacaoPagamento> LstInfPagamentos = new List<InformacaoPagamento>();

            List<InformacaoPagamento.Movimentos> lstMoves = new List<InformacaoPagamento.Movimentos>();

            foreach (var linha in Remessa.LinhasRem)
            {
                string DtAut = linha.DataAutorizacao.ToString("yyyy-MM-dd");
                InformacaoPagamento.Movimentos mov = new InformacaoPagamento.Movimentos(linha.IBAN, linha.SwiftBIC,
                    Helpers.Utils.Arredonda(linha.TotalDocumento, 2), linha.Mandato, linha.DataAutorizacao, linha.NomeCliente, linha.Referencia,
                    linha.TipoCobranca, linha.EstadoCobranca);
                lstMoves.Add(mov);
            }
            List<string> lstTipos = lstMoves.Select(x => x.EstadoCobranca).Distinct().ToList();

            foreach (var Tipo in lstTipos)
            {
                var MovsPorTipo = lstMoves.FindAll(x => x.EstadoCobranca == Tipo);

                string IdMov = fSepa.MsgId + "-" + Tipo + "-" + Remessa.Id.ToString();
                InformacaoPagamento inf = new InformacaoPagamento(Tipo, IdMov, Remessa.DataCobranca, dadosCredor.NomeCredor, dadosCredor.IBAN, dadosCredor.BIC,
                    dadosCredor.NumSEPA, MovsPorTipo);
                LstInfPagamentos.Add(inf);
            }

            DadosFicheiroBanco dFicheiroBanco = new DadosFicheiroBanco(DataCobranca, fSepa.MsgId, dadosCredor.NomeCredor, LstInfPagamentos);
            return cSepaServ.GeraFicheiroSEPA_XML(dFicheiroBanco, nifEscola, dadosCredor.IdCredor);
        }

        /// <summary>
        /// Builds a bank remittance from documents with ModoPag "DD" whose type is an invoice type.
        /// An empty list, or one with no such documents, returns a new empty RemessaBancaria
        /// without a database call.
        /// </summary>
        public RemessaBancaria CriaRemessaComBaseDocumentos(List<Documento> LstDocs, int Ano, string CnnIdent, AcessoServico acesso)
        {
            if (LstDocs.Count == 0) return new RemessaBancaria();
            // The due date comes from the first document of the whole list, before filtering, and
            // is used for all selected documents.
            DateTime DataVencimento = LstDocs.FirstOrDefault().DataVencimento;

            var tiposFatura = acesso.GetTiposDocsFaturas();
            var DocsMD = LstDocs.FindAll(x => x.ModoPag == "DD" && tiposFatura.Contains(x.TipoDocumento));
            if (DocsMD.Count == 0) return new RemessaBancaria();
            RemessasBanco remBancoSvc = new RemessasBanco(CnnIdent);
            return remBancoSvc.ProcessaRemBancariaAgendaDocs(Ano, DocsMD, DataVencimento, acesso);
        }
    }
}
