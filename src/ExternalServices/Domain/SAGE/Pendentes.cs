/*
 * Holds one open document that SAGE returns for a customer: type, series, number, date, total and
 * amount still due. It converts to the local DocumentosPendentes row. Both conversions build the
 * ID and display text through SAGEHelper, set no due date, set the amount to pay to zero and copy
 * the pending amount. They differ in the customer code: one takes it from the caller, the other
 * uses the SAGE CustomerID and also sets the process number.
 */
using System;
using Faturacao.API.V1;
using Faturacao.Services;

namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class Pendentes
    {
        public int CustomerID { get; set; } // cliente na SAGE
        public string TransDocument { get; set; } // tipo de documento
        public string TransSerial { get; set; }// serie do documento
        public int TransDocNumber { get; set; } // número
        public DateTime CreateDate { get; set; } // data documento
        public double TransactionTotalAmount { get; set; }  // Montante total do documento 
        public double TransactionPendingAmount { get; set; }  // Montante até à data em dívida 
        public string CurrencyID { get; set; } // Código da moeda
        public string ContractReferenceNumber { get; set; }
        public Pendentes()
        {
        }

        public DocumentosPendentes ToDocumentoPendenteCliente(AcessoServico dadosAcesso, string nif, string codigoCli,string nomeCli)
        {
            // When the company's NIF is not in hClientesVerPorCodigo, the row's Nif carries the
            // customer's tax number instead of the code.
            string codigo = codigoCli;
            if (!FaturacaoService.hClientesVerPorCodigo.Contains(dadosAcesso.Nif))
                codigo = nif;
            var DAA = new DocumentosPendentes();
            DAA.IdDoc = ExternalServices.WebServiceFaturacao.SAGE.SAGEHelper.GetDocumentoID(TransDocument, TransSerial,TransDocNumber.ToString());
            DAA.Documento = ExternalServices.WebServiceFaturacao.SAGE.SAGEHelper.GetDescricaoDocumento(TransDocument, TransSerial, TransDocNumber.ToString());
            DAA.Total = TransactionTotalAmount;
            DAA.DataDoc = CreateDate;
            // No due date is set: DataVenc is DateTime.MinValue and its text is empty.
            DAA.DataVenc = DateTime.MinValue;
            DAA.DataDocStr = DAA.DataDoc.ToString("dd-MM-yyyy");
            DAA.DataVencStr = "";
            DAA.Nif = codigo;
            DAA.TipoDoc = TransDocument;
            DAA.Serie = TransSerial;
            DAA.Numero = TransDocNumber;
            // ValorAPagar starts at 0 while Pendente carries the amount still owed, so a document
            // with total 100 and 40 pending gives Total 100 and Pendente 40.
            DAA.ValorAPagar = 0;
            DAA.NomeCliente = nomeCli;
            DAA.ModoPag = "";
            DAA.NomeEmpresa = "";
            // CodEntidade always gets the code passed in, whatever Nif ended up holding.
            DAA.CodEntidade = codigoCli;
            DAA.NIFFaturacao = nif;
            DAA.TemMultaPendente = false;
            DAA.Incobravel = false;
            DAA.Pendente = TransactionPendingAmount;
            return DAA;
        }

        public DocumentosPendentes ToDocumentoPendente(AcessoServico dadosAcesso, string nif,string nomeCli,string numProcesso)
        {
            // Here the customer code is the SAGE CustomerID as text, so 1520 gives "1520". Under
            // the same rule as above, the tax number replaces it in Nif.
            string codigo = CustomerID.ToString();
            if (!FaturacaoService.hClientesVerPorCodigo.Contains(dadosAcesso.Nif))
                codigo = nif;
            var DAA = new DocumentosPendentes();
            DAA.IdDoc = ExternalServices.WebServiceFaturacao.SAGE.SAGEHelper.GetDocumentoID(TransDocument, TransSerial,TransDocNumber.ToString());
            DAA.Documento = ExternalServices.WebServiceFaturacao.SAGE.SAGEHelper.GetDescricaoDocumento(TransDocument, TransSerial, TransDocNumber.ToString());
            DAA.Total = TransactionTotalAmount;
            DAA.DataDoc = CreateDate;
            DAA.DataVenc = DateTime.MinValue;
            DAA.DataDocStr = DAA.DataDoc.ToString("dd-MM-yyyy");
            DAA.DataVencStr = "";
            DAA.Nif = codigo;
            DAA.TipoDoc = TransDocument;
            DAA.Serie = TransSerial;
            DAA.Numero = TransDocNumber;
            DAA.ValorAPagar = 0;
            DAA.NomeCliente = nomeCli;
            DAA.ModoPag = "";
            DAA.NomeEmpresa = "";
            // CodEntidade keeps the SAGE customer ID even when Nif holds the tax number.
            DAA.CodEntidade = CustomerID.ToString();
            DAA.NIFFaturacao = nif;
            DAA.TemMultaPendente = false;
            DAA.Incobravel = false;
            DAA.Pendente = TransactionPendingAmount;
            // Only this conversion sets NumProcesso.
            DAA.NumProcesso = numProcesso;
            return DAA;
        }
    }
}
