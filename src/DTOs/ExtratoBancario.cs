/*
 * Represents one bank statement line with its dates, amount, running balance, currency, notes and
 * a handled flag. It also has a remaining amount that starts equal to the full amount.
 * GetNumeroDaDescricao pulls a reference out of the description text.
 */
using System;

namespace Faturacao.DTOs
{
    /// <summary>
    /// Representa uma linha do extrato total
    /// </summary>
    public class ExtratoBancario
    {
        public DateTime DataLancamento { get; set; }
        public DateTime? DataValor { get; set; }
        public string Descricao { get; set; }
        public double Montante { get; set; }
        public double SaldoCont { get; set; }
        public string Moeda { get; set; }
        public string Notas { get; set; }
        public bool Tratado { get; set; }
        public double MontanteRestante { get; set; }

        public ExtratoBancario(DateTime dataLanc,DateTime? dataValor,string descricao,double montante,double saldoCont,string moeda,string notas,bool tratado)
        {
            DataLancamento = dataLanc;
            DataValor = dataValor;
            Descricao = descricao;
            Montante = montante;
            SaldoCont = saldoCont;
            Moeda = moeda;
            Notas = notas;
            Tratado = tratado;
            // The remaining amount begins as the whole amount, so a new line counts as not yet
            // allocated.
            MontanteRestante = montante;
        }

        /// <summary>
        /// Tenta obter o que estiver a seguir ao REF.
        /// </summary>
        /// <returns></returns>
        public string GetNumeroDaDescricao()
        {
            // Splits on every "REF." marker and keeps the last piece, so "PAG REF. 123 REF. 456."
            // gives "456". With no marker there is one element and the result is empty. A null
            // Descricao throws here.
            string[] splt = Descricao.Split(new string[] { "REF." }, StringSplitOptions.None);
            if (splt.Length < 2)
                return "";
            else
            {
                string texto = splt[splt.Length - 1].Trim();
                if (texto.EndsWith("."))
                {
                    // Removes all trailing dots after the trim, so "456.." becomes "456".
                    texto = texto.TrimEnd(new char[] { '.' });
                }
                return texto;
            }
        }
    }
}
