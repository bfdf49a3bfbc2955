/*
 * Manages students' payment agendas: one AgendaPagamento per student and school year, holding
 * plan-generated lines plus linked credit notes, debit notes, pending documents and receipts. Most
 * changes are made on the object in memory and then passed to Save, which refuses to store a
 * second agenda for the same student and year and stamps the agenda Id on its lines. Applying a
 * plan or a single line splits each value among the student's financial responsibles by
 * contribution percentage; plan application runs under a static lock. Invoicing methods call the
 * billing web service, copy the returned document data onto the lines, save again and log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ServiceStack.Text;
using Faturacao.Helpers;
using Faturacao.DAL;
using ServiceStack.OrmLite;
using Faturacao.Services;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServicePayments;
using Faturacao.Logs;
using SisoDb;
using System.Threading;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Classe para aceder aos dados e ás funções nas Agendas de Pagamentos
    /// </summary>
    public partial class AgendasDePagamentos : API
    {
        /// <summary>
        /// Connection identifier handed to every service this class creates (responsibles, plans,
        /// articles, service access) and to the agenda's own document lookups, so they all use the
        /// same identifier as this class.
        /// </summary>
        private string CnnStr;
        /// <summary>
        /// Static, so a single lock object is shared by every instance in the process; plan
        /// application and plan regeneration hold it. Monitor is reentrant, which lets
        /// RegenerarAgendasComPlano call the public AplicarPlano while it already holds the lock on
        /// the same thread.
        /// </summary>
        static object sem = new object(); 
        private bool IsDirty;

        #region Gerais

        /// <summary>
        /// Keeps the identifier both for the base class and in CnnStr for the services created
        /// later.
        /// </summary>
        public AgendasDePagamentos(string identCnn) : base(identCnn) { CnnStr = identCnn; }

        /// <summary> 
        /// Retorna o plano pagamento com o Id indicado 
        /// </summary> 
        public AgendaPagamento Get(int idAgenda)
        {
            // Looks the agenda up by its stored Id; VerificaSeHaAlteracoesPorOutroUtilizador,
            // VerificaReciboExisteAgenda and VerificaDocumentoExternoExisteAgenda treat a null
            // result as no stored agenda.
            using (var session = DB.GetSession())
            {
                return session.GetById<AgendaPagamento>(idAgenda);
            }
        }

        /// <summary>
        /// Retorna a lista dos Planos de Pagamentos que existem na bd
        /// </summary>
        public List<AgendaPagamento> Get()
        {
            using (var session = DB.GetSession())
            {
                // Loads every stored agenda into memory. GetAgendasComPlano, GetDcIdAgendaAno, the
                // NIF cleaners and the receipt scans start from this list and filter afterwards,
                // so their cost grows with the whole set.
                List<AgendaPagamento> Lstmp = session.Query<AgendaPagamento>().ToList();

                return Lstmp.ToList();
            }
        }

        /// <summary>
        /// Finds the single agenda of a student for one school year. Save uses this lookup to keep
        /// that pair unique, and TemFaturasPorRegularizar, GetLinhasAgendaPorRegularizar and
        /// PlanoAgendaRegularizado read the lines of the agenda it returns.
        /// </summary>
        public AgendaPagamento Get(int idAluno, int anoLetivo)
        {
            using (var session = DB.GetSession())
            {
                return session.GetByQuery<AgendaPagamento>(x => x.AnoLetivo == anoLetivo && x.IdAluno == idAluno);
            }
        }

        /// <summary>
        /// Returns every agenda of one school year; GetDocumentosSemIVA_Errados starts its search
        /// from this list.
        /// </summary>
        public List<AgendaPagamento> GetAgendasAnoLetivo(int anoLetivo)
        {
            using (var session = DB.GetSession())
            {
                List<AgendaPagamento> Lstmp = session.Query<AgendaPagamento>().Where(r => r.AnoLetivo == anoLetivo).ToList();
                return Lstmp.ToList();
            }
        }

        /// <summary>
        /// Matches on school year and the NIF stored on the agenda rather than on the student Id,
        /// so an agenda whose NIF was cleared by LimparAtributoNif or
        /// LimparAtributoNifSemDocumentos no longer matches.
        /// </summary>
        public AgendaPagamento GetAgendaAnoLetivoNifAluno(int anoLetivo, string Nif)
        {
            using (var session = DB.GetSession())
            {
                return session.GetByQuery<AgendaPagamento>(r => r.AnoLetivo == anoLetivo && r.NIF == Nif);
            }
        }

        

        /// <summary>
        /// Retorna a lista dos Id dos alunos que tem agenda atribuida
        /// </summary>
        public List<int> GetIdsAlunosComAgenda()
        {
            using (var session = DB.GetSession())
            {
                List<AgendaPagamento> L = session.Query<AgendaPagamento>().ToList();
                // Reads all agendas and keeps each student Id once, so a student with agendas in
                // several school years appears a single time.
                return (from x in L select x.IdAluno).Distinct().ToList();
            }
        }

        /// <summary>
        /// Verifica se é necessário fazer alguma fatura para poder regularizar a situação de pagamentos do aluno
        /// </summary>
        public bool TemFaturasPorRegularizar(int IdAluno, int AnoLetivo)
        {
            // Uses the student's agenda for the year and gives true as soon as one line is not
            // fully paid according to EstaTotalmentePago; an agenda whose lines are all paid, or
            // that has no lines, gives false.
            var Agenda = Get(IdAluno, AnoLetivo);

            return (Agenda.LinhasAgenda.Find(x => !x.EstaTotalmentePago()) == null) ? false : true;
        }

        /// <summary>
        /// Retorna a lista de agendas do plano do aluno que ainda faltam faturar na totalidade
        /// </summary>
        public List<LinhaAgenda> GetLinhasAgendaPorRegularizar(int IdAluno, int AnoLetivo)
        {
            var Agenda = Get(IdAluno, AnoLetivo);

            // FindAll returns a new list, so the caller can add or remove entries without touching
            // the agenda's own lines; the line objects inside are the same ones the agenda holds.
            return Agenda.LinhasAgenda.FindAll(x => !x.EstaTotalmentePago());

        }

        /// <summary>
        /// Verifica se na agenda do aluno existe alguma linha do plano indicado que ainda não está totalmente paga
        /// </summary>
        public bool PlanoAgendaRegularizado(int IdAluno, int AnoLetivo, int IdPlano)
        {
            var Agenda = Get(IdAluno, AnoLetivo);

            // True when at least one line of plan IdPlano is still not fully paid; false when all
            // lines of that plan are paid or the plan has no line in this agenda.
            return (Agenda.LinhasAgenda.Find(x => x.IdPlano == IdPlano && !x.EstaTotalmentePago()) == null) ? false : true;
        }

        /// <summary>
        /// Stamps the agenda's Id onto every line and writes the agenda back, but only when it is
        /// already stored, has a line list and at least one line carries a different IdAgenda. The
        /// Id is returned in every case. Example: agenda 12 with lines stamped 12, 0 and 12 gets
        /// all three set to 12 and one update.
        /// </summary>
        public int ReparaLinhasAgendaSemIdAgenda(AgendaPagamento agenda)
        {
            using (var session = DB.GetSession())
            {
                if (session.Exists<AgendaPagamento>(agenda.Id) && agenda.LinhasAgenda != null)
                {
                    bool InsereOutraVez = agenda.LinhasAgenda.Exists(x => x.IdAgenda != agenda.Id);
                    if (InsereOutraVez)
                    {
                        foreach (LinhaAgenda Li in agenda.LinhasAgenda)
                            Li.IdAgenda = agenda.Id;
                        session.Update<AgendaPagamento>(agenda);
                    }
                }
                return agenda.Id;
            }
        }

        /// <summary>
        /// Repairs the agendas one by one; each call opens its own session, so if one fails the
        /// earlier agendas stay updated.
        /// </summary>
        public void ReparaLinhasAgendaSemIdAgenda(List<AgendaPagamento> LstAgenda)
        {
            foreach (var aAg in LstAgenda)
                ReparaLinhasAgendaSemIdAgenda(aAg);
        }
        /// <summary> 
        ///     Inserir ou altera o registo na tabela AgendaPagamento em idice de Agenda diferente de zero.
        /// </summary> 
        /// <param name="agenda">Registo a inserir na base de dados ou a alterar</param> 
        /// <returns>retorna o id do registo inserido/alterado</returns>
        public int Save(AgendaPagamento agenda)
        {
            using (var session = DB.GetSession())
            {
                // Get opens a separate session to find any agenda already stored for the same
                // student and school year; this lookup is what keeps that pair unique.
                AgendaPagamento AgendaBD = Get(agenda.IdAluno, agenda.AnoLetivo);
                // A new agenda (Id 0) for a pair that already has one is not written; the caller
                // gets the stored Id instead. Example: agenda 7 exists for the student and year
                // and the caller passes Id 0, so 7 comes back and nothing is saved.
                if (AgendaBD != null && AgendaBD.Id > 0 && agenda.Id == 0)
                    return AgendaBD.Id;

                // Likewise an agenda with another non-zero Id is not written: passing Id 9 while
                // agenda 7 holds the pair returns 7 and drops the caller's changes. The write
                // below happens only when the Id matches the stored one or no agenda exists for
                // the pair.
                if (AgendaBD != null && AgendaBD.Id > 0 && AgendaBD.Id != agenda.Id)
                    return AgendaBD.Id;

                // Update when the Id is already stored, insert otherwise.
                if (session.Exists<AgendaPagamento>(agenda.Id))
                {
                    session.Update<AgendaPagamento>(agenda);
                }
                else
                {
                    session.Insert<AgendaPagamento>(agenda);
                }

                // Lines are restamped after the write, with agenda.Id as it stands after the
                // insert, and a second update persists those IdAgenda values. When every line
                // already carries the right Id no extra write is made.
                if (agenda.LinhasAgenda != null)
                {
                    bool InsereOutraVez = agenda.LinhasAgenda.Exists(x => x.IdAgenda != agenda.Id);
                    if (InsereOutraVez)
                    {
                        foreach (LinhaAgenda Li in agenda.LinhasAgenda)
                            Li.IdAgenda = agenda.Id;
                        session.Update<AgendaPagamento>(agenda);
                    }
                }
                // Returns agenda.Id after the writes; the private AplicarPlano copies this value
                // back onto an agenda it has just built.
                return agenda.Id;
            }
        }

        /// <summary> 
        ///     Inserir ou altera o registo na tabela Agenda em idice de Agenda diferente de zero.
        /// </summary> 
        /// <param name="agenda">Registo a inserir na base de dados ou a alterar</param> 
        /// <returns>retorna o token de concorrência do registo inserido/alterado</returns>
        public Guid SaveGetGuid(AgendaPagamento agenda)
        {
            using (var session = DB.GetSession())
            {
                // Unlike Save, there is no check here for another agenda of the same student and
                // year before inserting.
                if (session.Exists<AgendaPagamento>(agenda.Id))
                {
                    session.Update<AgendaPagamento>(agenda);
                }
                else
                {
                    session.Insert<AgendaPagamento>(agenda);
                }

                if (agenda.LinhasAgenda != null)
                {
                    // Lines are restamped only when some line has IdAgenda 0; a line carrying a
                    // different non-zero Id does not trigger it, unlike in Save.
                    bool InsereOutraVez = agenda.LinhasAgenda.Exists(x => x.IdAgenda == 0);
                    if (InsereOutraVez)
                    {
                        foreach (LinhaAgenda Li in agenda.LinhasAgenda)
                            Li.IdAgenda = agenda.Id;
                        session.Update<AgendaPagamento>(agenda);
                    }
                }

                // Returns the concurrency token the object holds after the writes, the value
                // VerificaSeHaAlteracoesPorOutroUtilizador later compares with the stored one.
                return agenda.ConcurrencyToken;
            }
        }



        /// <summary>
        /// Verifica se há alterações por outro utilizador
        /// </summary>
        public bool VerificaSeHaAlteracoesPorOutroUtilizador(AgendaPagamento Agenda)
        {
            // A null agenda, or one whose Id is not stored, counts as unchanged and gives false.
            if (Agenda == null)
                return false;

            var AgendaBd = Get(Agenda.Id);
            if (AgendaBd == null)
                return false;


            // True only when the token the caller holds differs from the stored one, meaning the
            // stored copy no longer carries the token the caller loaded.
            bool Igual = (Agenda.ConcurrencyToken == AgendaBd.ConcurrencyToken);

            if (Igual == false)
                return true;

            return false;
        }

        public bool VerificaSeHaAlteracoesPorOutroUtilizador(List<AgendaPagamento> LstAgendas)
        {
            // A null list, or one with no agendas, reports no changes.
            if (LstAgendas == null)
                return false;
            
            // Ids are made distinct so each stored agenda is fetched once by GetByIds.
            var L = ((from x in LstAgendas select x.Id).Distinct()).ToList();
            if (L.Count == 0)
                return false;

            using (var session = DB.GetSession())
            {
                
                var AgendasFromDB = session.GetByIds<AgendaPagamento>(L.ToArray()).ToList().ToList();
               

                if (AgendasFromDB == null) return false;

                bool HasChanges = false;

                // Stops at the first stored agenda whose token differs from the caller's copy;
                // agendas in the list that are not stored are never compared and so never count as
                // changed.
                foreach (var Ag in AgendasFromDB)
                {
                    // Find takes the first entry with this Id, so when the caller's list holds the
                    // same agenda twice only the first copy is compared.
                    var AgendaTaOnTheScreen = LstAgendas.Find(x => x.Id == Ag.Id);

                    if (AgendaTaOnTheScreen != null && AgendaTaOnTheScreen.ConcurrencyToken != Ag.ConcurrencyToken)
                    {
                        HasChanges = true;
                        break;
                    }
                }
                return HasChanges;
            }

        }

        public List<AgendaPagamento> GetAgendasComPlano(int IdPlano)
        {
            // Loads every agenda and keeps those with at least one line of the plan, invoiced or
            // not; RegenerarAgendasComPlano reapplies the plan to each of them.
            List<AgendaPagamento> Lstmp = Get();
            List<AgendaPagamento> LstRet = new List<AgendaPagamento>();
            foreach (AgendaPagamento Agenda in Lstmp)
            {
                bool HasPlano = Agenda.LinhasAgenda.Exists(x => x.IdPlano == IdPlano);
                if (HasPlano)
                    LstRet.Add(Agenda);
            }
            return LstRet;
        }

        /// <summary>
        /// Verifica se na Agenda faz parte das linhas de um plano indicado
        /// </summary>
        public bool PlanoNaAgenda(AgendaPagamento Ag, int IdPlano)
        {
            // True when any line of the agenda belongs to the plan, invoiced or not.
            return Ag.LinhasAgenda.Exists(x => x.IdPlano == IdPlano);
        }

        /// <summary>
        /// Verifica se todas as linhas da agenda que faz parte do plano indicado, já tem a fatura registada
        /// </summary>
        public bool PlanoNaAgendaComFatura(AgendaPagamento Ag, int IdPlano)
        {
            // True when no line of the plan lacks an invoice number, which includes the case where
            // the plan has no line in this agenda at all.
            return (!Ag.LinhasAgenda.Exists(x => x.IdPlano == IdPlano && string.IsNullOrEmpty(x.Fatura)));
        }

        /// <summary>
        /// Verifica se apenas todas as linhas da agenda que faz parte do plano indicado, já tem a fatura registada
        /// </summary>
        public bool PlanoNaAgendaSoComFatura(AgendaPagamento Ag, int IdPlano)
        {
            // Counts the plan's lines, then those that are both invoiced and flagged
            // PlanoRemovido; true only when the two counts match and are not zero. Example: three
            // lines of the plan, all invoiced, one without PlanoRemovido gives 3 against 2, so
            // false.
            var LstAux = Ag.LinhasAgenda.Where(x => x.IdPlano == IdPlano);

            int Cnt0 = LstAux.Count();
            if (Cnt0 == 0)
                return false;

            var Lst2 = LstAux.Where(x => !string.IsNullOrEmpty(x.Fatura) && x.PlanoRemovido);
            int Cnt1 = Lst2.Count();

            return (Cnt0 == Cnt1);
        }

        /// <summary>
        /// Verifica se ha alguma linha da Agenda que é de um determinado plano e que ainda não tenha fatura
        /// </summary>
        public bool EstePlanoEstaFaturadoNestaAgenda(AgendaPagamento Ag, int IdPlano)
        {
            // Same test as PlanoNaAgendaComFatura: true when no line of this plan is missing its
            // invoice number, and also when the plan has no line here.
            return !Ag.LinhasAgenda.Exists(x => x.IdPlano == IdPlano && string.IsNullOrEmpty(x.Fatura));
        }

        /// <summary>
        /// Verifica se todas as linhas da Agenda que são de um determinado plano tem faturas associadas
        /// </summary>
        public bool TodasAsLinhasDestePlanoTemFaturaNestaAgenda(AgendaPagamento Ag, int IdPlano)
        {
            // Only this plan's lines are looked at. A plan with no lines in the agenda makes it true.
            return Ag.LinhasAgenda.Where(x => x.IdPlano == IdPlano).All(x => !string.IsNullOrEmpty(x.Fatura));
        }

        /// <summary>
        /// Regenera a lista de linhas de todas as agendas que tenham um plano indicado, repentindo novamente o processo
        /// de aplicar todas as linhas do plano ás agendas
        /// </summary>
        /// <param name="IdPlano">Idice do plano</param>
        /// <param name="DataInicial">A partir da data indicada fica apenas a agenda com as linhas do plano definidas, antes da data indicada, apenas as que ainda tem faturas associadas</param>
        public void RegenerarAgendasComPlano(int IdPlano, DateTime DataInicial, string IDUtilizador, string FromMenu, string Utilizador)
        {
            // gotLock records whether Monitor.Enter actually took the lock, so the finally block
            // releases it only in that case.
            bool gotLock = false;
            try
            {
                Monitor.Enter(sem, ref gotLock);

                // The agendas are chosen once, before any is changed; each is then rebuilt through
                // the public AplicarPlano, which takes the same lock again on this thread and
                // reloads the agenda by student and year.
                var LstAg = GetAgendasComPlano(IdPlano);
                List<int> LstIdsAlunos = new List<int>();

                foreach (AgendaPagamento Ag in LstAg)
                {
                    // removerPlano and forceApply are both false, so invoiced lines keep their
                    // PlanoRemovido flag; uninvoiced lines of the plan are removed and recreated
                    // from DataInicial, and an agenda whose remaining lines of the plan are all
                    // invoiced and flagged PlanoRemovido is only re-sorted.
                    this.AplicarPlano(IdPlano, Ag.IdAluno, Ag.AnoLetivo, DataInicial, Ag.NIF, false, false);
                    LstIdsAlunos.Add(Ag.IdAluno);
                }

                // Each student is logged once, and nothing is logged when no agenda held the plan.
                if (LstIdsAlunos.Count > 0)
                {
                    LstIdsAlunos = (from x in LstIdsAlunos select x).Distinct().ToList();

                    Faturacao.Logs.LogsService ServiceLogs = new Faturacao.Logs.LogsService();
                    ServiceLogs.GravaLogAplicarPlano(IdPlano, IDUtilizador, FromMenu, LstIdsAlunos, Utilizador);
                }
            }
            finally
            {
                if (gotLock)
                    Monitor.Exit(sem);
            }
        }

        /// <summary>
        /// Every agenda of the student, across all school years.
        /// </summary>
        public List<AgendaPagamento> GetAgendasAluno(int IdAluno)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().Where(x => x.IdAluno == IdAluno).ToList();
            }
        }

        /// <summary>
        /// Returns the matches as a list, empty when the student has no agenda for that year.
        /// </summary>
        public List<AgendaPagamento> GetAgendasAluno(int IdAluno, int AnoLetivo)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().Where(x => x.IdAluno == IdAluno && x.AnoLetivo == AnoLetivo).ToList();
            }
        }





        /// <summary>
        /// Apaga o registo em questão. Indice do registo a apagar 
        /// </summary>
        /// <param name="IdAgenda">Indice do registo a apagar</param>
        public void Delete(int IdAgenda)
        {
            using (var session = DB.GetSession())
            {
                // Deletes by stored Id alone; no invoiced line or linked document is checked
                // first.
                session.DeleteById<AgendaPagamento>(IdAgenda);
            }
        }

        /// <summary>
        /// Apaga a agenda do aluno no ano letivo indicado
        /// </summary>
        public void Delete(int IdAluno, int AnoLetivo)
        {
            using (var session = DB.GetSession())
            {
                // Removes every stored agenda of the student for that year, however many match.
                session.DeleteByQuery<AgendaPagamento>(x => x.IdAluno == IdAluno && x.AnoLetivo == AnoLetivo);
            }
        }

        /// <summary>
        /// Limpa os planos de uma Agenda que ainda não foram aplicados às linhas de Agenda
        /// </summary>
        public void DeletePlanosAgenda(AgendaPagamento Agenda)
        {
            // Clears every line, invoiced ones included, then writes through Save, so the
            // duplicate rule of Save still applies.
            Agenda.LinhasAgenda.Clear();
            this.Save(Agenda);
        }

        public bool DeletePlanoAgenda(AgendaPagamento Agenda, int IdPlano)
        {
            // Removes every line of the plan whether invoiced or not, and saves only when at least
            // one line was removed.
            if (Agenda.LinhasAgenda.RemoveAll(x => x.IdPlano == IdPlano) > 0)
            {
                this.Save(Agenda);
                return true;
            }
            return false;
        }

        public bool DeletePlanoAgendaManterFaturas(AgendaPagamento Agenda, int IdPlano)
        {
            // Invoiced lines of the plan are kept but flagged PlanoRemovido; only lines whose
            // Fatura is exactly empty are removed. Example: a plan with two invoiced and three
            // open lines leaves the two flagged lines, and the method saves and returns true.
            bool HasFaturas = Agenda.LinhasAgenda.Where(x => x.IdPlano == IdPlano && x.Fatura != "").Any();
            foreach (var Li in Agenda.LinhasAgenda.Where(x => x.IdPlano == IdPlano && x.Fatura != ""))//Nas faturas para ser adicionado ao relatorio o plano tem que existir
                Li.PlanoRemovido = true;


            int NLinhasAgenda = Agenda.LinhasAgenda.RemoveAll(x => x.IdPlano == IdPlano && x.Fatura == "");
            // Saves when anything was flagged or removed; a plan absent from the agenda gives
            // false and no write.
            if (HasFaturas || NLinhasAgenda > 0)
            {
                this.Save(Agenda); return true;
            }
            return false;
        }



        public void DeleteLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Linha)
        {
            if (!String.IsNullOrEmpty(Linha.Fatura))    //Se ja estiver faturada não pode ser removida
                return;

            // Remove takes out the first element equal to Linha; Save then runs even when nothing
            // was removed.
            Agenda.LinhasAgenda.Remove(Linha);
            this.Save(Agenda);
        }

        /// <summary> 
        /// Limpa
        /// </summary> 
        public void DeleteAll()
        {
            using (var session = DB.GetSession())
            {
                // Removes every stored agenda at once.
                session.Clear<AgendaPagamento>();
            }
        }

        /// <summary>
        /// Result of VerificaSePodeCriarLinhaAgenda: OK tells whether the line may be created and
        /// Msg carries the matching message.
        /// </summary>
        public class Resp
        {
            public bool OK { get; set; }
            public string Msg { get; set; }
        }

        public Resp VerificaSePodeCriarLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Li)
        {
            Resp resp = new Resp();
            // A null agenda is reported through the response rather than by throwing.
            if (Agenda == null)
            {
                resp.OK = false;
                resp.Msg = "A agenda não existe";
                return resp;
            }

            // A line counts as a duplicate when expected invoicing date, product and plan all
            // match an existing line, whatever its invoice state or responsible;
            // AplicarLinhaAgenda uses the same key but ignores invoiced lines.
            var Aux = Agenda.LinhasAgenda.Find(x => x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada &&
                                                    x.IdProduto == Li.IdProduto &&
                                                    x.IdPlano == Li.IdPlano);
            
            if (Aux != null)
            {
                resp.OK = false;
                resp.Msg = "Já Existe uma Linha com o mesmo produto e Data";
                return resp;
            }
            resp.OK = true;
            resp.Msg = "Sucesso";

            return resp;
        }

        public bool AplicarLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Li)
        {
            // Returns false with no change for a null agenda or line, and for a line that already
            // has an invoice number or a line GUID.
            if (Agenda == null || Li == null) return false;
            if (Li.Fatura != "")
                return false;

            if (Li.LinhaGuid != "")
                return false;
            
            // Only an uninvoiced line with the same date, product and plan blocks the new one, and
            // it does so by throwing rather than returning false.
            var Aux = Agenda.LinhasAgenda.Find(x => x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada &&
                                                    x.IdProduto == Li.IdProduto &&
                                                    x.IdPlano == Li.IdPlano &&
                                                    string.IsNullOrEmpty(x.Fatura));
            if (Aux != null)
                throw new Exception("Já Existe uma Linha com o mesmo produto e Data");

            int IdAluno = Agenda.IdAluno;
            // The student's financial responsibles decide the split: each with a positive
            // contribution gets a line of its own.
            ResponsaveisFinanceiros SerResponsaveis = new ResponsaveisFinanceiros(CnnStr);
            List<Responsavel> LstRespAluno = SerResponsaveis.GetResponsaveisAluno(IdAluno);
            

            // Works on a clone so the caller's Li keeps its own values; the invoice and GUID
            // checks are repeated on the clone.
            LinhaAgenda LiCopy = Li.Clone(false);
            if (LiCopy.Fatura != "")
                return false;
            if (LiCopy.LinhaGuid != "")
                return false;
            // The full value is kept before the loop because the first responsible's share
            // overwrites LiCopy.Valor and later shares must come from the original amount.
            // Example: Valor 100 with contributions 60 and 40 gives lines of 60 and 40; taken from
            // the overwritten value, the second share would be 40% of 60, that is 24.
            double ValorAModificar = LiCopy.Valor;

            bool set = true;
            if (LstRespAluno.Count > 0)
            {
                foreach (var Resp in LstRespAluno)
                {
                    int IdResp = Resp.Id;
                    if (Resp.ContribuicaoPerc > 0)
                    {
                        // Share of this responsible: the value times ContribuicaoPerc over 100.
                        // Responsibles with no positive contribution get no line, so when none has
                        // one no line is added, yet the agenda is still saved.
                        double Value = LiCopy.Valor * (Resp.ContribuicaoPerc / 100);
                        
                        // With a discount, PrSD is set to the price before discount: a share of 60
                        // with Desconto 10 gives 60 / 0.9, about 66.67. Without a discount PrSD
                        // keeps the value the clone carried.
                        if (LiCopy.Desconto > 0)
                            LiCopy.PrSD = Value / (1 - LiCopy.Desconto / 100);
                        
                        // The first responsible with a positive share also has its Id and share
                        // written onto the clone; every line is added with the agenda's Id.
                        if(set)
                        {
                            LiCopy.IdResponsavel = Resp.Id;
                            LiCopy.Valor = Value;
                            set = false;

                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", LiCopy.IdPlano, LiCopy.IdProduto, LiCopy.NomeProd, LiCopy.Iva, LiCopy.Valor, LiCopy.DataFaturacaoEsperada, LiCopy.DataAplicavel, IdResp, LiCopy.Descricao, LiCopy.Desconto, Agenda.Id,
                                        LiCopy.PrSD, LiCopy.Referencia, LiCopy.NC, LiCopy.ValorNC, LiCopy.DataPrevNC, LiCopy.ND, LiCopy.ValorND, LiCopy.DataPrevND, LiCopy.TxDescontoNC));
                        }
                        else
                        {
                            Value = ValorAModificar * (Resp.ContribuicaoPerc / 100);
                            if (LiCopy.Desconto > 0)
                                LiCopy.PrSD = Value / (1 - LiCopy.Desconto / 100);

                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", LiCopy.IdPlano, LiCopy.IdProduto, LiCopy.NomeProd, LiCopy.Iva, Value, LiCopy.DataFaturacaoEsperada, LiCopy.DataAplicavel, IdResp, LiCopy.Descricao, LiCopy.Desconto, Agenda.Id,
                                        LiCopy.PrSD, LiCopy.Referencia, LiCopy.NC, LiCopy.ValorNC, LiCopy.DataPrevNC, LiCopy.ND, LiCopy.ValorND, LiCopy.DataPrevND, LiCopy.TxDescontoNC));
                        }
                    }
                }
            }
            else
            {
                // With no responsibles the whole value goes to one line with responsible 0.
                Agenda.LinhasAgenda.Add(new LinhaAgenda("", LiCopy.IdPlano, LiCopy.IdProduto, LiCopy.NomeProd, LiCopy.Iva, LiCopy.Valor, LiCopy.DataFaturacaoEsperada, LiCopy.DataAplicavel, 0, LiCopy.Descricao, LiCopy.Desconto, Agenda.Id,
                                        LiCopy.PrSD, LiCopy.Referencia, LiCopy.NC, LiCopy.ValorNC, LiCopy.DataPrevNC, LiCopy.ND, LiCopy.ValorND, LiCopy.DataPrevND, LiCopy.TxDescontoNC));
            }
            // Persists the added lines through Save, which also restamps IdAgenda where needed.
            this.Save(Agenda);

            return true;
        }

        public AgendaPagamento AlterarLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Li)
        {
            // Every early exit returns the agenda unchanged, so callers can always reassign their
            // variable from the result, as the public AplicarPlano does.
            if (Agenda == null || Li == null) return Agenda;
            if (Li.Fatura != "")
                return Agenda;
            if (Li.LinhaGuid != "")
                return Agenda;
            
            // Removes all uninvoiced lines with the same date, product and plan, which takes out
            // the split lines of every responsible before the line is rebuilt; Aux is the number
            // removed.
            var Aux = Agenda.LinhasAgenda.RemoveAll(x => x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada &&
                                                         x.IdProduto == Li.IdProduto &&
                                                         x.IdPlano == Li.IdPlano &&
                                                         string.IsNullOrEmpty(x.Fatura));

            if (Aux == 0)   //Não removeu nenhuma linha com a data do produto e o plano, quer dizer que não existia e é uma linha nova
            {
                return Agenda;
            }

            ArtigosServicos ServiceArtigos = new ArtigosServicos(CnnStr);
            var Artigo = ServiceArtigos.Get(Li.IdProduto);
            // A product marked Anulado is not re-added: the removal above is saved, so the line
            // leaves the agenda.
            if (Artigo != null && Artigo.Anulado)
            {
                this.Save(Agenda);
                return Agenda;
            }

            int IdAluno = Agenda.IdAluno;
            ResponsaveisFinanceiros SerResponsaveis = new ResponsaveisFinanceiros(CnnStr);
            List<Responsavel> LstRespAluno = SerResponsaveis.GetResponsaveisAluno(IdAluno);

            LinhaAgenda LiCopy = Li.Clone(false);
            if (LiCopy.Fatura != "")
                return Agenda;
            if (LiCopy.LinhaGuid != "")
                return Agenda;
            // As in AplicarLinhaAgenda, the original value is kept so every share after the first
            // is taken from the full amount, not from the first responsible's share.
            double ValorAModificar = LiCopy.Valor;

            bool set = true;
            if (LstRespAluno.Count > 0)
            {
                foreach (var Resp in LstRespAluno)
                {
                    int IdResp = Resp.Id;
                    if (Resp.ContribuicaoPerc > 0)
                    {
                        // This split repeats AplicarLinhaAgenda; a change to the rule has to be
                        // made there too, and in the private AplicarPlano and
                        // CriarLinhasResponsaveis, which split in their own ways.
                        double Value = LiCopy.Valor * (Resp.ContribuicaoPerc / 100);

                        if (LiCopy.Desconto > 0)
                            LiCopy.PrSD = Value / (1 - LiCopy.Desconto / 100);

                        if (set)
                        {
                            LiCopy.IdResponsavel = Resp.Id;
                            LiCopy.Valor = Value;
                            set = false;
                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", LiCopy.IdPlano, LiCopy.IdProduto, LiCopy.NomeProd, LiCopy.Iva, LiCopy.Valor, LiCopy.DataFaturacaoEsperada, LiCopy.DataAplicavel, IdResp, LiCopy.Descricao, LiCopy.Desconto, Agenda.Id,
                                        LiCopy.PrSD, LiCopy.Referencia, LiCopy.NC, LiCopy.ValorNC, LiCopy.DataPrevNC, LiCopy.ND, LiCopy.ValorND, LiCopy.DataPrevND, LiCopy.TxDescontoNC));
                        }
                        else
                        {
                            Value = ValorAModificar * (Resp.ContribuicaoPerc / 100);
                            if (LiCopy.Desconto > 0)
                                LiCopy.PrSD = Value / (1 - LiCopy.Desconto / 100);

                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", LiCopy.IdPlano, LiCopy.IdProduto, LiCopy.NomeProd, LiCopy.Iva, Value, LiCopy.DataFaturacaoEsperada, LiCopy.DataAplicavel, IdResp, LiCopy.Descricao, LiCopy.Desconto, Agenda.Id,
                                        LiCopy.PrSD, LiCopy.Referencia, LiCopy.NC, LiCopy.ValorNC, LiCopy.DataPrevNC, LiCopy.ND, LiCopy.ValorND, LiCopy.DataPrevND, LiCopy.TxDescontoNC));
                        }

                    }
                }
            }
            else
            {
                // No responsibles: one line with responsible 0 and the full value.
                Agenda.LinhasAgenda.Add(new LinhaAgenda("", LiCopy.IdPlano, LiCopy.IdProduto, LiCopy.NomeProd, LiCopy.Iva, LiCopy.Valor, LiCopy.DataFaturacaoEsperada, LiCopy.DataAplicavel, 0, LiCopy.Descricao, LiCopy.Desconto, Agenda.Id,
                                        LiCopy.PrSD, LiCopy.Referencia, LiCopy.NC, LiCopy.ValorNC, LiCopy.DataPrevNC, LiCopy.ND, LiCopy.ValorND, LiCopy.DataPrevND, LiCopy.TxDescontoNC));
            }
            this.Save(Agenda);

            return Agenda;
        }

        public List<string> PreValidarAplicarPlano(PlanoPagamento Plano, AgendaPagamento Agenda, DateTime DataInicial)
        {
            // Only builds warning texts; neither the plan nor the agenda is changed, since FindAll
            // returns new lists.
            List<string> LstMsgs = new List<string>();

            // A null plan yields this single message.
            if (Plano == null)
            {
                LstMsgs.Add("O Plano não existe e não pode ser aplicado");
                return LstMsgs;
            }

            // DataInicial is cut to its date, so its time of day is ignored and a line whose
            // AplicavelAte falls before that day is reported. Example: with DataInicial at 15:00
            // on a day, a line valid until 00:00 of that same day is not reported.
            var LstRemoves = Plano.LinhasPlano.FindAll(x => x.AplicavelAte < new DateTime(DataInicial.Year, DataInicial.Month, DataInicial.Day));
            if (LstRemoves.Count > 0)
            {
                foreach (var Li in LstRemoves)
                {
                    string MsgClient = "Plano - " + Plano.Nome + ": O Produto " + Li.NomeProduto + " - " + Li.Descricao + " não será aplicado porque a data de aplicabilidade expirou em " + Li.AplicavelAte.ToString("dd-MM-yyyy");
                    // Contains skips a text already added, so two lines with the same product
                    // name, description and expiry produce one message.
                    if (!LstMsgs.Contains(MsgClient)) LstMsgs.Add(MsgClient);
                }
            }

            // An empty plan gets its own message; the expiry check above found nothing in it.
            if (Plano.LinhasPlano.Count == 0)
            {
                LstMsgs.Add("O Plano " + Plano.Nome + " não tem Produtos e não será aplicado.");
            }


            if (Agenda != null)
            {
                // Invoiced lines of the plan are listed because applying or removing the plan
                // leaves them in place.
                var LstRemoves2 = Agenda.LinhasAgenda.FindAll(x => x.Fatura != "" && x.IdPlano == Plano.Id);
                foreach (var Li in LstRemoves2)
                {
                    string MsgClient = "Plano - " + Plano.Nome + ": O Produto " + Li.NomeProd + " - " + Li.Descricao + ", Data " + Li.DataFaturacaoEsperada.ToString("dd-MM-yyyy") + " não será removido/aplicado porque já foi faturado";
                    if (!LstMsgs.Contains(MsgClient)) LstMsgs.Add(MsgClient);
                }
            }

            return LstMsgs;
        }

        public List<string> PreValidarRemovarPlano(PlanoPagamento Plano, AgendaPagamento Agenda)
        {
            // Same invoiced-line check and texts as PreValidarAplicarPlano, without the expiry and
            // empty-plan checks; with a null agenda the list is empty unless the plan is null.
            List<string> LstMsgs = new List<string>();

            if (Plano == null)
            {
                LstMsgs.Add("O Plano não existe e não pode ser aplicado");
                return LstMsgs;
            }

            if (Agenda != null)
            {
                var LstRemoves2 = Agenda.LinhasAgenda.FindAll(x => x.Fatura != "" && x.IdPlano == Plano.Id);
                foreach (var Li in LstRemoves2)
                {
                    string MsgClient = "Plano - " + Plano.Nome + ": O Produto " + Li.NomeProd + " - " + Li.Descricao + ", Data " + Li.DataFaturacaoEsperada.ToString("dd-MM-yyyy") + " não será removido/aplicado porque já foi faturado";
                    if (!LstMsgs.Contains(MsgClient)) LstMsgs.Add(MsgClient);
                }
            }

            return LstMsgs;
        }

        private AgendaPagamento AplicarPlano(PlanoPagamento Plano, AgendaPagamento Agenda, List<Responsavel> LstRespAluno, int IdAluno, int AnoLetivo, DateTime DataInicial, string Nif, bool planoRemovido, bool forceApply)
        {
            // Returns null for a missing plan; the public overload only calls this with a plan.
            if (Plano == null)
                return null;

            var ServiceArtigos = new ArtigosServicos(CnnStr);
            var LstIdsProdutos = Plano.LinhasPlano.Select(x => x.IdProduto).Distinct().ToList();
            // Products the articles service reports as voided are dropped from the plan object
            // itself, so neither path below creates lines for them.
            var LstIdsProdsAnulados = ServiceArtigos.GetLstIdsProdutosAnuladosDaLista(LstIdsProdutos);
            Plano.LinhasPlano.RemoveAll(x => LstIdsProdsAnulados.Contains(x.IdProduto));

            // No agenda for the student and year yet: a new one with Id 0 is built from the plan
            // and inserted through Save.
            if (Agenda == null)
            {
                Agenda = new AgendaPagamento(0, IdAluno, AnoLetivo, Nif);
                Plano.LinhasPlano.RemoveAll(x => x.AplicavelAte < new DateTime(DataInicial.Year, DataInicial.Month, DataInicial.Day)); //Quando criar uma agenda não é preciso aplicar os produtos que ja expiraram.
                // CopiaLinhasPlano fills the new agenda's lines from the remaining plan lines
                // before the split below.
                Agenda.CopiaLinhasPlano(Plano.LinhasPlano);

                // This rewrites each uninvoiced line in place to the first responsible's share.
                // The other responsibles' lines of the returned list are added beside them.
                var LinhasResp = this.CriarLinhasResponsaveis(Agenda.LinhasAgenda, LstRespAluno);
                // Adds only the copies whose responsible, plan, product and date are not already
                // in the agenda; the first responsible's copy matches the line rewritten in place
                // and is skipped. Example: a line of 100 with responsibles 60 and 40 ends as the
                // rewritten 60 line plus an added 40 line.
                Agenda.LinhasAgenda.AddRange(LinhasResp.FindAll(x => !Agenda.LinhasAgenda.Exists(y => y.IdResponsavel == x.IdResponsavel && y.IdPlano == x.IdPlano && y.IdProduto == x.IdProduto && y.DataFaturacaoEsperada == x.DataFaturacaoEsperada)));

                // Lines are ordered by plan, product and responsible; each path of this method
                // sorts the same way before saving.
                Agenda.LinhasAgenda = Agenda.LinhasAgenda.OrderBy(x => x.IdPlano).ThenBy(x => x.IdProduto).ThenBy(x => x.IdResponsavel).ToList();

                // Save returns the stored Id, which is set on the object returned to the caller.
                int Id = Save(Agenda);
                Agenda.Id = Id;
                return Agenda;
            }
            Agenda.LinhasAgenda.RemoveAll(x => x.Fatura == "" && x.IdPlano == Plano.Id);     //Vamos remover todas as linhas da agenda que faz parte do plano em questão para volta-las a criar caso já não tenha faturas

            // With forceApply, invoiced lines of the plan take PlanoRemovido from planoRemovido,
            // so the caller can mark or unmark them as removed.
            if (forceApply)
            {
                foreach (var Li in Agenda.LinhasAgenda.Where(x => x.Fatura != "" && x.IdPlano == Plano.Id))
                {
                    Li.PlanoRemovido = planoRemovido;
                }
            }
            var LinhasComFaturaDestePlano = Agenda.LinhasAgenda.Where(x => x.IdPlano == Plano.Id);

            // The plan counts as withdrawn when it still has lines here and every one is invoiced
            // and flagged PlanoRemovido; then nothing is recreated and the agenda is only sorted
            // and saved. A plan with no lines left is applied afresh.
            bool Desaplicar = (LinhasComFaturaDestePlano.Any() && LinhasComFaturaDestePlano.All(x => !string.IsNullOrEmpty(x.Fatura) && x.PlanoRemovido));
            if (Desaplicar)
            {
                Agenda.LinhasAgenda = Agenda.LinhasAgenda.OrderBy(x => x.IdPlano).ThenBy(x => x.IdProduto).ThenBy(x => x.IdResponsavel).ToList();
                this.Save(Agenda);
                return Agenda;
            }


            //Listas das linhas que foram criadas neste processo
            List<LinhasPlano> LstLiToCreate = new List<LinhasPlano>();
            // A plan line is recreated only when no agenda line has the same product, date and
            // plan; lines still in the agenda, such as invoiced ones, block their period from
            // being added again.
            foreach (LinhasPlano Li in Plano.LinhasPlano)
            {
                LinhaAgenda Li2 = Agenda.LinhasAgenda.Find(x => x.IdProduto == Li.IdProduto && x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada && x.IdPlano == Li.IdPlano);  //Verifica se a linha Li já e na agenda
                if (Li2 == null)
                {
                    //Caso não tenhamos Li2 isso ira provocar uma nova inserção com a informação da linha.
                    //Apenas as linhas cuja data de aplicabilidade não expirou são criadas.
                    if (Li.AplicavelAte >= new DateTime(DataInicial.Year, DataInicial.Month, DataInicial.Day))
                    {
                        LstLiToCreate.Add(Li);

                    }
                }
            }

            


                // Plan lines for which no responsible has a positive contribution are collected
                // here and added later with responsible 0.
                List<LinhasPlano> LstLinhasToCreateAux = new List<LinhasPlano>();


                foreach (LinhasPlano Li_ in LstLiToCreate)
                {
                    if (LstRespAluno.Count > 0)
                    {
                        bool RespSetado = false;
                        foreach (var Resp in LstRespAluno)
                        {
                            if (Resp.ContribuicaoPerc > 0)
                            {
                                // Here every share, the first included, comes from the plan line's
                                // own value, which is never changed, and PrSD is copied from the
                                // plan line without being recomputed.
                                double ValueLi = Li_.Valor * (Resp.ContribuicaoPerc / 100);
                                Agenda.LinhasAgenda.Add(new LinhaAgenda("", Li_.IdPlano, Li_.IdProduto, Li_.NomeProduto, Li_.Iva, ValueLi, Li_.DataFaturacaoEsperada, Li_.AplicavelAte, Resp.Id, Li_.Descricao, Li_.Desconto, Agenda.Id,
                                        Li_.PrSD, Li_.Referencia, Li_.NotaCredito, Li_.ValorNC, Li_.DataPrevNC, Li_.NotaDebito, Li_.ValorND, Li_.DataPrevND, Li_.TxDescontoNC));
                                RespSetado = true;
                            }
                        }
                        // RespSetado stays false only when no responsible has a positive
                        // contribution.
                        if (!RespSetado)
                        {
                            LstLinhasToCreateAux.Add(Li_);
                        }
                    }
                    else
                        Agenda.LinhasAgenda.Add(new LinhaAgenda("", Li_.IdPlano, Li_.IdProduto, Li_.NomeProduto, Li_.Iva, Li_.Valor, Li_.DataFaturacaoEsperada, Li_.AplicavelAte, 0, Li_.Descricao, Li_.Desconto, Agenda.Id,
                                    Li_.PrSD, Li_.Referencia, Li_.NotaCredito, Li_.ValorNC, Li_.DataPrevNC, Li_.NotaDebito, Li_.ValorND, Li_.DataPrevND, Li_.TxDescontoNC));
                }

                //Linhas que não foram atribuidas a nenhum responsável
                foreach (var Li_ in LstLinhasToCreateAux)
                {
                    // The key is checked again before adding, so plan lines sharing plan, date and
                    // product are added only once.
                    LinhaAgenda Li2 = Agenda.LinhasAgenda.Find(x => x.IdPlano == Li_.IdPlano && x.DataFaturacaoEsperada == Li_.DataFaturacaoEsperada && x.IdProduto == Li_.IdProduto);
                    if (Li2 == null)
                        Agenda.LinhasAgenda.Add(new LinhaAgenda("", Li_.IdPlano, Li_.IdProduto, Li_.NomeProduto, Li_.Iva, Li_.Valor, Li_.DataFaturacaoEsperada, Li_.AplicavelAte, 0, Li_.Descricao, Li_.Desconto, Agenda.Id,
                                    Li_.PrSD, Li_.Referencia, Li_.NotaCredito, Li_.ValorNC, Li_.DataPrevNC, Li_.NotaDebito, Li_.ValorND, Li_.DataPrevND, Li_.TxDescontoNC));
                }

                Agenda.LinhasAgenda = Agenda.LinhasAgenda.OrderBy(x => x.IdPlano).ThenBy(x => x.IdProduto).ThenBy(x => x.IdResponsavel).ToList();   //Ordenar as Linhas do Plano aplicado pelo idice do Plano, idice do produto e idice do responsavel
            

            this.Save(Agenda);

            return Agenda;
        }

        /// <summary>
        /// Aplica um plano sobre uma agenda.
        /// </summary>
        /// <param name="IdPlano">Idice do Plano a aplicar</param>
        /// <param name="IdAluno">Idice do aluno do qual pertence a agenda</param>
        /// <param name="AnoLetivo">Idice do ano letivo</param>
        /// <param name="DataInicial">Data inicial</param>
        /// <param name="Nif">Nif do aluno, caso ele não exista na entidade ERP este nif fica como não cliente</param>
        /// <param name="removerPlano">Verifica se o plano foi aplicado ou removido</param>
        public AgendaPagamento AplicarPlano(int IdPlano, int IdAluno, int AnoLetivo, DateTime DataInicial, string Nif, bool removerPlano, bool forceApply)
        {
            // gotLock becomes true only once Monitor.Enter holds the lock, so the finally block
            // never exits a lock it did not take.
            bool gotLock = false;
            try
            {
                Monitor.Enter(sem, ref gotLock);
                // Responsibles are read once for the whole call; Nif reaches the private overload,
                // which uses it only when it has to create the agenda.
                ResponsaveisFinanceiros SerResponsaveis = new ResponsaveisFinanceiros(CnnStr);
                List<Responsavel> LstRespAluno = SerResponsaveis.GetResponsaveisAluno(IdAluno);


                PlanosDePagamento ServicePlano = new PlanosDePagamento(CnnStr);
                PlanoPagamento Plano = ServicePlano.Get(IdPlano);

                // Agenda is still null here when the plan does not exist and the student has no
                // agenda for the year; then there is nothing to re-split.
                AgendaPagamento Agenda = Get(IdAluno, AnoLetivo);
                if (Plano != null)
                    Agenda = AplicarPlano(Plano, Agenda, LstRespAluno, IdAluno, AnoLetivo, DataInicial, Nif, removerPlano, forceApply);
                if (Agenda == null)
                    return null;

                var LinhasDePlanoInexistente = Agenda.LinhasAgenda.Where(x => x.IdPlano == 0).ToList();     //Caso tenha algum produto de caudividade ou lanches por exemplo que não faça parte do plano, mas estejam na db
                // Loops over a copy made by ToList, so AlterarLinhaAgenda can remove and add
                // agenda lines without breaking the loop; each call reassigns Agenda and saves it.
                foreach (var Li in LinhasDePlanoInexistente)
                    Agenda = this.AlterarLinhaAgenda(Agenda, Li);

                return Agenda;
            }
            finally
            {
                if (gotLock)
                    Monitor.Exit(sem);
            }

        }

        /// <summary>
        /// Cria as linhas necessárias das linhas da agenda, terá de gravar a agenda depois para as linhas serem gravadas
        /// </summary>
        /// <param name="LinhaAgenda">Linhas de agenda</param>
        /// <param name="LstResp">Responsáveis do aluno</param>
        private List<LinhaAgenda> CriarLinhasResponsaveis(List<LinhaAgenda> LinhaAgenda, List<Responsavel> LstResp)
        {
            // Returns new lines, one for each responsible with a positive contribution on each
            // uninvoiced line, and rewrites each input line in place to the first such
            // responsible's Id and share; the caller must add the returned lines and save.
            List<LinhaAgenda> LiA = new List<LinhaAgenda>();

            // A null responsible list gives no lines and leaves the input untouched; an empty list
            // ends the same way through the loops.
            if (LstResp == null)
                return LiA;

            foreach (LinhaAgenda Li in LinhaAgenda)
            {
                if (Li.Fatura != "")    //Caso ja tenha fatura, não será processado
                    continue;

                // The full value is kept because Li.Valor becomes the first share; later shares
                // come from ValueLi. Example: Valor 100, contributions 60 and 40: Li becomes 60,
                // and copies of 60 and 40 are returned.
                double ValueLi = Li.Valor;

                bool set = true;
                foreach (var Resp in LstResp)
                {

                    int IdResp = Resp.Id;
                    if (Resp.ContribuicaoPerc > 0)
                    {
                        // Unlike AplicarLinhaAgenda, PrSD is not recomputed from the share; every
                        // copy carries the line's own PrSD.
                        double Value = Li.Valor * (Resp.ContribuicaoPerc / 100);

                        if(set)
                        {
                            Li.IdResponsavel = Resp.Id;
                            Li.Valor = Value;
                            set = false;
                            //Faz primeiro os responsaveis para aparecer na lista em primeiro
                            LiA.Add(new LinhaAgenda("", Li.IdPlano, Li.IdProduto, Li.NomeProd, Li.Iva, Li.Valor, Li.DataFaturacaoEsperada, Li.DataAplicavel, IdResp, Li.Descricao, Li.Desconto, Li.IdAgenda,
                                     Li.PrSD, Li.Referencia, Li.NC, Li.ValorNC, Li.DataPrevNC, Li.ND, Li.ValorND, Li.DataPrevND, Li.TxDescontoNC));
                        }
                        else
                        {
                            Value = ValueLi * (Resp.ContribuicaoPerc / 100);
                            //Faz primeiro os responsaveis para aparecer na lista em primeiro
                            LiA.Add(new LinhaAgenda("", Li.IdPlano, Li.IdProduto, Li.NomeProd, Li.Iva, Value, Li.DataFaturacaoEsperada, Li.DataAplicavel, IdResp, Li.Descricao, Li.Desconto, Li.IdAgenda,
                                     Li.PrSD, Li.Referencia, Li.NC, Li.ValorNC, Li.DataPrevNC, Li.ND, Li.ValorND, Li.DataPrevND, Li.TxDescontoNC));
                        }

                    }
                }
            }
            return LiA;
        }

        #endregion

        #region Para validar restrições em certas altura em que é preciso eliminar informação da agenda

        /// <summary>
        /// Maps each agenda Id to its school year over all stored agendas; ToDictionary throws if
        /// two entries share an Id.
        /// </summary>
        public Dictionary<int, int> GetDcIdAgendaAno()
        {
            Dictionary<int, int> DcId = new Dictionary<int, int>();
            var L = this.Get();
            return L.ToDictionary(k => k.Id, v => v.AnoLetivo);
        }

        public Dictionary<string, List<Recibos>> GetDcIdDocsRecibos()
        {
            Dictionary<string, List<Recibos>> DcId = new Dictionary<string, List<Recibos>>();
            
            //Apanhar todas as linhas que tem recibos associados
            using (var session = DB.GetSession())
            {
                // Builds, for each document Id, the receipts recorded against it in lines, credit
                // notes and pending documents of all agendas.
                List<AgendaPagamento> Lstmp = session.Query<AgendaPagamento>().ToList();
                foreach (var Ag in Lstmp)
                {
                    foreach (var Li in Ag.LinhasAgenda)
                    {
                        // For agenda lines the first list seen for a document is kept and later
                        // lines of the same document add nothing; for credit notes and pending
                        // documents later lists are appended.
                        if (!DcId.ContainsKey(Li.DocGerado.IDdoc))
                        {
                            // The dictionary holds the line's own list object, so a later AddRange
                            // for the same document Id also appends into that in-memory list.
                            DcId[Li.DocGerado.IDdoc] = Li.Recibos;
                        }
                    }
                    foreach (var Ld in Ag.LstNotasCredito)
                    {
                        if (!DcId.ContainsKey(Ld.IdDoc))
                        {
                            DcId[Ld.IdDoc] = Ld.ListaRecibos;
                        }
                        else
                            DcId[Ld.IdDoc].AddRange(Ld.ListaRecibos);
                    }
                    foreach (var Lp in Ag.LstPendentes)
                    {
                        if (!DcId.ContainsKey(Lp.IdDoc))
                        {
                            DcId[Lp.IdDoc] = Lp.ListaRecibos;
                        }
                        else
                            DcId[Lp.IdDoc].AddRange(Lp.ListaRecibos); 
                    }
                }
            }
            return DcId;
        }

        public void CriarRecibo(string IdDoc, Recibos Recibo)
        {
            // Finds the agenda through GetAgendaIdDoc; with no agenda the receipt is not recorded
            // and nothing is reported.
            AgendaPagamento Agenda = GetAgendaIdDoc(IdDoc);
            if (Agenda == null)
                return;

            // Every line generated by the document gets the same receipt object, so a document
            // covering three lines records it three times, once per line.
            var LstAux = Agenda.LinhasAgenda.FindAll(x => x.DocGerado.IDdoc == IdDoc);
            foreach (var Li in LstAux)
            {
                if (Li.Recibos == null)
                    Li.Recibos = new List<Recibos>();
                Li.Recibos.Add(Recibo);
            }
            Save(Agenda);
        }

        /// <summary>
        /// Fills the agenda's NIF only while it is empty, whitespace or "0", and only from a Nif
        /// that is itself neither blank nor "0"; a NIF already set to another value is never
        /// overwritten.
        /// </summary>
        public void TrataNIFAluno(AgendaPagamento Agenda, string Nif)
        {
            if (Agenda == null)
                return;

            if (String.IsNullOrWhiteSpace(Nif) || Nif == "0")
                return;

            if (String.IsNullOrWhiteSpace(Agenda.NIF))
            {
                Agenda.NIF = Nif;
                Save(Agenda);
                return;
            }


            if (Agenda.NIF == "0")
            {
                Agenda.NIF = Nif;
                Save(Agenda);
            }
        }

        /// <summary>
        /// Strips every agenda of its document links: credit note and pending lists are replaced
        /// and each line loses its receipts, generated document, invoice number, document Ids and
        /// line GUID. The lines and their values stay, and each agenda is saved on its own.
        /// </summary>
        public void LimparDocumentosAgendas()
        {
            var L = Get();
            foreach (var Ag in L)
            {
                Ag.LstNotasCredito = new List<DetalheNotaCredito>();
                Ag.LstPendentes = new List<DetalheDocPendendes>();
                foreach (var Li in Ag.LinhasAgenda)
                {
                    Li.Recibos.Clear();
                    Li.DocGerado = new InfoDocGerado();
                    Li.Fatura = "";
                    Li.IDdoc = "";
                    Li.IdDocProForma = "";
                    Li.LinhaGuid = "";
                }
                Save(Ag);
            }
        }

        /// <summary>
        /// Verifica se há documentos nas agendas
        /// </summary>
        public bool VerificaAgendasSeTemDocumentos()
        {
            // Asks each agenda for its current account through GetContaCorrente and stops at the
            // first one with any entry.
            var L = Get();
            bool HasDocs = false;
            foreach(var Ag in L)
            {
                var ListaDocs = Ag.GetContaCorrente(CnnStr);
                if (ListaDocs.Count > 0)
                {
                    HasDocs = true;
                    break;
                }
            }
            return HasDocs;
        }

        /// <summary>
        /// Retorna o número de documentos que as agendas de pagamentos contem
        /// </summary>
        public int DevNumeroDocumentosExistentes()
        {
            var L = Get();
            // Sums the current-account entries of all agendas, so every agenda is queried.
            int NumeroDocs = 0;
            foreach (var Ag in L)
            {
                var ListaDocs = Ag.GetContaCorrente(CnnStr);
                NumeroDocs += ListaDocs.Count;
            }
            return NumeroDocs;
        }

        /// <summary>
        /// Builds, per agenda Id, the responsibles of that agenda's student taken from
        /// DcResponsaveis; an agenda whose student has none maps to an empty list.
        /// </summary>
        public Dictionary<int, List<Responsavel>> GetDcIdAgendaResponsaveis(List<AgendaPagamento> LstAgenda, Dictionary<int, Responsavel> DcResponsaveis)
        {
            var LstIdsAlunos = ((from x in LstAgenda select x.IdAluno).Distinct()).ToList();
            Dictionary<int, List<Responsavel>> DcId = new Dictionary<int, List<Responsavel>>();
            
            foreach (var Ag in LstAgenda)
            {
                if (!DcId.ContainsKey(Ag.Id))
                    DcId.Add(Ag.Id, new List<Responsavel>());

                // Scans the whole dictionary for each agenda, matching on the responsible's
                // IdAluno.
                var ListaAux = DcResponsaveis.Where(x => x.Value.IdAluno == Ag.IdAluno).Select(y => y.Value).ToList();
                DcId[Ag.Id].AddRange(ListaAux);
            }
            return DcId;
        }

        /// <summary>
        /// Same grouping as GetDcIdAgendaResponsaveis but keeps only NIFs, with repeats removed
        /// among one student's responsibles.
        /// </summary>
        public Dictionary<int, List<string>> GetDcIdAgendaNifsResponsaveis(List<AgendaPagamento> LstAgenda, Dictionary<int, Responsavel> DcResponsaveis)
        {
            var LstIdsAlunos = ((from x in LstAgenda select x.IdAluno).Distinct()).ToList();
            Dictionary<int, List<string>> DcId = new Dictionary<int, List<string>>();
            
            foreach (var Ag in LstAgenda)
            {
                if (!DcId.ContainsKey(Ag.Id))
                    DcId.Add(Ag.Id, new List<string>());

                var ListaResponsaveis = DcResponsaveis.Where(x => x.Value.IdAluno == Ag.IdAluno).Select(y => y.Value).ToList();

                DcId[Ag.Id].AddRange((from x in ListaResponsaveis select x.Nif).Distinct());
            }
            return DcId;
        }

        /// <summary>
        /// Removes pending documents with this IdDoc and saves only when one went. True means only
        /// that no exception occurred, not that anything was found; any exception, from the removal
        /// or from Save, gives false.
        /// </summary>
        public bool RetiraNotaLancamento(string IdDoc, AgendaPagamento Ag)
        {
            try
            {
                int Found = 0;
                Found += Ag.LstPendentes.RemoveAll(x => x.IdDoc == IdDoc);
                
                if (Found > 0)
                    Save(Ag);
                return true;
            }
            catch
            {
                return false;
            }
        }

        

        /// <summary>
        /// Removes the receipt with this Id from lines, credit notes and pending documents alike,
        /// counting removals so the agenda is saved only when one went. The result again tells only
        /// whether an exception occurred.
        /// </summary>
        public bool RetiraReciboAgenda(string IdRecibo, AgendaPagamento Ag)
        {
            try
            {
                int Found = 0;

                // These lists only narrow the search to entries holding receipts; if a line's
                // Recibos were null, Count would throw and the catch would return false.
                var F1 = Ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
                var F2 = Ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
                var F3 = Ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

                foreach (var F in F1)
                {
                    Found += F.Recibos.RemoveAll(x => x.Id == IdRecibo);
                }

                foreach (var F in F2)
                {
                    Found += F.ListaRecibos.RemoveAll(x => x.Id == IdRecibo);
                }

                foreach (var F in F3)
                {
                    Found += F.ListaRecibos.RemoveAll(x => x.Id == IdRecibo);
                }
                if(Found > 0)
                    Save(Ag);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same removal as the other overload, matched on document type, series and number instead
        /// of the receipt Id.
        /// </summary>
        public bool RetiraReciboAgenda(string TipoDoc, string Serie, int NumDoc, AgendaPagamento Ag)
        {
            try
            {
                int Found = 0;

                var F1 = Ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
                var F2 = Ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
                var F3 = Ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

                foreach (var F in F1)
                {
                    Found += F.Recibos.RemoveAll(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                }

                foreach (var F in F2)
                {
                    Found += F.ListaRecibos.RemoveAll(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                }

                foreach (var F in F3)
                {
                    Found += F.ListaRecibos.RemoveAll(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                }
                if (Found > 0)
                    Save(Ag);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the Id of the first agenda holding a receipt that matches all four values, or 0
        /// when none does; every stored agenda is loaded for the search.
        /// </summary>
        public int GetIdAgendaDoRecibo(string IdRecibo, string TipoDoc, string Serie, int Num)
        {
            int AgendaId = 0;

            var L = Get();
            foreach (var Ag in L)
            {
                bool Found = false;
                var F1 = Ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
                var F2 = Ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
                var F3 = Ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

                foreach (var F in F1)
                {
                    Found = F.Recibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num); 
                    if (Found)
                        break;
                }

                // The brace-less if covers the whole foreach below, so credit notes are searched
                // only when no line matched, and pending documents likewise at the next step.
                if(!Found)
                foreach (var F in F2)
                {
                    Found = F.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num); 
                    if (Found)
                        break;
                }

                if(!Found)
                foreach (var F in F3)
                {
                    Found = F.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                    if (Found)
                        break;
                }

                if (Found)
                {
                    AgendaId = Ag.Id;
                    break;
                }
            }

            return AgendaId;
        }

        public bool VerificaReciboExisteAgenda(int IdAgenda, string IdRecibo, string TipoDoc, string Serie, int Num)
        {
            // Id 0, or an Id that is not stored, gives false without searching.
            if (IdAgenda == 0)
                return false;

            var Ag = Get(IdAgenda);
            if (Ag == null)
                return false;

            // Returns at the first receipt that matches all four values, searching lines, then
            // credit notes, then pending documents.
            var F1 = Ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
            var F2 = Ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
            var F3 = Ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

            foreach (var F in F1)
            {
                bool Found = F.Recibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                if (Found)
                    return true;
            }

            foreach (var F in F2)
            {
                bool Found = F.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                if (Found)
                    return true;
            }

            foreach (var F in F3)
            {
                bool Found = F.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                if (Found)
                    return true;
            }

            return false;
        }

        public bool VerificaDocumentoExternoExisteAgenda(int IdAgenda, string IdDocumentoExterno)
        {
            if (IdAgenda == 0)
                return false;

            var Ag = Get(IdAgenda);
            if (Ag == null)
                return false;

            // Gathers every document and receipt Id the agenda refers to: the lines' documents,
            // credit and debit notes, their receipts and the pending documents, then tests
            // membership.
            List<string> FoundedList = new List<string>();

            FoundedList.AddRange(Ag.LinhasAgenda.Select(x => x.IDdoc).ToList());
            FoundedList.AddRange(Ag.LstNotasCredito.Select(z => z.IdDoc).ToList());
            FoundedList.AddRange(Ag.LstNotasDebito.Select(z => z.IdDoc).ToList());
            FoundedList.AddRange(Ag.LinhasAgenda.SelectMany(x => x.Recibos).Select(x => x.Id).ToList());
            FoundedList.AddRange(Ag.LstNotasCredito.SelectMany(z => z.ListaRecibos).Select(z => z.Id).ToList());
            FoundedList.AddRange(Ag.LstNotasDebito.SelectMany(z => z.ListaRecibos).Select(z => z.Id).ToList());
            FoundedList.AddRange(Ag.LstPendentes.Select(z => z.IdDoc).ToList());


            // Contains on a list of strings uses ordinal equality, so the match is exact and
            // case-sensitive.
            return FoundedList.Contains(IdDocumentoExterno);
        }

        /// <summary>
        /// Looks the agenda up through GetAgendaDoDocumento and gives 0 when none holds the
        /// document.
        /// </summary>
        public int GetIdAgendaDoDocumentoExterno(string IdDoc)
        {
            var Ag = GetAgendaDoDocumento(IdDoc);
            if (Ag == null)
                return 0;
            return Ag.Id;
        }

        public bool AnulaDocumento(string TipoDoc, string Serie, int NumDoc, AgendaPagamento Ag)
        {
            try
            {
                // Voids the document in the first place it is found: agenda lines, then credit
                // notes, then debit notes, then pending documents; later lists are not searched
                // once one matches, and the agenda is saved once.
                var DescrFatRecibo = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);

                var LAgDoc = Ag.LinhasAgenda.Find(x => x.DocGerado.TipoDoc == TipoDoc && x.DocGerado.Serie == Serie && x.DocGerado.Numero == NumDoc);
                if (LAgDoc != null)
                {
                    // Every line of the document is marked, since one document can cover several
                    // lines.
                    var LstAg = Ag.LinhasAgenda.Where(x => x.DocGerado.TipoDoc == TipoDoc && x.DocGerado.Serie == Serie && x.DocGerado.Numero == NumDoc).ToList();
                    foreach (var LAg in LstAg)
                    {
                        LAg.DocGerado.Anulado = true;
                        // For a FaturaRecibo the receipts of those lines are cleared too, since
                        // CriaDocumento records a receipt on those lines when such a document is
                        // created.
                        if (TipoDoc == DescrFatRecibo)
                            LAg.Recibos.Clear();
                    }
                    Save(Ag);
                    return true;
                }

                var NCreditoAnulada = Ag.LstNotasCredito.Find(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                if (NCreditoAnulada != null)
                {
                    var LstNCAnuladas = Ag.LstNotasCredito.Where(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc).ToList();
                    foreach (var NCredito in LstNCAnuladas)
                    {
                        NCredito.Anulado = true;
                    }
                    Save(Ag);
                    return true;
                }

                var NDebitoAnulada = Ag.LstNotasDebito.Find(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                if (NDebitoAnulada != null)
                {
                    var LstNDAnuladas = Ag.LstNotasDebito.Where(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc).ToList();
                    foreach (var NDebito in LstNDAnuladas)
                    {
                        NDebito.Anulado = true;
                    }
                    Save(Ag);
                    return true;
                }

                var DocPendenteAnulado = Ag.LstPendentes.Find(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                if (DocPendenteAnulado != null)
                {
                    var LstDocPendentesAnulados = Ag.LstPendentes.Where(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc).ToList();
                    foreach (var DocPend in LstDocPendentesAnulados)
                    {
                        DocPend.Anulado = true;
                    }
                    Save(Ag);
                    return true;
                }

                // False both when no list holds the document and when any exception occurs.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Limpa o atributo Nif (este atributo não deve ser usado, mas mesmo assim quero limpar nas agendas que não tem documentos para o NIF de venda ficar manualmente no documento
        /// ou poder ser comutado quando se tem algum aluno suspenso)
        /// </summary>
        public void LimparAtributoNifSemDocumentos()
        {
            // Clears and saves the NIF of each agenda for which TemDocumentos reports no
            // documents; agendas with documents keep theirs.
            var L = Get();
            foreach (var Ag in L)
            {
                if (!Ag.TemDocumentos(CnnStr))
                {
                    Ag.NIF = "";
                    Save(Ag);
                }
            }
        }

        /// <summary>
        /// Limpa o atributo Nif de todas as agendas
        /// </summary>
        public void LimparAtributoNif()
        {
            // Clears and saves the NIF of every agenda, with or without documents.
            var L = Get();
            foreach (var Ag in L)
            {
                Ag.NIF = "";
                Save(Ag);
            }
        }

        #endregion

        #region Faturas com documentos que terão de ser transformados em notas de crédito e faturas

        /// <summary>
        /// Retorna a lista de documentos nas agendas escondem o valor do IVA, porque foram criados por erros de dar start/página de pagamentos online e não forem associados documentos de correção automático.
        /// </summary>
        public List<AgendaDocumento> GetDocumentosSemIVA_Errados(int AnoLetivo, string NIFEscola)
        {
            // Pairs each agenda with the documents the billing web service reports with zero VAT
            // although the agenda lines they cover carry VAT and have no credit note yet.
            List<AgendaDocumento> LstAg = new List<AgendaDocumento>();

            var LstAgendas = GetAgendasAnoLetivo(AnoLetivo);
            // No agendas in the year means the web service is never called.
            if (LstAgendas.Count == 0)
                return LstAg;

            AcessoAoServico ServiceAcessoService = new AcessoAoServico(CnnStr);

            //Incorporado na DB o tipo de serviço 1 como de Faturacao
            AcessoServico DadosAcesso = ServiceAcessoService.Get(1);
            WsFaturacaoDocumentosV2 WsFaturas = new WsFaturacaoDocumentosV2(DadosAcesso);

            string MsgRetorno = "";
            var StartDate = new DateTime(2000, 01, 01);
            // The history query runs from a fixed start to the end of the current year.
            var EndDate = new DateTime(DateTime.Today.Year, 12, 31);
            var LstDocs = WsFaturas.GetDocumentosHistorico(ref MsgRetorno, new DadosFiltro(new List<string>(), StartDate, EndDate, true, null, null, DadosFiltro.DataPesquisa.DataDoc));
            // Sorted by last update so that, when a document Id appears more than once, the
            // earliest-updated entry is the one kept in DcDocs below.
            LstDocs = LstDocs.OrderBy(x => x.DataUltimaActualizacao).ToList();

            // Only these invoice types are examined; the type codes change when NIFEscola equals
            // FaturacaoService.NIFMocambique.
            List<string> LTiposDoc = new List<string>() { "FA", "FR" };
            if (NIFEscola == FaturacaoService.NIFMocambique)
                LTiposDoc = new List<string>() { "FAC", "FAR" };
            // Candidates are not voided and have a TotalIva of exactly 0.
            var LstDocsAux = LstDocs.FindAll(x => LTiposDoc.Contains(x.TipoDoc) && !x.Anulado && x.TotalIva == 0);

            if (LstDocsAux.Count == 0)
                return LstAg;

            //Vamos ver os documntos que foram anulados or processados, caso apareçam aqui não é preciso cancelar porque já foi cancelados automaticamente ou manualmente
            MsgRetorno = "";
            var LstDocsAnuladois = WsFaturas.GetDocsAnuladosOuTerminados(out MsgRetorno);
            // Keyed by IdCabecDoc, keeping the first entry per key so repeated Ids do not make Add
            // throw.
            Dictionary<string, EstadoDocumento> DcDocsJaProcessados = new Dictionary<string, EstadoDocumento>();
            foreach (var EstDoc in LstDocsAnuladois)
            {
                if (!DcDocsJaProcessados.ContainsKey(EstDoc.IdCabecDoc))
                    DcDocsJaProcessados.Add(EstDoc.IdCabecDoc, EstDoc);
            }

            Dictionary<string, DocumentosHistorico> DcDocs = new Dictionary<string, DocumentosHistorico>();
            foreach (var Dc in LstDocsAux)
            {
                // A document with no NIF takes its entity value instead.
                if (String.IsNullOrEmpty(Dc.NIF))
                    Dc.NIF = Dc.Entidade;
                // A document is kept when it was not processed already and its Id was not added
                // before.
                if (!DcDocsJaProcessados.ContainsKey(Dc.Iddoc) && !DcDocs.ContainsKey(Dc.Iddoc))
                    DcDocs.Add(Dc.Iddoc, Dc);
            }

            foreach (var Ag in LstAgendas)
            {
                // Lines qualify when they carry VAT, point at a document and have no credit note
                // yet. Example: a line with Iva above 0 and IDdoc D, where document D in DcDocs
                // has TotalIva 0, yields one AgendaDocumento for this agenda and D.
                var LstLi = Ag.LinhasAgenda.FindAll(x => x.Iva > 0 && String.IsNullOrEmpty(x.IdDocNC) && !String.IsNullOrEmpty(x.IDdoc));
                if (LstLi.Count == 0)
                    continue;

                // Each document is listed once per agenda even when it covers several lines.
                var LstIds = LstLi.Select(x => x.IDdoc).Distinct().ToList();
                if (LstIds.Count == 0)
                    continue;

                foreach (string IdDoc in LstIds)
                {
                    if (DcDocs.ContainsKey(IdDoc))
                    {
                        var DocAguardarCorrecao = DcDocs[IdDoc];
                        if (DocAguardarCorrecao.TotalIva == 0)
                            LstAg.Add(new AgendaDocumento(Ag.Id, DocAguardarCorrecao));
                    }
                }
            }

            return LstAg;
        }

        /// <summary>
        /// Retorna o documento criado
        /// </summary>
        public Documento CriaNotaCredito(AgendaPagamento Agenda, DateTime DataDoc, string Serie, string Obs, DocLinhaDocumento DocumentoInserir, string IDUtilizador, string FromMenu, string utilizador)
        {
            AcessoAoServico ServiceAcessoService = new AcessoAoServico(CnnStr);

            //Incorporado na DB o tipo de serviço 1 como de Faturacao
            var DadosAcesso = ServiceAcessoService.Get(1);

            //Cliente
            DadosCliente DadosClientes = new DadosCliente();
            // The client of the credit note comes from the original document's NIF and entity
            // name.
            DadosClientes.Nif = DocumentoInserir.Doc.NIF;
            DadosClientes.Nome = DocumentoInserir.Doc.NomeEnt;

            if (DadosClientes == null)
                throw new Exception("O Cliente não está definido para a criação da nota de crédito referente ao documento " + DocumentoInserir.Doc.GetNomeDoc());

            // The agenda lines of the original document, found before any change, are the ones
            // marked with the credit note at the end.
            var LAgd = Agenda.LinhasAgenda.FindAll(x => x.IDdoc == DocumentoInserir.Doc.Iddoc);

            // A document without lines is refused before anything is written to the agenda.
            if (DocumentoInserir.LinhasDoc.Count == 0)
                throw new Exception("Não foi possivel criar a nota de crédito referente ao documento " + DocumentoInserir.Doc.GetNomeDoc() + ". Motivo: Não foram encontrados produtos no documento.");

            List<LinhasDocumento> DocumentoLinhas = new List<LinhasDocumento>();
            foreach (var Li in DocumentoInserir.LinhasDoc)
            {
                // Each original line becomes a credit line built from its reference, description
                // and TotalLinha, with IDDoc set to the source line's document Id.
                LinhasDocumento Lin = new LinhasDocumento(Li.Referencia, Li.Descricao, Li.TotalLinha, 0, 0, 1, true, Li.TotalLinha);
                Lin.IDDoc = Li.IdDoc;
                DocumentoLinhas.Add(Lin);
            }

            //cria uma linha para o comentário com a referência do documento
            LinhasDocumento Lin_ = new LinhasDocumento();
            Lin_.LinhaComentario = true;
            Lin_.Descricao = "Ref.Doc. " + DocumentoInserir.Doc.GetNomeDoc();
            DocumentoLinhas.Add(Lin_);


            // A new GUID ties the agenda's credit-note entry to the document sent; the entry is
            // saved before the web service call, and the same GUID locates it again if the call
            // fails.
            string DocGuid = Guid.NewGuid().ToString();
            var Detalhe = Agenda.AdicionaNotaCredito(DocGuid, DadosClientes.Nif);
            Save(Agenda);

            Documento DadosDocumento = new Documento(DadosClientes, DocumentoLinhas);

            #region Conversões
            string Tipo = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);

            DadosDocumento.TipoDocumento = Tipo;
            DadosDocumento.DataDoc = DataDoc;
            DadosDocumento.DocGuid = DocGuid;
            DadosDocumento.Serie = Serie;
            DadosDocumento.Obs = Obs;
            // The fiscal year sent is the agenda's school year as text.
            DadosDocumento.AnoEconomico = Agenda.AnoLetivo.ToString();
            #endregion

            WsFaturacaoDocumentosV2 WsFaturas = new WsFaturacaoDocumentosV2(DadosAcesso);
            var Response = WsFaturas.CriaDocumento(DadosDocumento, CnnStr, utilizador);
            Documento DadosRetornoEncomenda = Response.Dados;

            if (DadosRetornoEncomenda == null)
            {
                //Se criar uma nota de crédito, e ela falhar ao criar na entidade faturadora, vai ser preciso remover os dados que foram criados originalmente na agenda
                int Found = Agenda.LstNotasCredito.RemoveAll(x => x.LinhaGuid == DocGuid && String.IsNullOrEmpty(x.IdDoc));
                if (Found > 0)
                    Save(Agenda);
                throw new Exception("Não foi possivel criar a nota de crédito referente ao documento " + DocumentoInserir.Doc.GetNomeDoc() + ". Motivo: " + Response.Message);
            }

            // On success the entry created above is filled with the returned date, Id, type,
            // series, number and total.
            Agenda.SetDetalhesNota(ref Detalhe, DadosRetornoEncomenda.DataDoc, DadosRetornoEncomenda.IDdoc, DadosDocumento.TipoDocumento, DadosRetornoEncomenda.Serie, DadosRetornoEncomenda.Numero, DadosRetornoEncomenda.TotalDocumento, DadosClientes.Nif);

            foreach (var Li in LAgd)
            {
                var Tp = DadosRetornoEncomenda.TipoDocumento;
                Li.IdDocNC = DadosRetornoEncomenda.IDdoc;
                // DescrNC joins type, series and number: type T, series S and number 5 give "T
                // S/5".
                Li.DescrNC = Tp + " " + DadosRetornoEncomenda.Serie + "/" + DadosRetornoEncomenda.Numero;
            }

            DadosRetornoEncomenda.DocGuid = DocGuid; //Enviar o guid para depois poder gravar nas agendas
            Save(Agenda);


            LogsService Ls = new Logs.LogsService();
            // The log is written after the save; if logging throws, the exception reaches the
            // caller with the agenda already updated.
            Ls.GravaLogDocumento(DadosRetornoEncomenda, IDUtilizador, FromMenu, utilizador);

            return DadosRetornoEncomenda;
        }

        /// <summary>
        /// Cria notas de crédito de faturas documentos que mostram o valor do IVA
        /// </summary>
        public List<RelatorioProcessamentoDocs> CriaNotasCredito_FaturasDocumentosSemIVA(int AnoLetivo, string NIFEscola, DateTime DataDoc, DateTime DataVencimento, string Serie, string IDUtilizador, string FromMenu, AcessoServico DadosAcesso, bool SetorPublico, bool IsNIFGalnozo, string utilizador)
        {
            // For each VAT-free document found by GetDocumentosSemIVA_Errados, issues a credit
            // note and then a new document for the same client, adding one report entry per
            // outcome.
            List<RelatorioProcessamentoDocs> RelatorioDocs = new List<RelatorioProcessamentoDocs>();

            List<AgendaDocumento> LstDocs = GetDocumentosSemIVA_Errados(AnoLetivo, NIFEscola);
            List<int> LstIdsAgendas = (((from x in LstDocs select x.IdAgenda).Distinct()).ToList());

            FaturacaoService SeviceFat = new FaturacaoService();
            var StartDate = new DateTime(2000, 01, 01);
            var EndDate = new DateTime(DateTime.Today.Year, 12, 31);
            // Document lines, responsibles and articles are loaded once for the whole run rather
            // than per document.
            var DcDocsLinhas = SeviceFat.GetDcIdDocLinhasDocumento(StartDate, EndDate, CnnStr);

            //Obtem a lista de responsáveis/contribuintes
            ResponsaveisFinanceiros SerRespF = new ResponsaveisFinanceiros(CnnStr);
            Dictionary<int, Responsavel> Responsaveis = SerRespF.GetDc();

            //Obtem os artigos
            ArtigosServicos ServiceArtigos = new ArtigosServicos(CnnStr);
            var DcArtigos = ServiceArtigos.GetDcArtigos(false);


            foreach (int IdAgenda in LstIdsAgendas)
            {
                // Each agenda is loaded once and the same object is used for all its documents, so
                // changes made for one document are seen by the next.
                var Agenda = Get(IdAgenda);

                var LstDocsAux = LstDocs.FindAll(x => x.IdAgenda == IdAgenda);
                foreach (var Doc in LstDocsAux)
                {
                    DateTime Data = DateTime.Now;

                    List<LinhaPendentes> LstLinhas = new List<LinhaPendentes>();
                    // A document with no known lines gets an empty list, which CriaNotaCredito
                    // refuses with an exception that becomes a failed report entry.
                    if (DcDocsLinhas.ContainsKey(Doc.Doc.Iddoc))
                        LstLinhas = DcDocsLinhas[Doc.Doc.Iddoc];

                    DocLinhaDocumento DocLinhaDocumento = new DocLinhaDocumento(Doc.Doc, LstLinhas);



                    bool Sucess = false;
                    // Failures are caught per document so the run goes on with the next one.
                    try
                    {

                        string Obs = "";
                        Documento DadosRetornoEncomenda = CriaNotaCredito(Agenda, DataDoc, Serie, Obs, DocLinhaDocumento, IDUtilizador, FromMenu, utilizador);
                        string MsgRetorno = "Nota de crédito criada com sucesso. Doc." + DadosRetornoEncomenda.TipoDocumento + " " + DadosRetornoEncomenda.Serie + "/" + DadosRetornoEncomenda.Numero + " , referente ao documento " + Doc.Doc.GetNomeDoc();
                        RelatorioDocs.Add(new RelatorioProcessamentoDocs(Agenda.Id, Data, DadosRetornoEncomenda.DocGuid, DataDoc, DadosRetornoEncomenda.IDdoc, DadosRetornoEncomenda.TipoDocumento, Serie, DadosRetornoEncomenda.Numero, MsgRetorno, DocLinhaDocumento.Doc.NomeEnt, DocLinhaDocumento.Doc.NIF, true, IDUtilizador, DadosRetornoEncomenda.TotalDocumento));
                        Sucess = true;
                    }
                    catch (Exception Error)
                    {
                        RelatorioDocs.Add(new RelatorioProcessamentoDocs(Agenda.Id, Data, "", DataDoc, "", "", Serie, 0, Error.Message, DocLinhaDocumento.Doc.NomeEnt, DocLinhaDocumento.Doc.NIF, false, IDUtilizador, 0));
                    }

                    // The new document is built only after its credit note was created.
                    if (Sucess)
                    {
                        //Criar as linhas de agenda para as criar na nova fatura
                        var LstLinhasAgenda = Agenda.CopiaLinhasAgendaDocumento(Doc.Doc, CnnStr);

                        // The copied lines are added to the agenda before the document is
                        // generated from them.
                        Agenda.LinhasAgenda.AddRange(LstLinhasAgenda);

                        DadosCliente Cli_ = new DadosCliente();
                        Cli_.Nif = Doc.Doc.NIF; //Estes campos são diferentes , por isso é necessário atribuir ao utilizador e não estão de acordo com o nome do campo
                        Cli_.Nome = Doc.Doc.NomeEnt;//Estes campos são diferentes , por isso é necessário atribuir ao utilizador e não estão de acordo com o nome do campo


                        // Builds the document from just the copied lines, keeping the original
                        // document's type; only the first document returned is created.
                        var LstDocumentos = SeviceFat.GeraListaDocumentosAgendaAgrupado(IdAgenda, AnoLetivo, Cli_, Doc.Doc.TipoDoc, DataDoc, DataVencimento, DcArtigos, Responsaveis, LstLinhasAgenda, SetorPublico, CnnStr, IsNIFGalnozo);
                        if (LstDocumentos.Count == 0)
                        {
                            RelatorioDocs.Add(new RelatorioProcessamentoDocs(Agenda.Id, Data, "", DataDoc, "", "", "", 0, "Não foi possivel criar o documento de correção relativo ao Doc. " + Doc.Doc.GetNomeDoc(), Doc.Doc.NomeEnt, Doc.Doc.NIF, false, IDUtilizador, 0));
                        }
                        else
                        {
                            // The agenda with the new lines is saved before CriaDocumento, which
                            // saves it again once the web service answers.
                            Save(Agenda);

                            Documento Doc_ = LstDocumentos[0];
                            Doc_.Cliente = Cli_;

                            try
                            {
                                var Response_ = CriaDocumento(Agenda, Doc_, IDUtilizador, FromMenu, DadosAcesso, utilizador);
                                var DadosDocuemntoCriado = Response_.Dados;
                                RelatorioDocs.Add(new RelatorioProcessamentoDocs(Agenda.Id, Data, Doc_.DocGuid, DadosDocuemntoCriado.DataDoc, DadosDocuemntoCriado.IDdoc, Doc_.TipoDocumento, Doc_.Serie, DadosDocuemntoCriado.Numero, Response_.Message, Doc_.Cliente.Nome, Doc_.Cliente.Nif, true, IDUtilizador, DadosDocuemntoCriado.TotalDocumento));
                            }
                            catch (Exception Error)
                            {
                                RelatorioDocs.Add(new RelatorioProcessamentoDocs(Agenda.Id, Data, Doc_.DocGuid, Doc_.DataDoc, "", Doc_.TipoDocumento, Doc_.Serie, Doc_.Numero, Error.Message, Doc_.Cliente.Nome, Doc_.Cliente.Nif, false, IDUtilizador, 0));
                            }
                        }
                    }
                }
            }


            return RelatorioDocs;
        }

        public APIResponse<Documento> CriaDocumento(AgendaPagamento Agenda, Documento DadosDoc, string IDUtilizador, string FromMenu, AcessoServico DadosAcesso, string utilizador)
        {
            // These type descriptions decide below which agenda fields receive the returned
            // document data.
            string DescrFatura = Utils.GetEnumDescription(TipoDocumento.Fatura);
            string DescrFatRecibo = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);
            string DescrNCredito = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            string DescrPagamento = Utils.GetEnumDescription(TipoDocumento.FaturaProForma);
            string DescrAutoLiq = Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao);

            FaturacaoService SerFaturas = new FaturacaoService();
            //Tem de ser em lista pois atribui os guids de todas as linhas e grava a Agenda para depois quando criar o documento enviar os guids das linhas
            List<Documento> LstDadosDoc = new List<Documento>();
            LstDadosDoc.Add(DadosDoc);
            SerFaturas.AtribuirGuidsDocumentosLinhaAgenda(LstDadosDoc);
            Save(Agenda);

            WsFaturacaoDocumentosV2 Ws = new WsFaturacaoDocumentosV2(DadosAcesso);
            APIResponse<Documento> Response = Ws.CriaDocumento(DadosDoc, CnnStr, utilizador);

            // A response without data becomes an exception with the service's message;
            // CriaDocumentos and CriaNotasCredito_FaturasDocumentosSemIVA turn it into a failed
            // report entry.
            if (Response.Dados == null)
            {
                throw new Exception(Response.Message);
            }

            Documento DadosRetorno = Response.Dados;
            
            // The branch follows the type the caller asked for, since DadosDoc.TipoDocumento is
            // overwritten with the returned type only afterwards; a credit note changes no agenda
            // line.
            if (DadosDoc.TipoDocumento == DescrFatura)
            {
                foreach (var Li in DadosDoc.LinhasDoc)
                {
                    // Each document line points back to its agenda line through RefLinhaAgenda,
                    // which receives the returned Id, type, series, year, number, dates, total and
                    // client NIF.
                    Li.RefLinhaAgenda.SetDadosFatura(DadosRetorno.IDdoc, DadosRetorno.TipoDocumento, DadosRetorno.Serie, DadosRetorno.Exercicio, DadosRetorno.Numero,
                        DadosRetorno.DataDoc, DadosRetorno.DataGravacao, DadosRetorno.TotalDocumento, DadosRetorno.Cliente.Nif, DadosRetorno.Cliente.Nif,
                        DadosRetorno.DataVencimento, DadosRetorno.Anulado);

                    Li.RefLinhaAgenda.DocGerado.NomeCliente = DadosRetorno.Cliente.Nome;
                    Li.RefLinhaAgenda.DocGerado.ModoPag = DadosDoc.ModoPag;

                    Li.RefLinhaAgenda.ControiNomeFatura(DadosRetorno.TipoDocumento, DadosRetorno.Serie, DadosRetorno.Numero);
                }
            }
            else if (DadosDoc.TipoDocumento == DescrNCredito)
            {

            }
            else if (DadosDoc.TipoDocumento == DescrPagamento)
            {
                // A pro-forma only records its Id on the lines and clears their payment mode; the
                // lines get no invoice data.
                foreach (var Li in DadosDoc.LinhasDoc)
                {
                    Li.RefLinhaAgenda.IdDocProForma = DadosRetorno.IDdoc;
                    Li.RefLinhaAgenda.DocGerado.ModoPag = "";
                }
            }
            else if (DadosDoc.TipoDocumento == DescrFatRecibo)//Faturas que tem recibos foram realizados atravez de plataformas de terceiros e já estão pagos na totalidade
            {
                foreach (var Li in DadosDoc.LinhasDoc)
                {
                    Li.RefLinhaAgenda.SetDadosFatura(DadosRetorno.IDdoc, DadosRetorno.TipoDocumento, DadosRetorno.Serie, DadosRetorno.Exercicio, DadosRetorno.Numero,
                        DadosRetorno.DataDoc, DadosRetorno.DataGravacao, DadosRetorno.TotalDocumento, DadosRetorno.Cliente.Nif, DadosRetorno.Cliente.Nif,
                        DadosRetorno.DataVencimento, DadosRetorno.Anulado);

                    Li.RefLinhaAgenda.DocGerado.NomeCliente = DadosRetorno.Cliente.Nome;
                    Li.RefLinhaAgenda.DocGerado.ModoPag = DadosDoc.ModoPag;

                    Li.RefLinhaAgenda.ControiNomeFatura(DadosRetorno.TipoDocumento, DadosRetorno.Serie, DadosRetorno.Numero);

                    #region Criar recibo com o documento de liquidação
                    // When the service returns no settlement document, one is built from the
                    // document's date and total with the AutoLiquidacao type, so every line of the
                    // document still gets a receipt.
                    DocumentoLiquidacao DocLiq = DadosRetorno.DocLiquidacao;
                    if (DocLiq == null)
                    {
                        DocLiq = new DocumentoLiquidacao();
                        DocLiq.DataDoc = DadosRetorno.DataDoc;
                        DocLiq.TotalDocumento = DadosRetorno.TotalDocumento;
                        DocLiq.TipoDocumento = DescrAutoLiq;
                    }
                    if (Li.RefLinhaAgenda.Recibos == null)
                        Li.RefLinhaAgenda.Recibos = new List<Recibos>();
                    // The receipt name joins type, series and number the same way, as in "T S/5".
                    Li.RefLinhaAgenda.Recibos.Add(new Recibos(DocLiq.IDdoc, DocLiq.TipoDocumento + " " + DocLiq.Serie + "/" + DocLiq.Numero, DocLiq.TotalDocumento,
                                                        DocLiq.DataDoc, DocLiq.TipoDocumento, DocLiq.Serie, DocLiq.Numero));
                    #endregion
                }
            }

            // The returned identity is copied onto DadosDoc so the log and the callers see the
            // created document's number.
            DadosDoc.IDdoc = DadosRetorno.IDdoc;
            DadosDoc.Serie = DadosRetorno.Serie;
            DadosDoc.TipoDocumento = DadosRetorno.TipoDocumento;
            DadosDoc.Numero = DadosRetorno.Numero;

            Save(Agenda);

            LogsService Ls = new Logs.LogsService();
            Ls.GravaLogDocumento(DadosDoc, IDUtilizador, FromMenu, utilizador);

            return Response;
        }

        /// <summary>
        /// Cria os documentos indicados e retorna o relatório do processamento de cada um
        /// </summary>
        public List<RelatorioProcessamentoDocs> CriaDocumentos(AgendaPagamento Agenda, List<Documento> LstDadosDoc, string IDUtilizador, string FromMenu, AcessoServico DadosAcesso, string utilizador)
        {
            List<RelatorioProcessamentoDocs> RelatorioDocs = new List<RelatorioProcessamentoDocs>();

            // Each document is created on its own; an exception from one becomes a failed report
            // entry and the loop continues.
            foreach (var DadosDoc in LstDadosDoc)
            {
                // Data is the processing time stamped on the report entry, not the document date.
                DateTime Data = DateTime.Now;
                try
                {
                    var Response_ = CriaDocumento(Agenda, DadosDoc, IDUtilizador, FromMenu, DadosAcesso, utilizador);
                    var DadosDocumentoCriado = Response_.Dados;
                    RelatorioDocs.Add(new RelatorioProcessamentoDocs(Agenda.Id, Data, DadosDoc.DocGuid, DadosDocumentoCriado.DataDoc, DadosDocumentoCriado.IDdoc, DadosDoc.TipoDocumento, DadosDoc.Serie, DadosDocumentoCriado.Numero, Response_.Message, DadosDoc.Cliente.Nome, DadosDoc.Cliente.Nif, true, IDUtilizador, DadosDocumentoCriado.TotalDocumento));
                }
                catch (Exception Error)
                {
                    RelatorioDocs.Add(new RelatorioProcessamentoDocs(Agenda.Id, Data, DadosDoc.DocGuid, DadosDoc.DataDoc, "", DadosDoc.TipoDocumento, DadosDoc.Serie, DadosDoc.Numero, Error.Message, DadosDoc.Cliente.Nome, DadosDoc.Cliente.Nif, false, IDUtilizador, 0));
                }
            }

            return RelatorioDocs;
        }

        /// <summary>
        /// Adiciona ao dicionário as agendas que ainda não existem nele e retorna essas agendas
        /// </summary>
        private List<AgendaPagamento> AddAgendasNaoInseridasDicionario(ref Dictionary<int, int> DcId, List<AgendaPagamento> L)
        {
            // Adds each agenda not yet in DcId with value 0 and returns just those; an Id repeated
            // inside L is returned once.
            List<AgendaPagamento> LstNovas = new List<AgendaPagamento>();
            foreach (var Ag in L)
            {
                if (!DcId.ContainsKey(Ag.Id))
                {
                    DcId.Add(Ag.Id, 0);
                    LstNovas.Add(Ag);
                }
            }
            return LstNovas;
        }

        #endregion
        #region Notas de Crédito

        public List<Documento> GetDocumentosNC(DateTime DataInicio, DateTime DataFim)
        {
            // Each agenda returned by GetAgendasNotasCreditoEntreDatas contributes all of its
            // credit notes, whatever their date.
            List<Documento> L = new List<Documento>();
            List<AgendaPagamento> Lstmp = GetAgendasNotasCreditoEntreDatas(DataInicio, DataFim);
            foreach (var Ag in Lstmp)
            {
                L.AddRange(Ag.GetDocumentosNC(CnnStr));
            }
            // As with debit notes, the documents are filtered again by date, both ends included.
            return L.FindAll(x => x.DataDoc >= DataInicio && x.DataDoc <= DataFim);
        }

        #endregion

        #region Notas de Debito

        /// <summary>
        /// Each agenda returned by GetAgendasNotasDebitoEntreDatas contributes all of its debit
        /// notes, which is why the date filter below is needed.
        /// </summary>
        public List<Documento> GetDocumentosND(DateTime DataInicio, DateTime DataFim)
        {
            List<Documento> L = new List<Documento>();
            List<AgendaPagamento> Lstmp = GetAgendasNotasDebitoEntreDatas(DataInicio, DataFim);
            foreach (var Ag in Lstmp)
            {
                L.AddRange(Ag.GetDocumentosND(CnnStr));
            }
            // Both bounds compare full DateTime values, so a DataFim at midnight drops documents
            // later that same day when DataDoc carries a time.
            return L.FindAll(x => x.DataDoc >= DataInicio && x.DataDoc <= DataFim);
        }

        #endregion

        #region Notas de Lançamento

        public List<Documento> GetNotasLancamento(DateTime DataInicio, DateTime DataFim)
        {
            List<Documento> L = new List<Documento>();
            // Pending documents come from the agendas GetAgendasPendentesEntreDatas selects, each
            // agenda adding all of them before the date filter.
            List<AgendaPagamento> Lstmp = GetAgendasPendentesEntreDatas(DataInicio, DataFim);
            foreach (var Ag in Lstmp)
            {
                L.AddRange(Ag.GetNotasLancamento(CnnStr));
            }
            return L.FindAll(x => x.DataDoc >= DataInicio && x.DataDoc <= DataFim);
        }

        #endregion

        #region Documentos de venda

        /// <summary>
        /// Sales documents of the agendas GetAgendasDocumentosVendaEntreDatas selects, kept when
        /// their document date lies between the bounds, both included.
        /// </summary>
        public List<Documento> GetDocumentosVenda(DateTime DataInicio, DateTime DataFim)
        {
            List<Documento> L = new List<Documento>();
            List<AgendaPagamento> Lstmp = GetAgendasDocumentosVendaEntreDatas(DataInicio, DataFim);
            foreach (var Ag in Lstmp)
            {
                L.AddRange(Ag.GetDocumentosVenda(CnnStr));
            }
            return L.FindAll(x => x.DataDoc >= DataInicio && x.DataDoc <= DataFim);
        }

        #endregion

        #region Recibos

        /// <summary>
        /// Receipts are kept by their own DataDoc, both bounds included, after gathering all
        /// receipts of the agendas GetAgendasRecibosEntreDatas selects.
        /// </summary>
        public List<Recibos> GetRecibos(DateTime DataInicio, DateTime DataFim)
        {
            List<Recibos> L = new List<Recibos>();
            List<AgendaPagamento> Lstmp = GetAgendasRecibosEntreDatas(DataInicio, DataFim);
            foreach (var Ag in Lstmp)
            {
                L.AddRange(Ag.GetRecibos(CnnStr));
            }
            return L.FindAll(x => x.DataDoc >= DataInicio && x.DataDoc <= DataFim);
        }

        #endregion
    }
}
