/*
 * Holds a SAGE party's bank account: party and account IDs, country and currency, bank, branch and
 * account numbers with check digit, bank name, SWIFT, and formatted IBAN and DAN strings.
 */
namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class PartyBankAccount
    {
        public double PartyID { get; set; }
        public int BankAccountID { get; set; }
        public string CountryID { get; set; }
        public string CurrencyID { get; set; }
        public string BankCode { get; set; }
        public string BranchCode { get; set; }
        public string AccountNumber { get; set; }
        public string AccountCheckDigit { get; set; }
        public string BankName { get; set; }
        public string Description { get; set; }
        public string BankSwift { get; set; }
        public string FormattedIBAN { get; set; }
        public string FormattedDAN { get; set; }
        // Initialize variables
        public PartyBankAccount()
        {
            // These defaults apply when an account is built field by field: country "PRT",
            // currency "EUR" and check digit "00". The other strings stay null and the IDs stay 0.
            CountryID = "PRT";
            CurrencyID = "EUR";
            AccountCheckDigit = "00";
        }
        /// <summary>
        /// Sets every property from its arguments, so none of the defaults above apply and null
        /// arguments stay null.
        /// </summary>
        public PartyBankAccount(double partyID, int bankAccountID,string countryID, string currencyID,
            string bankCode, string branchCode,
            string accountNumber, string accountCheckDigit,
            string bankName, string description,
            string bankSwift, string formattedIBAN, string formattedDAN)
        {
            PartyID = partyID;
            BankAccountID = bankAccountID;
            CountryID = countryID;
            CurrencyID = currencyID;
            BankCode = bankCode;
            BranchCode = branchCode;
            AccountNumber = accountNumber;
            AccountCheckDigit = accountCheckDigit;
            BankName = bankName;
            Description = description;
            BankSwift = bankSwift;
            FormattedIBAN = formattedIBAN;
            FormattedDAN = formattedDAN;
        }
    }
}
