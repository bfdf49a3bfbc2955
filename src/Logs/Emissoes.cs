using System.Collections.Generic;

namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Quem emitiu um documento
    /// </summary>
    public class EmissaoFaturaRecibo
    {
        public int Id { get; set; }
        public string IDDoc { get; set; }
        public string IDUser { get; set; }
    }

    /// <summary>
    /// Emissão ainda pendente de um documento, com quem a pediu
    /// </summary>
    public class EmissaoPendente
    {
        public int Id { get; set; }
        public string IDDoc { get; set; }
        public string IDUser { get; set; }
    }

    /// <summary>
    /// Um envio de documentos por e-mail; Estado "Enviado" quando correu bem
    /// </summary>
    public class EnvioDeEmail
    {
        public class DocumentoEnviado
        {
            public string IDDoc { get; set; }
        }

        public int Id { get; set; }
        public string Estado { get; set; }
        public string Erro { get; set; }
        public List<DocumentoEnviado> Documentos { get; set; }
    }

    /// <summary>
    /// Quantas vezes um documento foi enviado por e-mail, e os erros dos envios
    /// </summary>
    public class DetalhesEnvioDocEmail
    {
        public string IdDoc { get; set; }
        public int NumEnvios { get; set; }
        public List<string> Erros { get; set; }

        public DetalhesEnvioDocEmail(string idDoc, int numEnvios, List<string> erros)
        {
            IdDoc = idDoc;
            NumEnvios = numEnvios;
            Erros = erros;
        }
    }
}
