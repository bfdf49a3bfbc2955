/*
 * Each test gets a fresh database and a test billing server holding invoices fa1, fa2 and fa3,
 * plus receipt rec1 settling 50 of fa1. fa1's client code is 1234, student 9's process number,
 * with NIF 222222222. fa2 belongs to the mother, C211, and fa3 to C299. Only C211 is a registered
 * client on the server. Escola registers a server account and saves Acesso under a given NIF,
 * which switches the school that the stored access belongs to. The service calls read that stored
 * access through Cnn, except GetSeriePorDefeito, which takes the Acesso object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Faturacao.API.V1;
using Faturacao.DAL;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using InovarMais.Core;
using Newtonsoft.Json.Linq;
using Xunit;
using Estado = Servidores.ServicoFaturacao.Estado;

namespace Faturacao.Tests
{
    /// <summary>
    /// Printing, a student's documents, clients and series through the billing web service's stand-in. Student 9
    /// (process 1234, NIF 222222222) has an invoice, his mother (client C211) another, and a stranger a third.
    /// </summary>
    public class DocumentosClientesTests : IDisposable
    {
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly string Cnn = BaseDados.Nova();
        readonly Estado Servico;
        readonly AcessoServico Acesso;
        readonly FaturacaoService Fs = new FaturacaoService();

        public DocumentosClientesTests()
        {
            Servico = Servidores.Estado<Estado>();
            Acesso = new AcessoServico(1, "", "segredo", Servidores.Endereco, false, false);
            Acesso.TipoDocs.Add(new ConfigTipoDoc("FA", "FA", "Fatura", "A", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true));
            Acesso.TipoDocs.Add(new ConfigTipoDoc("REC", "REC", "Recibo", "R", ModuloFaturacao.ContaCorrente, TipoDoc.Recibo, "C", true));
            // The access is saved here, after the document types are added, so the stored copy has
            // them for SeriesDoTipo.
            Escola("123456789");
            Servico.Clientes.Add(new JObject { ["CodEntidade"] = "C211", ["Nome"] = "Mãe", ["Nif"] = "211111111" });
            Servico.Documentos.AddRange(new[] { Doc("fa1", 1, "1234", "222222222"), Doc("fa2", 2, "C211", "211111111"), Doc("fa3", 3, "C299", "299999999") });
            // rec1 takes a copy of fa1's client, so it belongs to student 9 as well.
            Servico.Documentos.Add(new JObject
            {
                ["IDdoc"] = "rec1", ["TipoDocumento"] = "REC", ["Serie"] = "R", ["Numero"] = 1, ["Cliente"] = Servico.Documentos[0]["Cliente"].DeepClone(),
                ["Liquidacoes"] = new JArray { new JObject { ["IdLinha"] = "l1", ["IdDoc"] = "fa1", ["ValorRecebido"] = 50 } }, ["TotalDocumento"] = 50
            });
            // Student 9 has process 1234 and NIF 222222222. The guardian Mãe links NIF 211111111
            // and code C211 to him.
            SQL.X(Cnn, "INSERT INTO I_IdentAluno (PK_IdentAluno, Nome, NumeroProcesso, NFiscal) VALUES (9, 'Rui', 1234, '222222222')");
            using (var s = new DB(Cnn).GetSession())
                s.Insert(new Responsavel { Id = 1, IdAluno = 9, NomeResponsavel = "Mãe", Nif = "211111111", CodEntidade = "C211" });
        }

        public void Dispose()
        {
            Servidores.Dispose();
        }

        void Escola(string nif)
        {
            Servico.Contas.Add(new JObject { ["Nif"] = nif, ["Secret"] = "segredo" });
            Acesso.Nif = nif;
            new AcessoAoServico(Cnn).Save(Acesso);
        }

        static JObject Doc(string id, int numero, string codEntidade, string nif)
        {
            return new JObject
            {
                ["IDdoc"] = id, ["TipoDocumento"] = "FA", ["Serie"] = "A", ["Numero"] = numero, ["DataDoc"] = new DateTime(2025, 9, 1),
                ["Cliente"] = new JObject { ["CodEntidade"] = codEntidade, ["Nome"] = "Cliente " + codEntidade, ["Nif"] = nif },
                ["LinhasDoc"] = new JArray { new JObject { ["Referencia"] = "MEN", ["Descricao"] = "Mensalidade", ["Quantidade"] = 1, ["Valor"] = 100 } },
                ["TotalDocumento"] = 100
            };
        }

        /// <summary>
        /// Latin1 maps each byte to one character, so the PDF's raw text, such as (FA A/1), can be
        /// searched as a string.
        /// </summary>
        static string Texto(byte[] pdf)
        {
            Assert.StartsWith("%PDF", Encoding.Latin1.GetString(pdf));
            return Encoding.Latin1.GetString(pdf);
        }

        [Fact]
        public void Imprimir_OPdfDoDocumentoPeloTipoOuPeloId()
        {
            Assert.Contains("(FA A/1)", Texto(Fs.ImprimirDocumento(Cnn, "fa1")));
            // For the REC the IBAN passed in is not printed, but via number 2 is. For the FA
            // below, the same IBAN does appear.
            var recibo = Texto(Fs.ImprimirDocumentos(Cnn, "rec1", "REC", true, true, "PT50000201231234567890154", 2));
            Assert.Contains("(Liquida FA A/1 ", recibo);
            Assert.Contains("(Via: 2)", recibo);
            Assert.DoesNotContain("IBAN", recibo);
            Assert.Contains("(IBAN: PT50000201231234567890154)", Texto(Fs.ImprimirDocumentos(Cnn, "fa2", "FA", false, true, "PT50000201231234567890154")));
            // An id unknown to the server yields null, not a PDF.
            Assert.Null(Fs.ImprimirDocumento(Cnn, "fa9"));
        }

        [Fact]
        public void DocumentoPertenceAoAluno_DocumentosDoAlunoEDosResponsaveis()
        {
            // Codes are NIFs: the student's own first, then each guardian's. fa3's 299999999
            // matches neither, and student 8 has no row.
            Assert.Equal(new List<string> { "222222222", "211111111" }, Fs.GetCodigosClientesParaContaCorrente(Cnn, 9));
            Assert.True(Fs.DocumentoPertenceAoAluno(Cnn, 9, "fa1"));
            Assert.True(Fs.DocumentoPertenceAoAluno(Cnn, 9, "fa2"));
            Assert.False(Fs.DocumentoPertenceAoAluno(Cnn, 9, "fa3"));
            Assert.False(Fs.DocumentoPertenceAoAluno(Cnn, 8, "fa1"));
        }

        [Fact]
        public void DocumentoPertenceAoAluno_ClientesPorCodigoComparamOProcessoEOsCodigosDosResponsaveis()
        {
            Escola(FaturacaoService.NIFMocambique);

            // With the NIFMocambique account the codes become the process number and the
            // guardians' CodEntidade, so fa1 matches through its code 1234.
            Assert.Equal(new List<string> { "1234", "C211" }, Fs.GetCodigosClientesParaContaCorrente(Cnn, 9));
            Assert.True(Fs.DocumentoPertenceAoAluno(Cnn, 9, "fa1"));
            Assert.True(Fs.DocumentoPertenceAoAluno(Cnn, 9, "fa2"));
            Assert.False(Fs.DocumentoPertenceAoAluno(Cnn, 9, "fa3"));
        }

        [Fact]
        public void ExisteCliente_PeloNifNoServicoDeFaturacao()
        {
            // Only entries in Servico.Clientes count: 299999999 appears only as fa3's client.
            Assert.True(Fs.ExisteCliente(Cnn, "211111111"));
            Assert.False(Fs.ExisteCliente(Cnn, "299999999"));
        }

        [Fact]
        public void EscolaSemAcessoAFaturacao_NadaSeImprimeNemSeConsulta()
        {
            // Escola does register an account for this NIF, yet printing, ownership and client
            // checks all come back null or false.
            Escola("500100200");

            Assert.Null(Fs.ImprimirDocumento(Cnn, "fa1"));
            Assert.False(Fs.DocumentoPertenceAoAluno(Cnn, 9, "fa1"));
            Assert.False(Fs.ExisteCliente(Cnn, "211111111"));
        }

        [Fact]
        public void Series_ASeriePorDefeitoDoTipoDeDocumento()
        {
            // SeriesDoTipo reads the stored access: FA gives A, and NC, which has no entry, gives
            // an empty string. GetSeriePorDefeito reads the REC entry on the Acesso object.
            Assert.Equal("A", Fs.SeriesDoTipo(Cnn, "FA"));
            Assert.Equal("", Fs.SeriesDoTipo(Cnn, "NC"));
            Assert.Equal("R", Fs.GetSeriePorDefeito(Acesso, "REC"));
        }
    }
}
