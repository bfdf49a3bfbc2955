/*
 * Holds a payment mode as the billing side sees it and converts it to and from the nested SIGE
 * shape. ToSige parses IdExterno as a long through Utils.TryLong and passes the enum as its
 * integer. SIGE.ToModosPagamento goes the other way: it puts the SIGE Id text into CodMov, leaves
 * DocTesouraria empty and takes IdExterno from the caller. The list overload passes each item's
 * own Id as IdExterno.
 */
using Faturacao.Helpers;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que representa os movimentos da conta
    /// </summary>
    public class ModosPagamento
    {
        public string CodMov { get; set; }//codigo do movimento
        public string Desc { get; set; }//descrição do movimento
        public string DocTesouraria { get; set; }//tipo de documento de tesouraria associado ao movimento
        public string IdExterno { get; set; }
        public int Tipo { get; set; }
        /// <summary>
        /// Natureza do Meio de Pagamento
        /// </summary>
        public string Natureza { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        public ModosPagamento()
        {
            // Only these three strings start empty; IdExterno and Natureza stay null and Tipo
            // stays zero, in both constructors.
            this.CodMov = this.Desc = this.DocTesouraria = "";
        }

        /// <summary>
        /// Construtor com parâmetros
        /// </summary>
        /// <param name="CodigoMovimento">Código do Movimento</param>
        /// <param name="Descricao">Descrição do Movimento</param>
        /// <param name="DocTesouraria">Documento de Tesouraria</param>
        public ModosPagamento(string CodigoMovimento, string Descricao, string DocTesouraria)
        {
            this.CodMov = CodigoMovimento;
            this.Desc = Descricao;
            this.DocTesouraria = DocTesouraria;
        }

        #region To

        public SIGE ToSige(SIGE.ModoPagamentoTipos tipo)
        {
            // The enum is cast to its position, so Numerario becomes 0 and Cheque 1; reordering
            // ModoPagamentoTipos changes the Tipo that is sent.
            return new SIGE(Utils.TryLong(IdExterno), Desc, (int)tipo, CodMov);
        }

        #endregion

        #region Classes

        public class SIGE
        {
            public long Id { get; set; }

            public string Nome { get; set; }

            public int Tipo { get; set; }

            public string Codigo { get; set; }

            public SIGE()
            {
            }

            public SIGE(long id, string nome, int tipo, string codigo)
            {
                this.Id = id;
                this.Nome = nome;
                this.Tipo = tipo;
                this.Codigo = codigo;
            }

            #region To

            public ModosPagamento ToModosPagamento(string idExterno)
            {
                // Round trip example: SIGE Id 42 gives CodMov "42", while a later ToSige reads the
                // IdExterno passed here, not CodMov, as the new Id.
                var result = new ModosPagamento(this.Id.ToString(), this.Nome, "");

                result.IdExterno = idExterno;
                result.Tipo = this.Tipo;
                return result;
            }

            public static List<ModosPagamento> ToModosPagamento(List<SIGE> lst)
            {
                List<ModosPagamento> result = new List<ModosPagamento>();
                // A null list yields an empty list rather than null, so callers can iterate the
                // result directly.
                if (lst == null)
                    return result;
                foreach (var item in lst)
                    result.Add(item.ToModosPagamento(item.Id.ToString()));

                return result;
            }


            #endregion

            #region Enumerados

            /// <summary>
            /// Members map to integers by position, Numerario 0 up to Cashlogy 12, and both
            /// conversions store that integer in Tipo.
            /// </summary>
            public enum ModoPagamentoTipos
            {
                Numerario,
                Cheque,
                MB,
                Outro,
                TPA,
                DebitoDirectoMensal,
                DebitoDirectoTrimestral,
                TransferenciaBancaria,
                Voucher,
                Ticket,
                Senha,
                MBWay,
                Cashlogy
            }

            #endregion
        }

        #endregion
    }
}
