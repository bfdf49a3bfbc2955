/*
 * Plain data holder for one record: most values are kept as text, with one typed DateTime and
 * references to an external Documento and an ExtratoBancario.
 */
using Faturacao.DTOs;
using Faturacao.ExternalServices.Domain;
using System;


namespace Faturacao.Services;

public class DadosMB
{
	public string Processo { get; set; }

	public string NomeCliente { get; set; }

	public string NIF { get; set; }

	public string Documento { get; set; }

	public string Valor { get; set; }

	public string Referencia { get; set; }

	public string IDDocumento { get; set; }

	public string DataPagamento { get; set; }

	/// <summary>
	/// Data is a typed DateTime held apart from the text DataPagamento, and nothing here keeps the
	/// two in step.
	/// </summary>
	public DateTime Data { get; set; }

	public Faturacao.ExternalServices.Domain.Documento DocumentoPrimavera { get; set; }

	public ExtratoBancario Extrato { get; set; }
}
