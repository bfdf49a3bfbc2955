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

/// <summary>
/// Builds payment notes that pair a sales document with its credit note, taking the amount from the
/// generated payment reference when there is one.
/// </summary>
public class NotasPagamentoService
{
	/// <summary>
	/// Null when the id gives no note; when it gives several, only the first is returned.
	/// </summary>
	public NotaPagamento GetDocumento(string IdDoc)
	{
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
		// Empty input returns at once, so none of the database services are opened.
		if (LstIdDocs.Count == 0)
		{
			return res;
		}
		AgendaService agendaService = new AgendaService();
		List<LinhaAgenda> linhasAgendasComNotasCredito = agendaService.GetLinhasAgendasComNotasCredito(LstIdDocs);
		// Sales document ids can repeat across schedule lines, so they are made distinct before
		// the lookups.
		List<string> list = (from x in linhasAgendasComNotasCredito
			select x.IDdoc).Distinct().ToList();
		ReferenciasDocService referenciasDocService = new ReferenciasDocService();
		Dictionary<string, Faturacao.DBASE.Models.ReferenciaGeradaDocFat> dicDoc_MB_do_documento = referenciasDocService.DaDicIdDocMBDoDocumento(list);
		DocumentosVendaService documentosVendaService = new DocumentosVendaService();
		List<DocumentoDeVenda> documentosIdsNotasPagamento = documentosVendaService.GetDocumentosIdsNotasPagamento(list);
		Dictionary<string, DocumentoDeVenda> dictionary = new Dictionary<string, DocumentoDeVenda>();
		foreach (DocumentoDeVenda item in documentosIdsNotasPagamento)
		{
			// Keyed by ExternalIDdoc; if two documents share it, the later one wins.
			dictionary[item.ExternalIDdoc] = item;
		}
		// Drops schedule lines whose sales document is not a payment-note document, so the
		// credit-note lookup only covers lines that will be used.
		linhasAgendasComNotasCredito = linhasAgendasComNotasCredito.FindAll((LinhaAgenda x) => dictionary.ContainsKey(x.IDdoc));
		List<string> list2 = (from x in linhasAgendasComNotasCredito
			select x.IdDocNC).Distinct().ToList();
		List<DocumentoDeVenda> documentosIds = documentosVendaService.GetDocumentosIds(list2);
		Dictionary<string, DocumentoDeVenda> dictionary2 = new Dictionary<string, DocumentoDeVenda>();
		foreach (DocumentoDeVenda item2 in documentosIds)
		{
			dictionary2[item2.ExternalIDdoc] = item2;
		}
		string connectionString = Faturacao.DBASE.BaseService.DBFactory.ConnectionString;
		foreach (LinhaAgenda item3 in linhasAgendasComNotasCredito)
		{
			// Kept even after the filter above; a line is also skipped when its credit note was
			// not found.
			if (!dictionary.ContainsKey(item3.IDdoc))
			{
				continue;
			}
			if (!dictionary2.ContainsKey(item3.IdDocNC))
			{
				continue;
			}
			string text = "";
			decimal vTotalMBNota = 0m;
			DocumentoDeVenda documentoDeVenda = dictionary2[item3.IdDocNC];
			// With a generated reference the note uses its total, e.g. a reference of 120.00 gives
			// 120.00 whatever the credit note totals; without one, the credit note's ValorTotal is
			// used and the reference text stays empty.
			if (dicDoc_MB_do_documento.ContainsKey(item3.IDdoc))
			{
				Faturacao.DBASE.Models.ReferenciaGeradaDocFat referenciaGeradaDocFat = dicDoc_MB_do_documento[item3.IDdoc];
				text = referenciaGeradaDocFat.ReferenciaGerada;
				// Value throws if the stored reference total is null.
				vTotalMBNota = referenciaGeradaDocFat.ValorTotalReferenciaGerada.Value;
			}
			else
			{
				vTotalMBNota = (decimal)documentoDeVenda.ValorTotal;
			}
			DocumentoDeVenda documentoDeVenda2 = dictionary[item3.IDdoc];
			// Always two entries, in this order: the sales document, then its credit note.
			List<NotaPagamento.DocumentoAssociado> lstDocumentos = new List<NotaPagamento.DocumentoAssociado>
			{
				new NotaPagamento.DocumentoAssociado(documentoDeVenda2.GetDescricaoDoc(), (decimal)documentoDeVenda2.ValorTotal, documentoDeVenda2.ExternalIDdoc, documentoDeVenda2.CodEntidade, documentoDeVenda2.NIFEntidade, documentoDeVenda2.TipoDoc, documentoDeVenda2.TipoDocExternal, documentoDeVenda2.Serie, documentoDeVenda2.Numero, documentoDeVenda2.NomeEntidade),
				new NotaPagamento.DocumentoAssociado(documentoDeVenda.GetDescricaoDoc(), (decimal)documentoDeVenda.ValorTotal, documentoDeVenda.ExternalIDdoc, documentoDeVenda.CodEntidade, documentoDeVenda.NIFEntidade, documentoDeVenda.TipoDoc, documentoDeVenda.TipoDocExternal, documentoDeVenda.Serie, documentoDeVenda.Numero, documentoDeVenda.NomeEntidade)
			};
			// The date comes from the credit note, while id, entity, series and number come from
			// the sales document; DataDocumento.Value throws when that date is null.
			NotaPagamento item4 = new NotaPagamento(documentoDeVenda2.ExternalIDdoc, documentoDeVenda.DataDocumento.Value, vTotalMBNota, documentoDeVenda2.NomeEntidade, documentoDeVenda2.GetDescricaoDoc(), documentoDeVenda2.CodEntidade, documentoDeVenda2.TipoDocExternal, documentoDeVenda2.Serie, documentoDeVenda2.Numero, documentoDeVenda2.NIFEntidade, documentoDeVenda2.CreatedOn, BRARATIXHelper.EntidadeDaData1(), text, lstDocumentos);
			res.Add(item4);
		}
		return res;
	}
}
