/*
 * Builds NotaPagamento objects by pairing sale documents with their credit notes. For a list of
 * document ids, it reads the agenda lines that carry a credit note. It then loads the matching
 * sale documents, generated references and credit-note documents, and keeps only the lines whose
 * sale and credit note were both found. Each remaining line yields one NotaPagamento with both
 * documents attached. The note's amount comes from the generated reference when one exists, and
 * from the credit note's total otherwise.
 */
using Faturacao.DBASE;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Helpers;
using System.Collections.Generic;
using System.Linq;
using NotaPagamento = Faturacao.ExternalServices.Domain.NotaPagamento;

namespace Faturacao.Services;

public class NotasPagamentoService
{
	public NotaPagamento GetDocumento(string IdDoc)
	{
		// Returns null when nothing matches. When one id has several agenda lines, only the first
		// note built is returned.
		List<NotaPagamento> documentosIds = GetDocumentosIds(new List<string> { IdDoc });
		if (documentosIds.Count == 0)
		{
			return null;
		}
		return documentosIds.First();
	}

	public List<NotaPagamento> GetDocumentosIds(List<string> LstIdDocs)
	{
		List<NotaPagamento> res = new List<NotaPagamento>();
		// An empty input returns an empty list before any service is created.
		if (LstIdDocs.Count == 0)
		{
			return res;
		}
		AgendaService agendaService = new AgendaService();
		List<LinhaAgenda> linhasAgendasComNotasCredito = agendaService.GetLinhasAgendasComNotasCredito(LstIdDocs);
		// The distinct sale ids from the agenda lines drive both the reference lookup and the sale
		// document lookup.
		List<string> idsDocs = (from x in linhasAgendasComNotasCredito
			select x.IDdoc).Distinct().ToList();
		ReferenciasDocService referenciasDocService = new ReferenciasDocService();
		Dictionary<string, Faturacao.DBASE.Models.ReferenciaGeradaDocFat> dicDoc_MB_do_documento = referenciasDocService.DaDicIdDocMBDoDocumento(idsDocs);
		DocumentosVendaService documentosVendaService = new DocumentosVendaService();
		List<DocumentoDeVenda> documentosIdsNotasPagamento = documentosVendaService.GetDocumentosIdsNotasPagamento(idsDocs);
		Dictionary<string, DocumentoDeVenda> dicDocs = new Dictionary<string, DocumentoDeVenda>();
		foreach (DocumentoDeVenda item in documentosIdsNotasPagamento)
		{
			// Keyed by ExternalIDdoc, which must equal LinhaAgenda.IDdoc for a line to match; on
			// duplicate keys the last item wins.
			dicDocs[item.ExternalIDdoc] = item;
		}
		// Lines whose sale document was not returned are dropped here, so the credit-note lookup
		// below only asks for notes that can be used.
		linhasAgendasComNotasCredito = linhasAgendasComNotasCredito.FindAll((LinhaAgenda x) => dicDocs.ContainsKey(x.IDdoc));
		List<string> idsDocsNC = (from x in linhasAgendasComNotasCredito
			select x.IdDocNC).Distinct().ToList();
		List<DocumentoDeVenda> documentosIds = documentosVendaService.GetDocumentosIds(idsDocsNC);
		Dictionary<string, DocumentoDeVenda> dicDocsNC = new Dictionary<string, DocumentoDeVenda>();
		foreach (DocumentoDeVenda docNC in documentosIds)
		{
			// Keyed by ExternalIDdoc so it matches LinhaAgenda.IdDocNC.
			dicDocsNC[docNC.ExternalIDdoc] = docNC;
		}
		string connectionString = Faturacao.DBASE.BaseService.DBFactory.ConnectionString;
		foreach (LinhaAgenda linha in linhasAgendasComNotasCredito)
		{
			if (!dicDocs.ContainsKey(linha.IDdoc))
			{
				continue;
			}
			// A credit note that was not found skips the line, so it produces no note.
			if (!dicDocsNC.ContainsKey(linha.IdDocNC))
			{
				continue;
			}
			string referencia = "";
			decimal vTotalMBNota = 0m;
			DocumentoDeVenda documentoNC = dicDocsNC[linha.IdDocNC];
			// When a generated reference exists, it supplies both the reference text and the
			// total. Otherwise the reference stays blank and the credit note's ValorTotal is used.
			// Example: a reference total of 120 gives 120 even when the note total is 100.
			if (dicDoc_MB_do_documento.ContainsKey(linha.IDdoc))
			{
				Faturacao.DBASE.Models.ReferenciaGeradaDocFat referenciaGeradaDocFat = dicDoc_MB_do_documento[linha.IDdoc];
				referencia = referenciaGeradaDocFat.ReferenciaGerada;
				vTotalMBNota = referenciaGeradaDocFat.ValorTotalReferenciaGerada.Value;
			}
			else
			{
				vTotalMBNota = (decimal)documentoNC.ValorTotal;
			}
			DocumentoDeVenda documentoVenda = dicDocs[linha.IDdoc];
			// The first entry is always the sale document and the second the credit note.
			List<NotaPagamento.DocumentoAssociado> lstDocumentos = new List<NotaPagamento.DocumentoAssociado>
			{
				new NotaPagamento.DocumentoAssociado(documentoVenda.GetDescricaoDoc(), (decimal)documentoVenda.ValorTotal, documentoVenda.ExternalIDdoc, documentoVenda.CodEntidade, documentoVenda.NIFEntidade, documentoVenda.TipoDoc, documentoVenda.TipoDocExternal, documentoVenda.Serie, documentoVenda.Numero, documentoVenda.NomeEntidade),
				new NotaPagamento.DocumentoAssociado(documentoNC.GetDescricaoDoc(), (decimal)documentoNC.ValorTotal, documentoNC.ExternalIDdoc, documentoNC.CodEntidade, documentoNC.NIFEntidade, documentoNC.TipoDoc, documentoNC.TipoDocExternal, documentoNC.Serie, documentoNC.Numero, documentoNC.NomeEntidade)
			};
			// Identity, customer and numbering come from the sale document, while the date is the
			// credit note's DataDocumento. Each agenda line adds one note, so a sale with two
			// credit notes yields two notes.
			NotaPagamento nota = new NotaPagamento(documentoVenda.ExternalIDdoc, documentoNC.DataDocumento.Value, vTotalMBNota, documentoVenda.NomeEntidade, documentoVenda.GetDescricaoDoc(), documentoVenda.CodEntidade, documentoVenda.TipoDocExternal, documentoVenda.Serie, documentoVenda.Numero, documentoVenda.NIFEntidade, documentoVenda.CreatedOn, BRARATIXHelper.EntidadeMultibanco(), referencia, lstDocumentos);
			res.Add(nota);
		}
		return res;
	}
}
