/*
 * Checks the two Luanda queries for documents with a Multibanco reference still to pay, run
 * against the billing service's test server. The constructor starts a fresh base, adds an account
 * for the Luanda tax number and adds three documents: one with a reference, one without, and one
 * cancelled with a reference. xUnit builds a new instance for each test and calls Dispose
 * afterwards, so every test gets its own server and documents.
 */
using System;
using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using Estado = Servidores.ServicoFaturacao.Estado;

namespace Faturacao.Tests
{
    /// <summary>
    /// The Luanda school's documents with a Multibanco reference still to be paid, asked of the billing service's stand-in.
    /// </summary>
    public class ReferenciasMBLuandaTests : IDisposable
    {
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly AcessoServico Acesso;
        readonly List<string> Ids = new List<string> { "d1", "d2", "d3" };

        public ReferenciasMBLuandaTests()
        {
            BaseDados.Nova();
            var servico = Servidores.Estado<Estado>();
            servico.Contas.Add(new JObject { ["Nif"] = FaturacaoService.NIFLuanda, ["Secret"] = "segredo" });
            Acesso = new AcessoServico(1, FaturacaoService.NIFLuanda, "segredo", Servidores.Endereco, false, false);
            // d1 is the only document that has a reference and is not cancelled, so it is the only
            // one expected back.
            servico.Documentos.Add(Doc("d1", "111 222 333", false));
            servico.Documentos.Add(Doc("d2", "", false));
            servico.Documentos.Add(Doc("d3", "111 222 444", true));
        }

        public void Dispose()
        {
            // Stops the test server built for this instance.
            Servidores.Dispose();
        }

        static JObject Doc(string id, string referencia, bool anulado)
        {
            return new JObject { ["IDdoc"] = id, ["TipoDocumento"] = "FA", ["Serie"] = "A", ["ReferenciaMB"] = referencia, ["Anulado"] = anulado, ["TotalDocumento"] = 30 };
        }

        [Fact]
        public void GetDocumentosComReferenciaMBValida_Luanda_OsDocumentosComReferenciaPorPagar()
        {
            Assert.Equal(new HashSet<string> { "d1" }, new FaturacaoService().GetDocumentosComReferenciaMBValida_Luanda(Acesso, Ids));
        }

        [Fact]
        public void DocumentoComReferenciaMBValida_Luanda_UmDocumento()
        {
            var srv = new FaturacaoService();
            Assert.True(srv.DocumentoComReferenciaMBValida_Luanda(Acesso, "d1"));
            Assert.False(srv.DocumentoComReferenciaMBValida_Luanda(Acesso, "d3"));
        }

        [Fact]
        public void OutraEscola_NenhumDocumentoNaListaMasCadaUmValido()
        {
            // For a school other than Luanda, the list query returns nothing, yet the
            // single-document check returns true even for d2, which has no reference.
            Acesso.Nif = "500100200";
            var srv = new FaturacaoService();
            Assert.Empty(srv.GetDocumentosComReferenciaMBValida_Luanda(Acesso, Ids));
            Assert.True(srv.DocumentoComReferenciaMBValida_Luanda(Acesso, "d2"));
        }
    }
}
