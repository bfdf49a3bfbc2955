/*
 * Shapes for a customer account statement. ExtratoDocumentosContaCorrente holds a document as the
 * invoicing service returns it; ContaCorrente is a statement row that can be either a per-document
 * line or the header carrying the totals; ContaCorrenteEstruturada pairs one header with its
 * detail lines. TipoDocNatureza pairs a document type with its nature.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Linha (ou cabeçalho) de um extrato de conta corrente
    /// </summary>
    public class ContaCorrente
    {
        public string IdDoc { get; set; }
        public string Documento { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public DateTime? DataDoc { get; set; }
        public string NifCliente { get; set; }
        public string NomeCliente { get; set; }
        public string CodEntidade { get; set; }
        public string Obs { get; set; }
        public double Debito { get; set; }
        public double Credito { get; set; }
        public double Saldo { get; set; }
        public double Pendente { get; set; }
        public bool Incobravel { get; set; }
        /// <summary>
        /// Left null by the constructor, so only rows that were given their pending lines have a
        /// list.
        /// </summary>
        public List<LinhaPendentes> ListaPen { get; set; }

        public ContaCorrente()
        {
        }
    }

    /// <summary>
    /// Extrato de um cliente: o cabeçalho com os totais e os documentos
    /// </summary>
    public class ContaCorrenteEstruturada
    {
        /// <summary>
        /// Both members are created in the constructor, so a new statement has an empty header and
        /// no detail lines rather than nulls.
        /// </summary>
        public ContaCorrente LinhaCabecalho { get; set; }
        public List<ContaCorrente> LinhasDetalhe { get; set; }

        public ContaCorrenteEstruturada()
        {
            LinhaCabecalho = new ContaCorrente();
            LinhasDetalhe = new List<ContaCorrente>();
        }
    }

    /// <summary>
    /// Documento de conta corrente como o sistema de faturação o devolve
    /// </summary>
    public class ExtratoDocumentosContaCorrente
    {
        public string IdDoc { get; set; }
        public string Documento { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        /// <summary>
        /// Non-nullable, unlike ContaCorrente.DataDoc, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public DateTime DataDoc { get; set; }
        public DateTime DataVenc { get; set; }
        public DateTime DataLiq { get; set; }
        public string Nif { get; set; }
        public string NomeCliente { get; set; }
        public string CodEntidade { get; set; }
        public string Filial { get; set; }
        public string ModoPag { get; set; }
        public string IdUtilizador { get; set; }
        public double Total { get; set; }
        public double Pendente { get; set; }
        public double ValorDesconto { get; set; }
        public bool Anulado { get; set; }
        public bool Incobravel { get; set; }

        public ExtratoDocumentosContaCorrente()
        {
            // ModoPag starts empty rather than null; the other strings start as null.
            ModoPag = "";
        }
    }

    /// <summary>
    /// Natureza de um tipo de documento: "D" débito, "C" crédito
    /// </summary>
    public class TipoDocNatureza
    {
        public string Documento { get; set; }
        public string Natureza { get; set; }

        public TipoDocNatureza()
        {
        }
    }
}
