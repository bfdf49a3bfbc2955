/*
 * Wraps two back ends for families and subfamilies. Reads come only from APIFamilias. Each save or
 * delete first goes to the WsFamiliasService web service and is repeated through APIFamilias only
 * when that call returns blank error text. The constructor builds both from the connection
 * identifier and uses access record 1 to configure the web service. The DataTable builders turn
 * the read lists into two-column ID/Descricao tables whose first row is blank.
 */
using Faturacao.API.V2;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Familias;
using System;
using System.Collections.Generic;
using System.Data;

namespace Faturacao.Services
{
    public class FamiliasService
    {
        private AcessoServico DadosAcesso;
        API.V1.AcessoAoServico ApiAcesso;
        private APIFamilias apifamilias;
        private WsFamiliasService Servico;
        private string CnnIdent { get; set; }
        
        public FamiliasService(string cnnIdent) 
        {
            CnnIdent = cnnIdent;
            ApiAcesso = new API.V1.AcessoAoServico(CnnIdent);
            // The access record with key 1 goes to the web service as it is, and a null result is
            // not replaced here.
            DadosAcesso = ApiAcesso.Get(1);
            apifamilias = new APIFamilias(CnnIdent);
            Servico = new WsFamiliasService(DadosAcesso);
        }
        public List<ExternalServices.Domain.Familias> GetFamilias() 
        {
            return apifamilias.GetFamilias();
        }
        public string GravaFamilia(ExternalServices.Domain.Familias familia)
        {
            string errors = "";
            // The web service call runs first, and its out string is the only success signal: any
            // non-blank text skips the local save and is returned to the caller.
            Servico.SaveFamilias(familia, out errors);
            if (String.IsNullOrWhiteSpace(errors))
                familia = apifamilias.SaveFamilia(familia);
            return errors;
        }
        public List<ExternalServices.Domain.SubFamilias> GetSubFamilias() 
        {
            return apifamilias.GetSubFamilias();
        }
        public List<ExternalServices.Domain.SubFamilias> GetSubFamilias(string familia)
        {
           return apifamilias.GetSubFamilias(familia);
        }
        public string GravaSubFamilia(ExternalServices.Domain.SubFamilias subFamilia) 
        {
            string errors = "";
            Servico.SaveSubFamilias(subFamilia, out errors);
            if (String.IsNullOrWhiteSpace(errors))
                subFamilia = apifamilias.SaveSubFamilia(subFamilia);
            return errors;
        }
        public string ApagarSubFamilia(ExternalServices.Domain.SubFamilias subFamilia)
        {
            string errors = "";
            // Deletion follows the same order: the web service call first, then the local delete
            // only when no error text came back.
            Servico.ApagarSubFamilias(subFamilia, out errors);
            if (String.IsNullOrWhiteSpace(errors))
                apifamilias.ApagaSubFamilia(subFamilia);
            return errors;

        }
        public string ApagarFamilia(ExternalServices.Domain.Familias familia)
        {
            string errors = "";
            Servico.ApagarFamilias(familia, out errors);
            if (String.IsNullOrWhiteSpace(errors))
                apifamilias.ApagaFamilia(familia);
            return errors;
        }
        /// <summary>
        /// The table always has columns ID and Descricao as strings, whatever GetFamilias returns.
        /// </summary>
        public DataTable GetDTFamilia() 
        {
            var res = new DataTable();
            res.Columns.Add("ID",typeof(string));
            res.Columns.Add("Descricao",typeof(string));
            // AcceptChanges marks the rows added so far as Unchanged, so the returned table
            // reports no pending changes.
            res.AcceptChanges();
            // The blank row is added before the data, so row 0 always has an empty ID and
            // Descricao, even when there are no families.
            res.Rows.Add("","");
            
            foreach (var fam in GetFamilias())
            {
                res.Rows.Add(fam.Familia, fam.Descricao);
            }
            res.AcceptChanges();
            return res;
        
        }
        public DataTable GetDTSubFamilias(string familia)
        {
            var res = new DataTable();
            res.Columns.Add("ID", typeof(string));
            res.Columns.Add("Descricao", typeof(string));
            res.AcceptChanges();
            res.Rows.Add("", "");

            // Only the subfamilies of the given family code are listed, through the overload that
            // takes a string.
            foreach (var fam in GetSubFamilias(familia))
            {
                res.Rows.Add(fam.SubFamilia, fam.Descricao);
            }
            res.AcceptChanges();
            return res;

        }
    }
}
