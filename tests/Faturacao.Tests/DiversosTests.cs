/*
 * Each test gets a fresh database from BaseDados.Nova and a test billing server. The constructor
 * fills the server's state with an account for NIFRalvoVanPRI, client C1 with NIF 245678901,
 * article PR0001 of family PROP and invoice fa1 of 80. Tests call FaturacaoService and check the
 * outcome in two places: rows read back through SQL.Q or the Documentos services, and the server's
 * own lists such as Clientes. Acesso is saved to the database once, before any test. A test that
 * changes Acesso must save it again before calling code that reads the stored access, as the
 * guardian test does.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.Logs;
using Faturacao.Logs.Models;
using Faturacao.Services;
using InovarMais.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// Documents kept against agendas, students' process numbers and dedicated IBANs, guardians, fines,
    /// product families, messages and e-mail sends: a new database and the billing service's stand-in,
    /// where the school has an account and a client with an invoice.
    /// </summary>
    public class DiversosTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its own server and
        /// database, and Dispose stops the server afterwards.
        /// </summary>
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly string Cnn = BaseDados.Nova();
        /// <summary>
        /// Live state of the test server: whatever tests add to its Contas, Clientes, Artigos,
        /// Familias and Documentos lists is what the billing calls see.
        /// </summary>
        readonly Servidores.ServicoFaturacao.Estado Servico;
        readonly AcessoServico Acesso;
        readonly FaturacaoService Fat = new FaturacaoService();

        public DiversosTests()
        {
            Servico = Servidores.Estado<Servidores.ServicoFaturacao.Estado>();
            // The access built below uses this same NIF and secret, so the server accepts its
            // calls.
            Servico.Contas.Add(new JObject { ["Nif"] = FaturacaoService.NIFRalvoVanPRI, ["Secret"] = "segredo" });
            Servico.Clientes.Add(Cliente());
            Servico.Artigos.Add(new JObject { ["Referencia"] = "PR0001", ["Familia"] = "PROP" });
            Servico.Documentos.Add(Doc("fa1", 1, "PR0001", 80));
            Acesso = new AcessoServico(1, FaturacaoService.NIFRalvoVanPRI, "segredo", Servidores.Endereco, false, false);
            new AcessoAoServico(Cnn).Save(Acesso);
            // Students 9 and 10 have process numbers 1021 and 1034. Student 9's NIF equals client
            // C1's, which is what links fa1 and its receipts to process 1021.
            SQL.X(Cnn, "INSERT INTO I_IdentAluno VALUES (9, 'Ana', 1021, '245678901'), (10, 'Rui', 1034, '256789012')");
        }

        public void Dispose()
        {
            Servidores.Dispose();
        }

        static JObject Cliente()
        {
            return new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "245678901" };
        }

        /// <summary>
        /// Builds a one-line FA invoice in series 2025 dated day numero of October 2025, so numero
        /// must lie between 1 and 31. The line's value equals the document total.
        /// </summary>
        static JObject Doc(string id, int numero, string referencia, double total)
        {
            return new JObject
            {
                ["IDdoc"] = id, ["TipoDocumento"] = "FA", ["Serie"] = "2025", ["Numero"] = numero, ["DataDoc"] = new DateTime(2025, 10, numero),
                ["Cliente"] = Cliente(), ["TotalDocumento"] = total,
                ["LinhasDoc"] = new JArray { new JObject { ["Referencia"] = referencia, ["Descricao"] = "Linha", ["Quantidade"] = 1, ["Valor"] = total } }
            };
        }

        /// <summary>
        /// Issues an RE receipt through the server that settles valor of fa1, then overwrites IDdoc
        /// on the object Emite returns with id. The later lookups by re1 and re2 rely on that id,
        /// and the settlement line's id becomes "l-" plus id.
        /// </summary>
        void Recibo(string id, double valor)
        {
            Servico.Emite(new JObject
            {
                ["TipoDocumento"] = "RE", ["Serie"] = "2025", ["Cliente"] = Cliente(), ["TotalDocumento"] = valor,
                ["Liquidacoes"] = new JArray { new JObject { ["IdLinha"] = "l-" + id, ["IdDoc"] = "fa1", ["ValorRecebido"] = valor } }
            })["IDdoc"] = id;
        }

        /// <summary>
        /// Returns the row count of a table, read from the single cell of a COUNT(*) query.
        /// </summary>
        int ContaLinhas(string tabela)
        {
            return Convert.ToInt32(SQL.Q(Cnn, "SELECT COUNT(*) FROM " + tabela, SQL.EmptyParam).Rows[0][0]);
        }

        [Fact]
        public void Agenda_GuardaODocumentoEOsRecibosQueOLiquidam()
        {
            Recibo("re1", 30);
            string erro = "";
            var docs = new WsFaturacaoDocumentosV2(Acesso).GetDocumentosHistorico(ref erro, new DadosFiltro(new List<string> { "fa1" }));
            Assert.Equal("", erro);
            var doc = docs.Single();

            // The first call stores fa1 against agenda 7 with class 5A, which the asserts below
            // read back, together with re1, the only receipt so far.
            Fat.GravaDocumentoVendaNaAgenda(doc, 7, Acesso, Cnn, "ut", 9, "2025", "5A", false);
            Recibo("re2", 50);
            // The same doc is passed again, yet only one sale row remains afterwards. Receipts
            // grow to two, because re2 is picked up even though it was issued after doc was read.
            Fat.GravaDocumentoVendaNaAgenda(doc, 7, Acesso, Cnn, "ut", 9, "2025", "5A", false);

            var venda = new DocumentosVendaService().GetDocumento("fa1");
            Assert.Equal(7, venda.IdAgenda);
            Assert.Equal("5A", venda.Turma);
            Assert.Equal(80, venda.ValorTotal);
            Assert.Equal(1, ContaLinhas("FATURACAO_DocumentoDeVenda"));
            var re2 = new DocumentosLiquidacaoService().GetDocumento("re2");
            Assert.Equal(7, re2.IdAgenda);
            Assert.Equal(50, re2.Valor);
            Assert.Equal(2, ContaLinhas("FATURACAO_DocumentoDeLiquidacao"));
            // Settlement lines come back in insertion order. re2's row points at re2's stored ID
            // and leaves 0 pending, which matches 80 − 30 − 50.
            var linhas = SQL.Q(Cnn, "SELECT IdRecibo, IdDocumentoDeLiquidacao, ValorRecebido, ValorPendente FROM FATURACAO_LinhaDocumentoDeLiquidacao ORDER BY ID", SQL.EmptyParam);
            Assert.Equal(new[] { "re1", "re2" }, linhas.Rows.Cast<DataRow>().Select(r => (string)r["IdRecibo"]));
            Assert.Equal((long)re2.ID, linhas.Rows[1]["IdDocumentoDeLiquidacao"]);
            Assert.Equal(0.0, linhas.Rows[1]["ValorPendente"]);
        }

        [Fact]
        public void Alunos_NumeroDeProcessoPeloNifOuPeloDocumento()
        {
            new DocumentosVendaService().SaveDocumento(new DocumentoDeVenda { ExternalIDdoc = "fa1", NIFEntidade = "245678901" }, "ut");
            new DocumentosLiquidacaoService().SaveDocumento(new DocumentoDeLiquidacao { ExternalIDRecibo = "re1", NIF = "256789012" }, "ut");
            SQL.X(Cnn, "INSERT INTO FATURACAO_DocumentoPendenteCC (ExternalIDdoc, NIFEntidade, Deleted) VALUES ('cc1', '245678901', 0)");

            // An empty, null or blank NIF argument falls back to the NIF stored on the document:
            // fa1 gives 245678901 and so 1021, re1 gives 256789012 and so 1034, and cc1 gives
            // 1021.
            Assert.Equal("1021", Fat.GetNumeroProcessoAlunoVendas("fa1", ""));
            Assert.Equal("1034", Fat.GetNumeroProcessoAlunoRecibos("re1", null));
            Assert.Equal("1021", Fat.GetNumeroProcessoAlunoDocsCC("cc1", " "));
            // A NIF given explicitly wins over the document's own: fa1 with 256789012 yields 1034.
            Assert.Equal("1034", Fat.GetNumeroProcessoAlunoVendas("fa1", "256789012"));
            // Lookup by student id directly. GetNumeroProcessoNifAluno also returns the student's
            // NIF as the tuple's second item.
            Assert.Equal("1034", Fat.GetNumeroProcessoAluno(10));
            Assert.Equal(Tuple.Create("1021", "245678901"), Fat.GetNumeroProcessoNifAluno(Cnn, 9));
        }

        [Fact]
        public void Alunos_SemAlunoOuComNifInvalidoNaoHaNumero()
        {
            // An unknown document, NIF "0", a NIF with a PT prefix and a NIF matching no student
            // all give an empty string. An unknown student 99 gives "" from one method and null
            // from the tuple method.
            Assert.Equal("", Fat.GetNumeroProcessoAlunoVendas("inexistente", ""));
            Assert.Equal("", Fat.GetNumeroProcessoAlunoRecibos("", "0"));
            Assert.Equal("", Fat.GetNumeroProcessoAlunoDocsCC("", "PT245678901"));
            Assert.Equal("", Fat.GetNumeroProcessoAlunoVendas("", "999999990"));
            Assert.Equal("", Fat.GetNumeroProcessoAluno(99));
            Assert.Null(Fat.GetNumeroProcessoNifAluno(Cnn, 99));
        }

        [Fact]
        public void Iban_DedicadoDoAlunoDaAgendaDeCadaDocumento()
        {
            // The change is made only on the in-memory Acesso, which the method receives directly,
            // so no save is needed.
            Acesso.IBANdedicado = "PT50000201231234567890154";
            // This is student 9's agenda, which fa1 references as IdAgenda 1. fa2 has no agenda
            // and so gets no entry in the result.
            new AgendaService().Save(new Agenda(0, 2025, 9, "245678901"), "ut");
            var vendas = new DocumentosVendaService();
            vendas.SaveDocumento(new DocumentoDeVenda { ExternalIDdoc = "fa1", IdAgenda = 1 }, "ut");
            vendas.SaveDocumento(new DocumentoDeVenda { ExternalIDdoc = "fa2", IdAgenda = 0 }, "ut");

            var res = Fat.GetDicIdDocumento_IBANDedicado(Acesso, new List<string> { "fa1", "fa2" });

            Assert.Equal(new[] { "fa1" }, res.Keys);
            // the account's last digits give way to the process number, with new check digits
            Assert.Equal("PT50000201231234567102126", res["fa1"]);

            // A shortened IBAN yields an empty dictionary, not a partial entry.
            Acesso.IBANdedicado = "PT5000020123";
            Assert.Empty(Fat.GetDicIdDocumento_IBANDedicado(Acesso, new List<string> { "fa1" }));
        }

        /// <summary>
        /// The guardian of student 9 shares client C1's NIF but has a different name, plus an
        /// address and e-mail that the server's client lacks.
        /// </summary>
        void ResponsavelDaAna()
        {
            using (var s = new Faturacao.DAL.DB(Cnn).GetSession())
                s.Insert(new Responsavel { IdAluno = 9, NomeResponsavel = "Ana Lopes", Nif = "245678901", Morada = "Rua A", Email = "ana@mail.pt" });
        }

        [Fact]
        public void Responsaveis_EmailEAlteracoesVaoParaOClienteNaFaturacao()
        {
            ResponsavelDaAna();
            // User 5 sits in a profile named 'Área Financeira' of application 'InovarAlunos'. The
            // next test gives the same user a 'Secretaria' profile and gets false.
            SQL.X(Cnn, @"INSERT INTO Aplicacao VALUES (4, 'InovarAlunos');
                INSERT INTO PerfilDaAplicacao VALUES (7, 4, 'Área Financeira');
                INSERT INTO UtilizadorNoPerfil VALUES (5, 7);");

            // Only the e-mail is pushed to the server's client; its name stays Ana.
            Assert.True(Fat.GravaEmailResponsaveis(9, "ut", 5));
            Assert.Equal("ana@mail.pt", (string)Servico.ClientePorNif("245678901")["Email"]);
            Assert.Equal("Ana", (string)Servico.ClientePorNif("245678901")["Nome"]);

            // This call pushes the guardian's name and address, so Ana becomes Ana Lopes and
            // Morada is set.
            Assert.True(Fat.VeAlteracoesResponsaveisFinanc(9, "ut", 5, Cnn));
            Assert.Equal("Ana Lopes", (string)Servico.ClientePorNif("245678901")["Nome"]);
            Assert.Equal("Rua A", (string)Servico.ClientePorNif("245678901")["Morada"]);
        }

        [Fact]
        public void Responsaveis_SoComPerfilFinanceiroENifsPermitidos()
        {
            ResponsavelDaAna();
            SQL.X(Cnn, @"INSERT INTO Aplicacao VALUES (4, 'InovarAlunos');
                INSERT INTO PerfilDaAplicacao VALUES (7, 4, 'Secretaria');
                INSERT INTO UtilizadorNoPerfil VALUES (5, 7);");
            // With the 'Secretaria' profile this call returns false, and so does student 0, which
            // has no guardian.
            Assert.False(Fat.VeAlteracoesResponsaveisFinanc(9, "ut", 5, Cnn));
            Assert.False(Fat.GravaEmailResponsaveis(0, "ut", 5));

            // No server account has this NIF. After the access is saved under it, the e-mail call
            // still returns false, and the client keeps its name and stays without Email.
            Acesso.Nif = "500100200";
            new AcessoAoServico(Cnn).Save(Acesso);
            Assert.False(Fat.GravaEmailResponsaveis(9, "ut", 5));
            Assert.Equal("Ana", (string)Servico.ClientePorNif("245678901")["Nome"]);
            Assert.Null(Servico.ClientePorNif("245678901")["Email"]);
        }

        [Fact]
        public void Mensagem_FicaNasMensagensDoDestinatario()
        {
            // The message stores recipient ana, subject, text and creating user. The sender is
            // fixed as 'Programa InovarAlunos', and DataEnvio is kept as text holding today's
            // date.
            Fat.RegistaMensagemNotificacao("ana", "Pagamento", "Recebido o pagamento", "ut");

            var m = SQL.Q(Cnn, "SELECT Remetente, Destinatario, Assunto, Mensagem, CreatedBy, DataEnvio FROM D_Mensagens", SQL.EmptyParam).Rows.Cast<DataRow>().Single();
            Assert.Equal("Programa InovarAlunos|ana|Pagamento|Recebido o pagamento|ut", string.Join("|", m.ItemArray.Take(5)));
            Assert.Equal(DateTime.Today, DateTime.Parse((string)m["DataEnvio"]).Date);
        }

        [Fact]
        public void Multas_AsJaRegistadasEAsComOArtigoDeMultas()
        {
            // m2's only line uses CODPRODUTO_MULTAS. m1 is known only from the stored
            // DocumentoMulta and is not on the server. fa1 has neither, so it is left out.
            Servico.Artigos.Add(new JObject { ["Referencia"] = FaturacaoService.CODPRODUTO_MULTAS });
            Servico.Documentos.Add(Doc("m2", 2, FaturacaoService.CODPRODUTO_MULTAS, 5));
            new DocumentosVendaService().SaveDocumentoMulta(new DocumentoMulta(0, "fa1", "m1"), "ut");

            var res = Fat.GetIdsDocumentosMultas(Acesso, new List<string> { "fa1", "m1", "m2" });

            Assert.Equal(new[] { "m1", "m2" }, res.OrderBy(x => x));
        }

        [Fact]
        public void Familias_DeCadaArtigoComFamiliaConhecida()
        {
            // PR0009's family SEG has no entry in Familias, so that article is dropped, while
            // PR0001 maps to PROP's description.
            Servico.Familias.Add(new JObject { ["Familia"] = "PROP", ["Descricao"] = "Propinas" });
            Servico.Artigos.Add(new JObject { ["Referencia"] = "PR0009", ["Familia"] = "SEG" });

            var res = Fat.GetDictReferenciaProdutoFamilia(Acesso);

            Assert.Equal(new[] { "PR0001" }, res.Keys);
            Assert.Equal("Propinas", res["PR0001"].Descricao);
        }

        [Fact]
        public void Email_DocumentosDosEnviosSemErro()
        {
            // Of four sends, only the first is Enviado with no Erro. The others have an error, a
            // Pendente state, or no Documentos list at all, and the call must cope with that last
            // case.
            using (var s = new Faturacao.DAL.DB(Cnn).GetSession())
            {
                s.Insert(new EnvioDeEmail { Estado = "Enviado", Documentos = new List<EnvioDeEmail.DocumentoEnviado> { new EnvioDeEmail.DocumentoEnviado { IDDoc = "fa1" } } });
                s.Insert(new EnvioDeEmail { Estado = "Enviado", Erro = "caixa cheia", Documentos = new List<EnvioDeEmail.DocumentoEnviado> { new EnvioDeEmail.DocumentoEnviado { IDDoc = "fa2" } } });
                s.Insert(new EnvioDeEmail { Estado = "Pendente", Documentos = new List<EnvioDeEmail.DocumentoEnviado> { new EnvioDeEmail.DocumentoEnviado { IDDoc = "fa3" } } });
                s.Insert(new EnvioDeEmail { Estado = "Enviado" });
            }

            var res = Fat.GetIdDocEnviadosComSucessoEmail(new LogsService().ReadAllEnvioDeEmail().ToList());

            Assert.Equal(new[] { "fa1" }, res);
        }
    }
}
