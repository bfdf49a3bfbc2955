/*
 * Each test builds a fresh database through BaseDados.Nova and drives one local-table service
 * through save, read and delete. The assertions pin down the services' rules: filtering by year,
 * reusing a record instead of duplicating it, expanding lines with product data, and ordering and
 * appending text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.DAL;
using Faturacao.DBASE.Models;
using Faturacao.DBASE.Models.Produto;
using Faturacao.DBASE.Services;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using InovarMais.Core;
using Xunit;

namespace Faturacao.Tests
{
    public class TabelasLocaisTests
    {
        [Fact]
        public void ProdutosGeral_TaxasDescontoEModelosMultiProdutoExpandidosEmLinhasDaAgenda()
        {
            string cnn = BaseDados.Nova();
            var srv = new ProdutosGeralService();
            // Two discount types with different years are saved, so the 2025 query must return
            // exactly one.
            srv.SaveTipoTaxaDesconto(new List<TipoTaxaDesconto> { new TipoTaxaDesconto(0, 10, 5, true, 2025), new TipoTaxaDesconto(0, 20, 0, true, 2024) }, "ut");
            var taxa = srv.GetTiposTaxasDescontos(2025).Single();
            // Looking the record up again by its ID returns the same data, with TaxaMensalidade 5.
            Assert.Equal(5, srv.GetTipoTaxasDescontos(taxa.ID).TaxaMensalidade);

            using (var s = new DB(cnn).GetSession())
                s.Insert(new Artigos { Id = 7, Referencia = "LAN", Descricao = "Lanche", Preco = 2.5 });
            var lanc = srv.SaveLancTipoMultiProduto(2025, "Lanches", "ut");
            // Saving the same year and name a second time gives back the existing ID instead of
            // creating a new record.
            Assert.Equal(lanc.ID, srv.SaveLancTipoMultiProduto(2025, "Lanches", "ut").ID);
            // Product 99 has no Artigos row, so its expanded line has no product data to draw on.
            srv.SaveLinhasTipoMultiProduto(new List<LinhasTipoMultiProduto> { new LinhasTipoMultiProduto(0, lanc.ID, 7, 4), new LinhasTipoMultiProduto(0, lanc.ID, 99, 1) }, "ut");

            var linhas = srv.GetLinhasAgendaTipoMultiProduto(lanc.ID);
            Assert.Equal(2, linhas.Count);
            var lanche = linhas.Single(x => x.LinhaAg.IdProduto == 7).LinhaAg;
            Assert.Equal("LAN", lanche.Referencia);
            // Quantity 4 times the article price 2.5 gives 10.
            Assert.Equal(10, lanche.Valor);
            // The line for the missing product still appears in the list, but with value 0.
            Assert.Equal(0, linhas.Single(x => x.LinhaAg.IdProduto == 99).LinhaAg.Valor);

            srv.RemoveLancTipoMultiProduto(lanc.ID);
            // Removing the record also removes its lines, as the next check confirms.
            Assert.Null(srv.GetLancTipoMultiProduto(lanc.ID));
            Assert.Empty(srv.GetLinhasTipoMultiProduto(lanc.ID));
        }

        [Fact]
        public void Multas_ListaLeGuardaApagaEDizSeHaConfiguracao()
        {
            var srv = new MultasServices(BaseDados.Nova());
            Assert.False(srv.ExisteConfig());
            Assert.Empty(srv.GetMultas());
            // An unknown ID gives back an object with Id 0, not null.
            Assert.Equal(0, srv.GetMulta(3).Id);

            var multa = srv.SaveMulta(new Multa { DiaDe = 11, DiaAte = 0, Taxa = 5 });
            multa.Taxa = 7;
            // Saving the returned object again updates the same row, so only one fine remains.
            srv.SaveMulta(multa);
            Assert.True(srv.ExisteConfig());
            Assert.Equal(7, srv.GetMultas().Single().Taxa);

            srv.DeleteMulta(multa);
            Assert.False(srv.ExisteConfig());
        }

        [Fact]
        public void ConfiguracoesGerais_GuardaEOrdenaModosPagamento()
        {
            var srv = new ConfiguracoesGeraisService(BaseDados.Nova());
            var conf = srv.GetConfiguracoesGerais();
            conf.OrdemModosPagamento = new List<string> { "MB", "NUM" };
            srv.SaveConfiguracoesGerais(conf);

            var modos = new List<ModosPagamento> { new ModosPagamento("NUM", "Numerário", ""), new ModosPagamento("TRF", "Transferência", ""), new ModosPagamento("MB", "Multibanco", "") };
            // The configured codes come first, in their saved order, and TRF, which is not
            // configured, goes last.
            var ordem = ConfiguracoesGeraisService.OrdenaModoPagamento(srv.GetConfiguracoesGerais().OrdemModosPagamento, modos);
            Assert.Equal(new[] { "MB", "NUM", "TRF" }, ordem.Select(x => x.CodMov));
        }

        [Fact]
        public void ObservacoesDocumento_AcrescentaSemRepetir()
        {
            var srv = new DocumentosObservacoesService(BaseDados.Nova());
            // With nothing saved, the service still returns an object, but its text is null.
            Assert.Null(srv.GetObservacoes("D1").Observacao);
            srv.AtualizaObservacoes("D1", "Pago em numerário");
            srv.AtualizaObservacoes("D1", "Entregue ao pai");
            // Text already present is not added again. New text goes on its own line after
            // Environment.NewLine.
            srv.AtualizaObservacoes("D1", "Pago em numerário");
            Assert.Equal("Pago em numerário" + Environment.NewLine + "Entregue ao pai", srv.GetObservacoes("D1").Observacao);

            // For a document with no notes, the returned object can be filled in and saved
            // directly.
            var obs = srv.GetObservacoes("D2");
            obs.Observacao = "Anulado";
            srv.SaveObservacao(obs);
            Assert.Equal("Anulado", srv.GetObservacoes("D2").Observacao);
        }

        [Fact]
        public void FacLog_GravaRegisto()
        {
            string cnn = BaseDados.Nova();
            new FacLogService(cnn).GravaLog(new FacLog { Data = new DateTime(2026, 1, 2), IDUtilizador = "4", ClassName = "Agendas", ActionDetailsDescription = "Aplicou o plano 3" });
            // The log is read back through its own session, which shows the row was written to the
            // database.
            using (var s = new DB(cnn).GetSession())
                Assert.Equal("Aplicou o plano 3", s.Query<FacLog>().Single().ActionDetailsDescription);
        }
    }
}
