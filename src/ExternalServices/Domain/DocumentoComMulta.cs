/*
 * An overdue document together with its penalty: the student and class it belongs to, days late,
 * the amount owed, the penalty amount and rate, and the pending lines behind it. All fields are
 * plain settable properties, and LinhasPendentes stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Documento em atraso e a multa que lhe cabe
    /// </summary>
    public class DocumentoComMulta
    {
        public string IdDoc { get; set; }
        public string Doc { get; set; }
        public DateTime DataDoc { get; set; }
        public int DiasAtraso { get; set; }
        public string Nif { get; set; }
        public string Nome { get; set; }
        public string NumProcesso { get; set; }
        public string AnoCurricular { get; set; }
        public string Turma { get; set; }
        public double ValorEmDivida { get; set; }
        public double ValorTotalDivida { get; set; }
        public double ValorMulta { get; set; }
        public decimal PerMulta { get; set; }
        /// <summary>
        /// "€" valor fixo, "%" percentagem
        /// </summary>
        public string TipoMulta { get; set; }
        public string DescricaoParaRecibo { get; set; }
        public bool TemMultaPendente { get; set; }
        public List<LinhaPendentes> LinhasPendentes { get; set; }

        public DocumentoComMulta()
        {
        }
    }
}
