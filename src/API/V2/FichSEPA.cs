using System;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Um ficheiro de cobranças SEPA gerado
    /// </summary>
    public class FicheiroSEPA
    {
        public int Id { get; set; }
        public string NomeFicheiro { get; set; }
        public DateTime DataCriacao { get; set; }
        public string PathFile { get; set; }
        public string MsgId { get; set; }

        public FicheiroSEPA() { }

        public FicheiroSEPA(int id, string nomeFicheiro, DateTime dataCriacao, string pathFile)
        {
            Id = id;
            NomeFicheiro = nomeFicheiro;
            DataCriacao = dataCriacao;
            PathFile = pathFile;
        }

        /// <summary>
        /// Identificação da mensagem: a hora de criação até ao milésimo de segundo
        /// </summary>
        public void SetMsgId()
        {
            MsgId = DataCriacao.ToString("yyyyMMddHHmmssfff");
        }
    }

    public class FichSEPA : API
    {
        public FichSEPA(string cnnIdent) : base(cnnIdent) { }

        public FicheiroSEPA Get(int id)
        {
            using (ISession session = DB.GetSession())
                return session.GetById<FicheiroSEPA>(id);
        }

        /// <summary>
        /// Um ficheiro novo recebe aqui a identificação da mensagem
        /// </summary>
        public FicheiroSEPA Save(FicheiroSEPA f)
        {
            if (string.IsNullOrEmpty(f.MsgId)) f.SetMsgId();
            using (ISession session = DB.GetSession())
            {
                if (session.Exists<FicheiroSEPA>(f.Id)) session.Update(f);
                else session.Insert(f);
            }
            return f;
        }
    }
}
