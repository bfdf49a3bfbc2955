/*
 * Describes a SAGE payment method with optional cheque and bank transfer details. It converts to
 * the local ModosPagamento type, whose Tipo comes from words found in the description.
 */
using System;

namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class ModoPagamento
    {
        public int TenderID { get; set; }
        public string Description { get; set; }
        public double Amount { get; set; }
        public string CheckBankName { get; set; }
        public double CheckAmount { get; set; }
        public string CheckSequenceNumber { get; set; }
        /// <summary>
        /// No constructor sets this, so it stays null unless it is assigned.
        /// </summary>
        public DateTime? CheckDeferredDate { get; set; }
        public int TransferBankID { get; set; }
        public int TransferBankAccountID { get; set; }
        public string TransferReference { get; set; }

        public ModoPagamento()
        {
        }

        /// <summary>
        /// The argument order differs from the property order: numCheque, a string, comes before
        /// valorCheque, and transferReference comes before transferBankAccountID.
        /// </summary>
        public ModoPagamento(int tenderID, string description, double amount,
            string bancoCheque, string numCheque, double valorCheque, int transferBankID, string transferReference, int transferBankAccountID)
        {
            TenderID = tenderID;
            Description = description;
            Amount = amount;
            CheckBankName = bancoCheque;
            CheckSequenceNumber = numCheque;
            CheckAmount = valorCheque;
            TransferReference = transferReference;
            TransferBankID = transferBankID;
            TransferBankAccountID = transferBankAccountID;
        }

        public ModosPagamento ToModosPagamento()
        {
            // TenderID as text becomes both the code and the external ID.
            ModosPagamento m = new ModosPagamento(TenderID.ToString(), Description, "");
            m.IdExterno = TenderID.ToString();
            m.Tipo = 0;
            // The checks run in order on the upper-cased description and the first match wins, so
            // "MULTIBANCO CHEQUE" gets Cheque. The transfer match needs the accented spelling. A
            // description that matches none keeps Tipo 0, and a null Description throws.
            if (Description.ToUpper().Contains("CHEQUE"))
            {
                m.Tipo = (int)ModosPagamento.SIGE.ModoPagamentoTipos.Cheque;
            }
            else if (Description.ToUpper().Contains("TRANSFERÊNCIA BANCÁRIA"))
            {
                m.Tipo = (int)ModosPagamento.SIGE.ModoPagamentoTipos.TransferenciaBancaria;
            }
            else if (Description.ToUpper().Contains("MB WAY"))
            {
                m.Tipo = (int)ModosPagamento.SIGE.ModoPagamentoTipos.MBWay;
            }
            else if (Description.ToUpper().Contains("MULTIBANCO"))
            {
                m.Tipo = (int)ModosPagamento.SIGE.ModoPagamentoTipos.MB;
            }
            return m;
        }
    }
}
