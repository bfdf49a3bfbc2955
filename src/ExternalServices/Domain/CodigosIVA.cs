namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Código de IVA do sistema de faturação
    /// </summary>
    public class CodigosIVA
    {
        public string CodIva { get; set; }
        public string Descricao { get; set; }
        public double Taxa { get; set; }
        /// <summary>
        /// "NOR", "INT", "RED", "ISE"
        /// </summary>
        public string TipoTaxa { get; set; }
        public string CodigoMotivoIsencao { get; set; }
        public string MotivoIsencao { get; set; }

        public CodigosIVA()
        {
        }
    }

    /// <summary>
    /// Motivo de isenção de IVA para escolher numa lista
    /// </summary>
    public class MotivosIsencaoIVA
    {
        public string ID { get; set; }
        public string Descricao { get; set; }

        public MotivosIsencaoIVA(string id, string descricao)
        {
            ID = id;
            Descricao = descricao;
        }
    }
}
