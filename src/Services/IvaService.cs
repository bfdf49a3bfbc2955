/*
 * Builds VAT lookup tables with ID and Descricao columns, plus a list of exemption reasons, from
 * the VAT codes returned by the billing web service. GetListaTaxaIva fetches the codes using
 * access record 1 of the given connection. The other methods turn a code list into rows, either by
 * deduplicating rates, by describing each code, or by keeping only zero-rate exemptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Faturacao.API.V1;

using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;

namespace Faturacao.Services
{
    public class IvaService
    {
        public IvaService()
        {
        }

        public List<MotivosIsencaoIVA> GetListaMotivosIsencaoIva(List<CodigosIVA> LstTaxasIva)
        {
            List<MotivosIsencaoIVA> ListaCodigoIsencaoIva = new List<MotivosIsencaoIVA>();
            // Only exempt codes with a zero rate and a non-empty reason code are kept. Each one
            // becomes, for example, ID "M07" with text "M07 » " followed by the reason.
            List<CodigosIVA> ListTaxasIVAPorCodigoIsencao = LstTaxasIva.FindAll(x => x.TipoTaxa == "ISE" && x.Taxa == 0 && !string.IsNullOrEmpty(x.CodigoMotivoIsencao));
           
            foreach (var Tx in ListTaxasIVAPorCodigoIsencao) ListaCodigoIsencaoIva.Add(new MotivosIsencaoIVA(Tx.CodigoMotivoIsencao, Tx.CodigoMotivoIsencao + " » " + Tx.MotivoIsencao));

            return ListaCodigoIsencaoIva;
        }

        public DataTable GetDTMotivosIsencaoIva(List<CodigosIVA> LstTaxasIva)
        {
            DataTable DtTaxaIva = new DataTable();

            DtTaxaIva.Columns.Add("ID", typeof(string)); // Código de isenção de iva (Por Ex: M07)
            DtTaxaIva.Columns.Add("Descricao", typeof(string));  //Descrição da razão da isenção de iva

            // Aceitar as alterações
            DtTaxaIva.AcceptChanges();
            // The table starts with a row that has empty ID and description, ahead of every real
            // reason.
            DtTaxaIva.Rows.Add("","");

            var LstMotivosIva = GetListaMotivosIsencaoIva(LstTaxasIva);           

            foreach (var taxa in LstMotivosIva)
            {
                DtTaxaIva.Rows.Add(taxa.ID, taxa.Descricao);
            }
            // Aceitar as alterações
            DtTaxaIva.AcceptChanges();

            return DtTaxaIva;
        }

        public DataTable GetDTTaxasIva(string CnnIdent)
        {
            DataTable DtTaxaIva = new DataTable();

            DtTaxaIva.Columns.Add("ID", typeof(int));
            DtTaxaIva.Columns.Add("Descricao", typeof(string));

            // Aceitar as alterações
            DtTaxaIva.AcceptChanges();

            var LstTaxasIva = GetListaTaxaIva(CnnIdent);
            List<double> ListaTaxasIva = new List<double>();

            foreach (var taxa in LstTaxasIva)
            {
                // Deduplication uses the raw rate, so only the first code seen for each rate adds
                // a row.
                if (!ListaTaxasIva.Contains(taxa.Taxa))
                {
                    double ttxT = taxa.Taxa;
                    // A fractional rate is turned into a whole percentage for the ID, so 0.23
                    // becomes 23 while 23 stays 23. The description keeps the raw rate and the
                    // rate type.
                    if (ttxT > 0 && ttxT < 1) ttxT = Utils.Arredonda((ttxT * 100), 0);

                    DtTaxaIva.Rows.Add(ttxT, taxa.Taxa + " - " + taxa.TipoTaxa);
                    ListaTaxasIva.Add(taxa.Taxa);
                }
            }
            // Aceitar as alterações
            DtTaxaIva.AcceptChanges();

            return DtTaxaIva;
        }

        public DataTable GetDTCodigoTaxasIva(List<CodigosIVA> ListaCodigos)
        {
            DataTable DtTaxaIva = new DataTable();

            DtTaxaIva.Columns.Add("ID", typeof(string));
            DtTaxaIva.Columns.Add("Descricao", typeof(string));

            // Aceitar as alterações
            DtTaxaIva.AcceptChanges();

            foreach (var taxa in ListaCodigos)
            {
                string Motivo = "";
                //Processo para obter o código de isenção. Aplica-se apenas quando o tipo da taxa é ISE ou a taxa está a 0.
                if (taxa.TipoTaxa == "ISE" ||  taxa.Taxa == 0) Motivo = ". Cód. isenção: (" + taxa.CodigoMotivoIsencao + ") - " + taxa.MotivoIsencao;
                // For example, code 1 at 23% gives "1 - 23% " plus the description. Exempt or
                // zero-rate codes also get the reason code and text appended.
                string Desc = taxa.CodIva + " - " + taxa.Taxa + "% " + taxa.Descricao + " " + Motivo;

                DtTaxaIva.Rows.Add(taxa.CodIva, Desc);
            }
            // Aceitar as alterações
            DtTaxaIva.AcceptChanges();

            return DtTaxaIva;
        }

        public List<CodigosIVA> GetListaTaxaIva(string CnnIdent)
        {
            AcessoAoServico ApiAcesso = new AcessoAoServico(CnnIdent);

            // Access settings are always read from record 1 for the given connection.
            AcessoServico DadosAcesso = ApiAcesso.Get(1);
            var InovServico = new WsFaturacaoDocumentosV2(DadosAcesso);
            string Erro = "";

            return InovServico.GetCodigosIVA(ref Erro);
        }
    }
}
