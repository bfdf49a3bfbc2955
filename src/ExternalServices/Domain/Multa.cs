namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Escalão de multa por atraso no pagamento: de DiaDe a DiaAte dias de atraso (DiaAte 0 = sem limite),
    /// um montante fixo (ByMontante) ou uma taxa em percentagem da dívida
    /// </summary>
    public class Multa
    {
        public int Id { get; set; }
        public int DiaDe { get; set; }
        public int DiaAte { get; set; }
        public bool ByMontante { get; set; }
        public decimal Montante { get; set; }
        public decimal Taxa { get; set; }
    }
}
