using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Models.Gerais.enums;
using Faturacao.ExternalServices.Domain;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Services.Agendas
{
    /// <summary>
    /// Agendas de pagamentos dos alunos e as suas linhas
    /// </summary>
    public class AgendaService : BaseService
    {
        private static readonly object sem = new object();

        public Agenda GetAgenda(int idAluno, int anoLetivo)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.FirstOrDefault<Agenda>(x => x.IdAluno == idAluno && x.AnoLetivo == anoLetivo);
        }

        public List<Agenda> GetAgendasAnoLetivo(int anoLetivo)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Where<Agenda>(x => x.AnoLetivo == anoLetivo);
        }

        /// <summary>
        /// As agendas com alguma linha do plano
        /// </summary>
        public List<Agenda> GetAgendasComPlano(int idPlano)
        {
            using (IDbConnection dbConn = DBFactory.Open())
            {
                var ids = new HashSet<int>(dbConn.Where<LinhaAgenda>(x => x.IdPlano == idPlano).Select(x => x.AgendaID));
                return dbConn.Where<Agenda>(x => ids.Contains(x.ID));
            }
        }

        public List<LinhaAgenda> GetLinhasAgendas(int idAgenda)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Where<LinhaAgenda>(x => x.AgendaID == idAgenda);
        }

        public Dictionary<int, List<LinhaAgenda>> GetDicIdAgendaLinhasAgenda(List<int> idsAgenda)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Where<LinhaAgenda>(x => idsAgenda.Contains(x.AgendaID)).GroupBy(x => x.AgendaID).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Os planos que as agendas têm aplicados
        /// </summary>
        public List<int> GetIdsPlanoEmAgendas(List<int> idsAgenda)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Where<LinhaAgenda>(x => idsAgenda.Contains(x.AgendaID) && x.IdPlano > 0).Select(x => x.IdPlano).Distinct().ToList();
        }

        /// <summary>
        /// As linhas faturadas nos documentos dados que já têm nota de crédito
        /// </summary>
        public List<LinhaAgenda> GetLinhasAgendasComNotasCredito(List<string> idsDocs)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Where<LinhaAgenda>(x => idsDocs.Contains(x.IDdoc) && !string.IsNullOrEmpty(x.IdDocNC));
        }

        public IEnumerable<LinhaAgenda> GetLinhasAgendasComFaturaDosPlanos(List<int> idsPlanos)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Where<LinhaAgenda>(x => idsPlanos.Contains(x.IdPlano) && !string.IsNullOrEmpty(x.IDdoc));
        }

        /// <summary>
        /// Passa a linha para a referência atual do produto; origem fica como autor da alteração
        /// </summary>
        public int AtualizaReferenciaProdutoLinhasAgenda(string referencia, int idLinhaAgenda, string origem)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.UpdateOnly(new LinhaAgenda { Referencia = referencia, ModifiedBy = origem, ModifiedOn = DateTime.Now },
                    x => new { x.Referencia, x.ModifiedBy, x.ModifiedOn }, x => x.ID == idLinhaAgenda);
        }

        /// <summary>
        /// Retira o plano da agenda: apaga as linhas por faturar e marca as faturadas como de plano removido
        /// </summary>
        public void DeletePlanoAgenda_ManterFaturas(Agenda agenda, int idPlano, string utilizador)
        {
            DeletePlanoAgendaApartirDaData_ManterFaturas(agenda, idPlano, utilizador, DateTime.MinValue);
        }

        /// <summary>
        /// Retira o plano da agenda nas linhas a faturar a partir da data, mantendo as faturadas
        /// </summary>
        public void DeletePlanoAgendaApartirDaData_ManterFaturas(Agenda agenda, int idPlano, string utilizador, DateTime aPartirDe)
        {
            foreach (var linha in GetLinhasAgendas(agenda.ID).FindAll(x => x.IdPlano == idPlano && x.DataFaturacaoEsperada >= aPartirDe.Date))
            {
                if (string.IsNullOrEmpty(linha.IDdoc))
                    Delete<LinhaAgenda>(linha.ID);
                else
                {
                    linha.PlanoRemovido = true;
                    Save(linha, utilizador);
                }
            }
        }

        /// <summary>
        /// Aplica o plano à agenda do aluno no ano letivo, criando a agenda se não existe. As linhas do plano por faturar
        /// são refeitas a partir do plano, uma por responsável com parte nos pagamentos (o valor é a sua parte);
        /// as faturadas ficam. Não se criam linhas de produtos anulados nem as que deixaram de ser aplicáveis antes da
        /// data inicial. Devolve null quando o plano não existe.
        /// </summary>
        public Agenda AplicarPlano(int idPlano, int idAluno, int anoLetivo, DateTime dataInicial, string nif, bool removerPlano, bool forceApply, string cnn, string utilizador, AcessoServico acesso)
        {
            lock (sem)
            {
                PlanoPagamento plano = new PlanosDePagamento(cnn).Get(idPlano);
                if (plano == null)
                    return null;
                List<Responsavel> responsaveis = new ResponsaveisFinanceiros(cnn).GetResponsaveisAluno(idAluno).FindAll(x => x.ContribuicaoPerc > 0);
                var anulados = new ArtigosServicos(cnn).GetDictIdProdutos(plano.LinhasPlano.Select(x => x.IdProduto).Distinct().ToList()).Values.Where(x => x.Anulado).Select(x => x.Id).ToList();

                Agenda agenda = GetAgenda(idAluno, anoLetivo) ?? Save(new Agenda(0, anoLetivo, idAluno, nif), utilizador);
                List<LinhaAgenda> linhasPlano = GetLinhasAgendas(agenda.ID).FindAll(x => x.IdPlano == idPlano);
                foreach (var linha in linhasPlano.FindAll(x => string.IsNullOrEmpty(x.IDdoc)))
                    Delete<LinhaAgenda>(linha.ID);

                List<LinhaAgenda> faturadas = linhasPlano.FindAll(x => !string.IsNullOrEmpty(x.IDdoc));
                if (forceApply)
                {
                    foreach (var linha in faturadas)
                    {
                        linha.PlanoRemovido = removerPlano;
                        Save(linha, utilizador);
                    }
                }
                // com todas as linhas faturadas e de plano removido, o plano fica retirado
                if (faturadas.Count > 0 && faturadas.All(x => x.PlanoRemovido))
                    return agenda;

                foreach (var li in plano.LinhasPlano)
                {
                    if (anulados.Contains(li.IdProduto) || li.AplicavelAte < dataInicial.Date
                        || faturadas.Exists(x => x.IdProduto == li.IdProduto && x.DataFaturacaoEsperada == li.DataFaturacaoEsperada))
                        continue;
                    if (responsaveis.Count == 0)
                        CriaLinhaPlano(agenda, idPlano, li, (int)TiposResponsaveis.Aluno, 100, utilizador);
                    foreach (var resp in responsaveis)
                        CriaLinhaPlano(agenda, idPlano, li, resp.Id, resp.ContribuicaoPerc, utilizador);
                }
                return agenda;
            }
        }

        /// <summary>
        /// As notas de crédito a emitir na data para as linhas da agenda marcadas com NC, faturadas e ainda sem nota:
        /// uma por documento de venda de origem dado (não anulado nem terminado), ao mesmo cliente, com o valor de
        /// nota de crédito de cada linha e a série do plano para o tipo de documento
        /// </summary>
        public IEnumerable<Documento> GeraNotasCreditoProcessar(AcessoServico acesso, Dictionary<int, PlanoPagamento> dicPlanos, DateTime dataDocumento,
            Dictionary<string, EstadoDocumento> dicEstados, Dictionary<string, DocumentoDeVenda> dicDocs, Agenda agenda, List<LinhaAgenda> linhas, string serie, string tipoDoc)
        {
            var res = new List<Documento>();
            var porFazer = linhas.FindAll(x => x.NC && string.IsNullOrWhiteSpace(x.IdDocNC) && !string.IsNullOrWhiteSpace(x.IDdoc)
                && dicDocs.ContainsKey(x.IDdoc) && !dicEstados.ContainsKey(x.IDdoc) && x.DataPrevNC.Date <= dataDocumento.Date);
            foreach (var porDoc in porFazer.GroupBy(x => x.IDdoc))
            {
                DocumentoDeVenda origem = dicDocs[porDoc.Key];
                int idPlano = porDoc.First().IdPlano;
                var doc = new Documento();
                doc.Cliente = new DadosCliente { Nome = origem.NomeEntidade, Nif = origem.NIFEntidade, CodEntidade = origem.CodEntidade };
                doc.TipoDocumento = tipoDoc;
                doc.Serie = dicPlanos.ContainsKey(idPlano) ? dicPlanos[idPlano].EscolheSeriePlano(tipoDoc, serie) : serie;
                doc.AnoEconomico = agenda.AnoLetivo.ToString();
                doc.DataDoc = doc.DataVencimento = dataDocumento;
                doc.RefIdAgenda = agenda.ID;
                doc.Obs = "Ref.Doc. " + origem.GetDescricaoDoc();
                foreach (var linha in porDoc)
                {
                    var linhaDoc = linha.ConvertLinhaDocumento(linha.Referencia, false);
                    linhaDoc.Quantidade = 1;
                    linhaDoc.PrecoUnitario = linhaDoc.Valor = linha.ValorNC;
                    doc.LinhasDoc.Add(linhaDoc);
                }
                doc.TotalDocumento = doc.LinhasDoc.Sum(x => x.Valor);
                res.Add(doc);
            }
            return res;
        }

        private void CriaLinhaPlano(Agenda agenda, int idPlano, LinhasPlano li, int idResponsavel, double percentagem, string utilizador)
        {
            double valor = li.Valor * percentagem / 100;
            Save(new LinhaAgenda(0, agenda.ID, idPlano, li.IdProduto, li.NomeProduto, li.Descricao, li.Referencia, li.Iva, li.DataFaturacaoEsperada, valor, idResponsavel,
                li.AplicavelAte, li.Desconto, "", li.PrSD * percentagem / 100, 1, li.NotaCredito, li.ValorNC * percentagem / 100, "", li.DataPrevNC, false, "", "",
                li.TxDescontoNC, false, "", "", "", "", "", "", valor, false), utilizador);
        }
    }
}
