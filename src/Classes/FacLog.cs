using System;

namespace Faturacao.Classes
{
    /// <summary>
    /// Registo de uma ação de um utilizador na faturação
    /// </summary>
    public class FacLog
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public string IDUtilizador { get; set; }
        public string FromMenu { get; set; }
        public string ClassName { get; set; }
        public string ActionDetailsDescription { get; set; }
    }
}
