/*
 * Content of a direct-debit collection file, in three levels: the file header, its payment
 * batches, and the individual debits inside each batch. DadosFicheiroBanco holds the creation
 * date, message id and creditor name; each InformacaoPagamento carries its batch's collection date
 * and the creditor's account and scheme number; each Movimentos holds a debtor's account, amount
 * and mandate. All three are built only through constructors, which keep the given lists by
 * reference.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// O conteúdo de um ficheiro de cobranças por débito direto (pain.008)
    /// </summary>
    public class DadosFicheiroBanco
    {
        public DateTime DataCriacao { get; set; }
        public string MsgId { get; set; }
        public string NomeCredor { get; set; }
        /// <summary>
        /// The list given to the constructor is kept as is, so later changes to that list show up
        /// here.
        /// </summary>
        public List<InformacaoPagamento> Pagamentos { get; set; }

        public DadosFicheiroBanco(DateTime dataCriacao, string msgId, string nomeCredor, List<InformacaoPagamento> pagamentos)
        {
            DataCriacao = dataCriacao;
            MsgId = msgId;
            NomeCredor = nomeCredor;
            Pagamentos = pagamentos;
        }

        /// <summary>
        /// Um lote de cobranças com o mesmo tipo de sequência (FRST, RCUR)
        /// </summary>
        public class InformacaoPagamento
        {
            public string TipoSequencia { get; set; }
            public string IdPagamento { get; set; }
            public DateTime DataCobranca { get; set; }
            /// <summary>
            /// The creditor name is repeated at batch level; it is set independently of the file's
            /// NomeCredor, and nothing here keeps the two equal.
            /// </summary>
            public string NomeCredor { get; set; }
            public string IBANCredor { get; set; }
            public string BICCredor { get; set; }
            public string NumSEPA { get; set; }
            public List<Movimentos> ListaMovimentos { get; set; }

            public InformacaoPagamento(string tipoSequencia, string idPagamento, DateTime dataCobranca, string nomeCredor, string ibanCredor, string bicCredor,
                string numSEPA, List<Movimentos> movimentos)
            {
                TipoSequencia = tipoSequencia;
                IdPagamento = idPagamento;
                DataCobranca = dataCobranca;
                NomeCredor = nomeCredor;
                IBANCredor = ibanCredor;
                BICCredor = bicCredor;
                NumSEPA = numSEPA;
                // The constructor parameter movimentos lands in ListaMovimentos, so the name
                // differs between the call and the property.
                ListaMovimentos = movimentos;
            }

            /// <summary>
            /// Uma cobrança a um devedor
            /// </summary>
            public class Movimentos
            {
                public string IBAN { get; set; }
                public string BIC { get; set; }
                public double Valor { get; set; }
                public string Mandato { get; set; }
                public DateTime DataAutorizacao { get; set; }
                public string NomeCliente { get; set; }
                public string Referencia { get; set; }
                public string TipoCobranca { get; set; }
                public string EstadoCobranca { get; set; }

                /// <summary>
                /// Arguments follow the property order, from iban first to estadoCobranca last.
                /// </summary>
                public Movimentos(string iban, string bic, double valor, string mandato, DateTime dataAutorizacao, string nomeCliente, string referencia,
                    string tipoCobranca, string estadoCobranca)
                {
                    IBAN = iban;
                    BIC = bic;
                    Valor = valor;
                    Mandato = mandato;
                    DataAutorizacao = dataAutorizacao;
                    NomeCliente = nomeCliente;
                    Referencia = referencia;
                    TipoCobranca = tipoCobranca;
                    EstadoCobranca = estadoCobranca;
                }
            }
        }
    }
}
