/*
 * Links an extra activity to a plan and carries the activity's description.
 */
namespace Faturacao.DTOs
{
    public class AtividadeExtraPlano
    {
        public int FkAtividade { get; set; }
        public int FkPlano { get; set; }
        public string DescricaoAtividade { get; set; }

        /// <summary>
        /// The constructor does not set FkPlanoAntigo, so it stays 0 until it is assigned.
        /// </summary>
        public int FkPlanoAntigo { get; set;  }

        public AtividadeExtraPlano(int fkAtividade,int fkPlano,string descricaoAtividade)
        {
            FkAtividade = fkAtividade;
            FkPlano = fkPlano;
            DescricaoAtividade = descricaoAtividade;
        }
    }
}
