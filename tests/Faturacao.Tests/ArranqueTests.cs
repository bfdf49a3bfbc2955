/*
 * Tests the start-up services on a new database: AcessoAoServico saving and reading the service
 * access record with its last polling time, and AtualizacoesService running its one-time updates
 * of document types and SMTP server. Each update is logged under a name such as Inovar_ATv1 or
 * Inovar_ATv4, and a name already logged is not run again on that database.
 */
using System;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DBASE;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Logs;
using InovarMais.Core;
using Xunit;

namespace Faturacao.Tests
{
    public class ArranqueTests
    {
        [Fact]
        public void AcessoAoServico_GuardaELeComAUltimaConsulta()
        {
            string cnn = BaseDados.Nova();
            var api = new AcessoAoServico(cnn);
            // A new database has no access record, so Get gives null.
            Assert.Null(api.Get(1));
            api.Save(new AcessoServico(1, "500100200", "segredo", "http://127.0.0.1:1/", true, false));
            var quando = new DateTime(2026, 3, 4, 10, 20, 30);
            // The polling time is read back equal to the second, as written.
            api.SaveUltimaExecucaoPolling(quando);

            var lido = api.Get(1);
            Assert.Equal("500100200", lido.Nif);
            Assert.True(lido.UsaReferenciasPreInsc);
            Assert.Equal(quando, lido.UltimaExecucaoPolling);
        }

        [Fact]
        public void Atualizacoes_RealinhamTiposDocumentosESMTPUmaVez()
        {
            string cnn = BaseDados.Nova();
            var atualizacoes = new AtualizacoesService(cnn);
            // sem registo de acesso não faz nada
            atualizacoes.Run();
            Assert.Null(new LogsService().GetLogGenerico("Inovar_ATv1"));

            var acesso = new AcessoServico(1, "500100200", "", "", false, false) { EmailSMTP = "smtp-antigo.example" };
            acesso.TipoDocs.Add(new ConfigTipoDoc("FT", "FAC", "Fatura", "", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", false));
            new AcessoAoServico(cnn).Save(acesso);
            // Document d1 has FAC, the external type of the FT configuration, and d2 has none, so
            // Run changes only d1's TipoDoc to FAC.
            SQL.X(cnn, "INSERT INTO FATURACAO_DocumentoDeVenda (ExternalIDdoc, TipoDoc, TipoDocExternal) VALUES ('d1', 'FT', 'FAC'), ('d2', 'FT', NULL)");

            // Run replaces the old SMTP server, activates the FT configuration and records both
            // update logs.
            atualizacoes.Run();

            var lido = new AcessoAoServico(cnn).Get(1);
            Assert.Equal("mail.faturacao.example", lido.EmailSMTP);
            Assert.True(lido.TipoDocs[0].Ativo);
            Assert.Equal("FAC", lido.TipoDocs[0].CodTipoDoc);
            var tipos = SQL.Q(cnn, "SELECT ExternalIDdoc, TipoDoc FROM dbo.FATURACAO_DocumentoDeVenda ORDER BY ExternalIDdoc").Rows;
            Assert.Equal("FAC", tipos[0]["TipoDoc"]);
            Assert.Equal("FT", tipos[1]["TipoDoc"]);
            Assert.NotNull(new LogsService().GetLogGenerico("Inovar_ATv1"));
            Assert.NotNull(new LogsService().GetLogGenerico("Inovar_ATv4"));

            // já registada: não volta a correr
            lido.EmailSMTP = "smtp-antigo.example";
            new AcessoAoServico(cnn).Save(lido);
            atualizacoes.VerificaServidorSMTP("Inovar_ATv4", lido);
            Assert.Equal("smtp-antigo.example", new AcessoAoServico(cnn).Get(1).EmailSMTP);

            // outra empresa no mesmo processo também as corre
            string outra = BaseDados.Nova();
            new AcessoAoServico(outra).Save(new AcessoServico(1, "500300400", "", "", false, false) { EmailSMTP = "smtp-antigo.example" });
            // The once-only record is kept per database, so a second database in the same process
            // still gets the SMTP update.
            new AtualizacoesService(outra).Run();
            Assert.Equal("mail.faturacao.example", new AcessoAoServico(outra).Get(1).EmailSMTP);
        }
    }
}
