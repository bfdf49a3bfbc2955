/*
 * Groups a student's pending documents by family: the student's id, name and process number, the
 * email list, and one IrmaoDocsPendentes entry per sibling and document, each pairing a sibling's
 * identity with one DocumentosPendentes.
 */
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    public class PendestesPorFamilia
    {
        public int IdAluno { get; set; }
        public string NomeAluno { get; set; }
        public int NumProcAluno { get; set; }
        public List<IrmaoDocsPendentes> ListaAlunosDoc { get; set; }
        public List<string> LstEmails { get; set; }

        public PendestesPorFamilia(int idAluno, string nomeAluno, int numProc, List<IrmaoDocsPendentes> listaDocs, List<string> emails)
        {
            IdAluno = idAluno;
            NomeAluno = nomeAluno;
            NumProcAluno = numProc;
            // Both lists are stored as the references given, not copied, so later changes by the
            // caller show through; null is accepted.
            this.ListaAlunosDoc = listaDocs;
            this.LstEmails = emails;
        }

        public class IrmaoDocsPendentes
        {
            public int IdAlunoIrmao { get; set; }
            public string NomeIrmao { get; set; }
            public int NumProcIrmao { get; set; }

            public DocumentosPendentes Documento { get; set; }

            public IrmaoDocsPendentes(int idAlunoIrmao, string nome, int numProc, DocumentosPendentes doc)
            {
                this.IdAlunoIrmao = idAlunoIrmao;
                this.NomeIrmao = nome;
                this.NumProcIrmao = numProc;
                this.Documento = doc;
            }
        }

    }
}
