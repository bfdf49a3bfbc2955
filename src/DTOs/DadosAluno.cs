namespace Faturacao.DTOs
{
    /// <summary>
    /// Identificação de um aluno: id, nome, NIF e número de processo
    /// </summary>
    public class DadosAluno
    {
        public int IdAluno { get; set; }
        public string Nome { get; set; }
        public string Nif { get; set; }
        public int NumProcesso { get; set; }

        public DadosAluno(int idAluno, string nome, string morada, string codPostal, string localidade, string email,
            string nif, int numProcesso, string turma, string anoEscolar, string nifFaturacao)
        {
            IdAluno = idAluno;
            Nome = nome;
            Nif = nif;
            NumProcesso = numProcesso;
        }
    }
}
