/*
 * Checks how payment notes are built from invoices. A fresh base gets an active Multibanco
 * configuration, three agenda lines that pair each invoice with a credit note, six sales documents
 * and one generated reference. The notes service is then queried by invoice id. Only documents
 * saved with the payment-note flag become notes, and a stored reference replaces the note's value
 * and reference text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.DBASE;
using Faturacao.DBASE.Models;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Models.Multibanco;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices.Multibanco;
using Faturacao.Services;
using Xunit;

namespace Faturacao.Tests
{
    public class NotasPagamentoTests
    {
        /// <summary>
        /// Saves a sales document whose number is also its day in September 2025, so number 11 is
        /// dated 11 September. The last argument sets whether the document produces a payment note.
        /// </summary>
        private static void Documento(string id, int numero, double valor, bool notaPagamento)
        {
            new DocumentosVendaService().SaveDocumento(new DocumentoDeVenda(0, id, "C9", "Maria", "123456789", "FA", "FA", "A", numero, new DateTime(2025, 9, numero),
                null, valor, false, "", "", "NUM", "", null, null, 1, "", "", notaPagamento), "ut");
        }

        [Fact]
        public void NotasPagamento_FaturaComANotaDeCreditoEAReferencia()
        {
            BaseDados.Nova();
            // Resets the static default services before saving the configuration, so state left by
            // another test in the same process does not carry over.
            ConfigMultibancoService.DefaultServices = null;
            new ConfigMultibancoService().SaveConfiguracao(new ConfigMultibanco(0, new IFTHENPAYConfigNew { Entidade = "11249" }, "IFThenPay") { Ativo = true }, "ut");
            var agendas = new AgendaService();
            foreach (var par in new[] { "1", "2", "3" })
                agendas.Save(new LinhaAgenda { AgendaID = 1, IDdoc = "FA" + par, IdDocNC = "NC" + par }, "ut");
            Documento("FA1", 1, 100, true);
            Documento("NC1", 11, 10, false);
            Documento("FA2", 2, 200, true);
            Documento("NC2", 12, 20, false);
            // FA3 is saved without the payment-note flag, so it is missing from the notes list and
            // GetDocumento returns null for it.
            Documento("FA3", 3, 300, false);
            Documento("NC3", 13, 30, false);
            new ReferenciasDocService().Save(new ReferenciaGeradaDocFat { IDDoc = "FA2", ReferenciaGerada = "123 456 789", ValorTotalReferenciaGerada = 180 }, "ut");

            var srv = new NotasPagamentoService();
            var notas = srv.GetDocumentosIds(new List<string> { "FA1", "FA2", "FA3" });
            Assert.Equal(new[] { "FA1", "FA2" }, notas.Select(x => x.IdDoc));
            // FA2 has a generated reference of 180, which replaces its own total of 200 as the
            // note's value.
            Assert.Equal(180, notas[1].Valor);
            Assert.Equal("123 456 789", notas[1].Referencia);

            var nota = srv.GetDocumento("FA1");
            Assert.Equal("", nota.Referencia);
            Assert.Equal("11249", nota.Entidade);
            // The note takes the date of NC1 (number 11), the credit note paired with FA1 in the
            // agenda. Its documents list the invoice followed by that credit note.
            Assert.Equal(new DateTime(2025, 9, 11), nota.Data);
            Assert.Equal(new[] { "FA A/1", "FA A/11" }, nota.Documentos.Select(x => x.DescricaoDoc));
            Assert.Null(srv.GetDocumento("FA3"));
            Assert.Empty(srv.GetDocumentosIds(new List<string>()));
        }
    }
}
