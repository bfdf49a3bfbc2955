/*
 * Builds sales statistics from document history read through the invoicing web service, and
 * resolves payment plan names for extra-activity enrolments. GetDadosParaEstatisticas fetches
 * document headers and then their lines, copies header data onto each line, makes credit-nature
 * amounts negative, and then sums the lines by reference, description, month and one chosen
 * dimension. The plan methods gather the distinct positive plan ids and load their names in
 * batches through PlanosDePagamento. They return one AtividadeExtraAlunosPlano per kept item, with
 * an empty description when no name is found.
 */
using Faturacao.API.V1;
using Faturacao.DBASE.Models;
using Faturacao.DBASE.Services;
using Faturacao.DTOs;
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.ExternalServices.WebServiceFaturacao.Primavera;
using InovarMais.Core;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {
        /// <summary>
        /// Sums document lines into EstatisticaVendas rows for the map type chosen. An empty
        /// tiposDoc returns null, while a missing or incomplete access record returns an empty
        /// list, so callers see two different "no data" results.
        /// </summary>
        public List<EstatisticaVendas> GetDadosParaEstatisticas(DateTime dataInicial, DateTime dataFinal, EstatisticaVendas.Mapa.TipoMapa mapa, bool incluirAnulados, List<string> tiposDoc)
        {
            if (tiposDoc.Count == 0)
                return null;

            var strCon = SQL.GetConnectionString(BdItem.Faturacao);
            var acessos = new AcessoAoServico(strCon);
            // Only the access record with id 1 is used for the service credentials and the
            // document type settings.
            var acesso = acessos.Get(1);

            if (acesso == null)
                return new List<EstatisticaVendas>();
            if (!Utils.TemDadosAcesso(acesso))
                return new List<EstatisticaVendas>();

            var ws = new WsFaturacaoDocumentosV2(acesso);
            var erros = "";
            // The search runs on document date between the two dates and is limited to the
            // requested document types.
            var filtro = new DadosFiltro((List<string>)null, dataInicial, dataFinal, true,
                                            tiposDoc, (List<string>)null, DadosFiltro.DataPesquisa.DataDoc);
            var documentos = ws.GetDocumentosHistorico(ref erros, filtro);
            // Any error text returned by the service aborts the whole request with that text, so
            // no partial statistics are built.
            if (!string.IsNullOrEmpty(erros))
                throw new Exception(erros);

            //remover documentos anulados
            if (!incluirAnulados)
                documentos.RemoveAll(x => x.Anulado);

            // Headers are keyed by Iddoc. If an id appears twice, the later header wins, so each
            // id maps to exactly one document.
            var dcDocs = new Dictionary<string, DocumentosHistorico>();
            foreach (var d in documentos)
                dcDocs[d.Iddoc] = d;

            var lstDocsYPRIMAVERA = dcDocs.Keys.ToList();

            // Lines for all kept documents are read in one call and come back as a map from
            // document id to its lines.
            var dcLinhasDocs = GetDcIdDocLinhasDocumento(acesso, lstDocsYPRIMAVERA);

            var lstFinal = new List<LinhaPendentes>();
            var lstEstatistica = new List<EstatisticaVendas>();

            // Only types found in the access configuration get a nature entry. A requested type
            // that is missing there keeps its lines' signs as stored.
            var tiposDocDados = acesso.TipoDocs.FindAll(x => tiposDoc.Contains(x.CodTipoDoc));

            var dcNatureza = new Dictionary<string, string>();
            foreach (var t in tiposDocDados)
                dcNatureza[t.CodTipoDoc] = t.Natureza;

            var dcRefFamilia = new Dictionary<string, Familias>();
            // The family lookup is loaded only for FamiliaArtigo. Other maps keep an empty
            // dictionary, so Tag2 stays empty for them.
            if (mapa == EstatisticaVendas.Mapa.TipoMapa.FamiliaArtigo)
                dcRefFamilia = GetDictReferenciaProdutoFamilia(acesso);

            foreach (var k in dcLinhasDocs.Keys)
            {
                // A line set whose id has no matching header is skipped, so only headers that
                // passed the cancelled filter contribute.
                if (!dcDocs.ContainsKey(k))
                    continue;

                var doc = dcDocs[k];
                var linhas = dcLinhasDocs[k];
                foreach (var l in linhas)
                {
                    // Zero-total lines are dropped before grouping, so their quantity is not
                    // counted either.
                    if (l.TotalLinha == 0)
                        continue;

                    // The line objects are changed in place. Header fields are copied onto them
                    // because the grouping below reads only line fields.
                    l.TipoDoc = doc.TipoDoc;
                    l.Entidade = doc.Entidade + " - " + doc.NomeEnt;
                    l.NIF = doc.NIF;
                    l.Serie = doc.Serie;
                    l.ValorTotal = doc.ValorTotal;
                    // Tag holds the document month from 1 to 12 and becomes Mes. A January in one
                    // year and a January in the next share one bucket when the range spans both.
                    l.Tag = doc.DataDoc.Month;

                    if (dcNatureza.ContainsKey(doc.TipoDoc))
                    {
                        var nat = dcNatureza[doc.TipoDoc];
                        // Nature "C" forces every amount to be negative whatever its stored sign.
                        // For example, a TotalLinha of 50 or of -50 both become -50, so these
                        // documents subtract in the sums. ValorTotal is copied unchanged.
                        if (nat == "C")
                        {
                            l.TotalLinha = -1 * Math.Abs(l.TotalLinha);
                            l.TotalSemIva = -1 * Math.Abs(l.TotalSemIva);
                            l.ValorIva = -1 * Math.Abs(l.ValorIva);
                            l.Desconto = -1 * Math.Abs(l.Desconto);
                            l.Quantidade = -1 * Math.Abs(l.Quantidade);
                        }
                    }

                    // Tag2 is reset first, so a line with no reference, or a reference with no
                    // family, is grouped under an empty family.
                    l.Tag2 = "";
                    if (!string.IsNullOrEmpty(l.Referencia) && dcRefFamilia.ContainsKey(l.Referencia))
                    {
                        var fam = dcRefFamilia[l.Referencia];
                        l.Tag2 = fam.Descricao;
                    }

                    lstFinal.Add(l);
                }
            }

            // Each map groups by Referencia, Descricao, month and one extra key, and sums the five
            // amounts. For example, two lines for the same article, type and month with TotalLinha
            // 100 and -30 give a single row of 70.
            if (mapa == EstatisticaVendas.Mapa.TipoMapa.ArtigoDocumento)
            {
                lstEstatistica =
                        lstFinal.GroupBy(c => new { c.Referencia, c.TipoDoc, c.Descricao, c.Tag })
                        .Select(gcs => new EstatisticaVendas()
                        {
                            TipoDoc = gcs.Key.TipoDoc,
                            Descricao = gcs.Key.Descricao,
                            Mes = gcs.Key.Tag,
                            TotalLinha = gcs.Sum(x => x.TotalLinha),
                            Referencia = gcs.Key.Referencia,
                            ValorIva = gcs.Sum(x => x.ValorIva),
                            TotalSemIva = gcs.Sum(x => x.TotalSemIva),
                            Desconto = gcs.Sum(x => x.Desconto),
                            Quantidade = gcs.Sum(x => x.Quantidade),
                        }).ToList();
                // The rows are sorted by reference and then by description. Ties keep their
                // grouping order, because OrderBy is stable.
                lstEstatistica = lstEstatistica.OrderBy(x => x.Referencia).ThenBy(x => x.Descricao).ToList();
            }
            else if (mapa == EstatisticaVendas.Mapa.TipoMapa.SerieArtigo)
            {
                lstEstatistica =
                        lstFinal.GroupBy(c => new { c.Referencia, c.Serie, c.Descricao, c.Tag })
                        .Select(gcs => new EstatisticaVendas()
                        {
                            Serie = gcs.Key.Serie,
                            Descricao = gcs.Key.Descricao,
                            Mes = gcs.Key.Tag,
                            TotalLinha = gcs.Sum(x => x.TotalLinha),
                            Referencia = gcs.Key.Referencia,
                            ValorIva = gcs.Sum(x => x.ValorIva),
                            TotalSemIva = gcs.Sum(x => x.TotalSemIva),
                            Desconto = gcs.Sum(x => x.Desconto),
                            Quantidade = gcs.Sum(x => x.Quantidade),
                        }).ToList();
                lstEstatistica = lstEstatistica.OrderBy(x => x.Referencia).ThenBy(x => x.Descricao).ToList();
            }
            else if (mapa == EstatisticaVendas.Mapa.TipoMapa.EntidadeArtigo)
            {
                lstEstatistica =
                        lstFinal.GroupBy(c => new { c.Referencia, c.Entidade, c.Descricao, c.Tag })
                        .Select(gcs => new EstatisticaVendas()
                        {
                            Entidade = gcs.Key.Entidade,
                            Descricao = gcs.Key.Descricao,
                            Mes = gcs.Key.Tag,
                            TotalLinha = gcs.Sum(x => x.TotalLinha),
                            Referencia = gcs.Key.Referencia,
                            ValorIva = gcs.Sum(x => x.ValorIva),
                            TotalSemIva = gcs.Sum(x => x.TotalSemIva),
                            Desconto = gcs.Sum(x => x.Desconto),
                            Quantidade = gcs.Sum(x => x.Quantidade),
                        }).ToList();
                lstEstatistica = lstEstatistica.OrderBy(x => x.Referencia).ThenBy(x => x.Descricao).ToList();
            }
            else if (mapa == EstatisticaVendas.Mapa.TipoMapa.FamiliaArtigo)
            {
                lstEstatistica =
                        lstFinal.GroupBy(c => new { c.Referencia, c.Tag2, c.Descricao, c.Tag })
                        .Select(gcs => new EstatisticaVendas()
                        {
                            Familia = gcs.Key.Tag2,
                            Descricao = gcs.Key.Descricao,
                            Mes = gcs.Key.Tag,
                            TotalLinha = gcs.Sum(x => x.TotalLinha),
                            Referencia = gcs.Key.Referencia,
                            ValorIva = gcs.Sum(x => x.ValorIva),
                            TotalSemIva = gcs.Sum(x => x.TotalSemIva),
                            Desconto = gcs.Sum(x => x.Desconto),
                            Quantidade = gcs.Sum(x => x.Quantidade),
                        }).ToList();
                lstEstatistica = lstEstatistica.OrderBy(x => x.Referencia).ThenBy(x => x.Descricao).ToList();
            }

            // A map value that matches none of the four branches returns an empty list.
            return lstEstatistica;
        }

        /// <summary>
        /// Returns the plan id to description map for the school year, as read by the
        /// PlanosDePagamento data access.
        /// </summary>
        public Dictionary<int, string> GetDictIdPlanoDescricao(int anoLetivo)
        {
            var strCon = SQL.GetConnectionString(BdItem.Faturacao);
            var planosDao = new PlanosDePagamento(strCon);
            return planosDao.GetDictIdPlanoDescricao(anoLetivo);
        }

        /// <summary>
        /// Keeps only the activities that are valid for the school year, sets each one's plan from
        /// the activity configuration, and pairs it with that plan's name.
        /// </summary>
        public List<AtividadeExtraAlunosPlano> GetPlanosAtividadesAluno(List<AtividadesExtraAluno> lst, int anoletivo)
        {
            var lstRetorno = new List<AtividadeExtraAlunosPlano>();

            if (lst.Count == 0)
                return lstRetorno;

            var service = new AtividadesExtraService();
            var dcValidas = service.GetDictAtividades(anoletivo);

            // Items whose activity is not in the year's activity dictionary are dropped from the
            // result.
            var lstFiltrada = lst.FindAll(x => dcValidas.ContainsKey(x.PkAtividade));
            if (lstFiltrada.Count == 0)
                return lstRetorno;

            // FkPlano is written onto the caller's own items. An item whose activity has no
            // configuration keeps the FkPlano it already had.
            var dcAtAluno = service.GetDictIdAtividadeConfPlano(anoletivo);
            foreach (var item in lstFiltrada)
            {
                if (!dcAtAluno.ContainsKey(item.PkAtividade))
                    continue;
                item.FkPlano = dcAtAluno[item.PkAtividade].FkPlano;
            }

            // Only positive plan ids are looked up. Items with zero or negative ids end up with an
            // empty description.
            var lstIdsPlano = lstFiltrada.Where(x => x.FkPlano > 0).Select(x => x.FkPlano).Distinct().ToList();

            var dcIdDescricao = new Dictionary<int, string>();
            if (lstIdsPlano.Count > 0)
            {
                var strCon = SQL.GetConnectionString(BdItem.Faturacao);
                var daoPlano = new PlanosDePagamento(strCon);
                // Plan ids are passed to GetPorIds in sublists built by Utils.GetSplittedList with
                // size 2000, so a large id set is queried over several calls.
                var lstSplited = Utils.GetSplittedList(lstIdsPlano, 2000);
                foreach (var lstIds in lstSplited)
                {
                    var lstPlanos = daoPlano.GetPorIds(lstIds);
                    foreach (var item in lstPlanos)
                    {
                        // Plan names are keyed by id. If an id comes back more than once, the last
                        // name read wins.
                        dcIdDescricao[item.Id] = item.Nome;
                    }
                }
            }


            foreach (var item in lstFiltrada)
            {
                var descricao = "";
                // An item whose plan is not found still produces a row, with an empty plan
                // description.
                if (dcIdDescricao.ContainsKey(item.FkPlano))
                    descricao = dcIdDescricao[item.FkPlano];

                lstRetorno.Add(new AtividadeExtraAlunosPlano(item.PkAtividade, item.FkPlano, descricao,
                        item.DescricaoAtividade, item.FkAluno,
                        item.NumProcesso, item.NomeAluno,
                        item.DataInicio, item.DataFim));
            }

            return lstRetorno;
        }

        /// <summary>
        /// Works like GetPlanosAtividadesAluno but trusts the FkPlano already on each item. It does
        /// no filtering by school year and assigns no plans.
        /// </summary>
        public List<AtividadeExtraAlunosPlano> ConvertePlanosAtividadesAluno(List<AtividadesExtraAluno> lst, int anoletivo)
        {
            var lstRetorno = new List<AtividadeExtraAlunosPlano>();

            if (lst.Count == 0)
                return lstRetorno;

            var lstIdsPlano = lst.Where(x => x.FkPlano > 0).Select(x => x.FkPlano).Distinct().ToList();

            var dcIdDescricao = new Dictionary<int, string>();
            if (lstIdsPlano.Count > 0)
            {
                var strCon = SQL.GetConnectionString(BdItem.Faturacao);
                var daoPlano = new PlanosDePagamento(strCon);
                var lstSplited = Utils.GetSplittedList(lstIdsPlano, 2000);
                foreach (var lstIds in lstSplited)
                {
                    var lstPlanos = daoPlano.GetPorIds(lstIds);
                    foreach (var item in lstPlanos)
                    {
                        dcIdDescricao[item.Id] = item.Nome;
                    }
                }
            }


            // The output has one row per input item, in input order, including items with no plan.
            foreach (var item in lst)
            {
                var descricao = "";
                if (dcIdDescricao.ContainsKey(item.FkPlano))
                    descricao = dcIdDescricao[item.FkPlano];

                lstRetorno.Add(new AtividadeExtraAlunosPlano(item.PkAtividade, item.FkPlano, descricao,
                        item.DescricaoAtividade, item.FkAluno,
                        item.NumProcesso, item.NomeAluno,
                        item.DataInicio, item.DataFim));
            }

            return lstRetorno;
        }

        /// <summary>
        /// Only an access whose Nif equals NIFLuanda calls the V3 documents service. Any other
        /// access gets an empty set without a service call.
        /// </summary>
        public HashSet<string> GetDocumentosComReferenciaMBValida_Luanda(AcessoServico acesso, List<string> idsDocs)
        {
            if (acesso.Nif != NIFLuanda)
                return new HashSet<string>();
            var ws = new DocumentosServiceV3(acesso);
            return ws.GetDocumentosComReferenciaMBValida(idsDocs);
        }

    }
}
