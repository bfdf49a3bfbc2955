/*
 * Builds Multibanco references locally with ERVMZHelper, with no remote call. Each reference is
 * built from the entity, the document year joined to a code left-padded to four digits, the month
 * and the amount as digits. For year 2024 and code "37" the second part is "20240037". The
 * configuration is loaded once into _conf, and the constructor never leaves it null.
 * CriaReferencias calls CriarReferencia for each document with the document's Entidade as the
 * code, and CriarReferencia calls SaveReferencia, which stores the record with Servico 2 and no
 * fine.
 */
using Faturacao.DBASE;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices.Domain;
using System;
using System.Collections.Generic;
using System.Linq;



namespace Faturacao.ExternalServices.Multibanco
{
    public class IFThenpayAPIserviceMZ : IReferenciasMultibanco
    {

        private IFTHENPAYConfigMZ _conf;

        public IFThenpayAPIserviceMZ()
        {
            ConfigMultibancoService _cms = new ConfigMultibancoService();
            // If nothing is stored, an empty IFTHENPAYConfigMZ is used, so ConfiguracaoValida
            // returns false and GetEntidade falls back to its fixed value.
            _conf = _cms.GetConfiguracao<IFTHENPAYConfigMZ>();
            if (_conf == null)
            {
                _conf = new IFTHENPAYConfigMZ();
            }
        }

        public string GetServiceName()
        {
            return "IFThenPay MZ";
        }

        /// <summary>
        /// Funcao que permite criar uma referencia multibanco para o ifthenpay
        /// </summary>
        /// <param name="dataDoc">data do documento</param>
        /// <param name="idDoc">id do documento</param>
        /// <param name="serieDoc">serie do documento</param>
        /// <param name="valorDoc">valor do documento</param>
        /// <param name="numeroDoc">numero do documento</param>
        /// <param name="tipoDoc">tipo do documento</param>
        /// <param name="utilizadorLog">utilizador que estah no login</param>
        /// <returns></returns>  
        public APIResponse<string> CriarReferencia(DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string tipoDoc, string utilizadorLog, decimal? valorPagar, string processo)
        {
            // Every failure below, such as a null processo at PadLeft or a failed save, is caught
            // and returned as Success false with the exception message and HTTP status OK.
            try
            {
                // Mes

                int mes = dataDoc.Month;

                // Entidade

                string entidade = _conf.Entidade;
                // With no configured entity, GetEntidade supplies its fixed fallback.
                if (string.IsNullOrEmpty(entidade))
                    entidade = GetEntidade();

                // Valor

                decimal valor = (decimal)valorDoc;
                // When valorPagar is given it replaces the document amount, both inside the
                // reference and in the saved record.
                if (valorPagar != null)
                    valor = valorPagar.Value;
                // Two decimals, then both separators stripped so the amount becomes digits only,
                // e.g. 12.5 becomes "1250".
                string valorStr = valor.ToString("0.00").Replace(",", "").Replace(".", "");

                // Referencia

                string referenciaGerada = ERVMZHelper.ReferenciaMB(entidade, dataDoc.Year + processo.PadLeft(4, '0'), mes.ToString(), valorStr);

                // Save

                SaveReferencia(referenciaGerada, "", dataDoc, idDoc, serieDoc, (double)valor, numeroDoc, entidade, utilizadorLog);
                
                // The returned reference is the unspaced one from ERVMZHelper; only the stored
                // copy is grouped when it has 9 characters.
                return new APIResponse<string>(referenciaGerada, true, "", "", System.Net.HttpStatusCode.OK);



            }
            catch(Exception e)
            {
                return new APIResponse<string>("", false, e.Message, "", System.Net.HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Saves a ReferenciaGeradaDocFat with the amount as given, no fine, Servico 2 and the
        /// given idExterno. It returns the record with the ID from the save. ModifiedOn and
        /// ModifiedBy are not set here.
        /// </summary>
        public DBASE.Models.ReferenciaGeradaDocFat SaveReferencia(string referenciaGerada, string idExterno, DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string entidade, string utilizadorLog)
        {

            // save

            ReferenciasDocService _refSer = new ReferenciasDocService();

            // Example: "123456789" is stored as "123 456 789". Other lengths are stored unchanged.
            if (referenciaGerada.Length == 9)
            {
                String str1 = new string(referenciaGerada.Take(3).ToArray());
                String str2 = new string((referenciaGerada.Skip(3)).Take(3).ToArray());
                String str3 = new string((referenciaGerada.Skip(6)).Take(3).ToArray());
                referenciaGerada = string.Format("{0} {1} {2}", str1, str2, str3);
            }

            var _ref = new DBASE.Models.ReferenciaGeradaDocFat
            {
                Data = dataDoc,
                IDDoc = idDoc,
                ReferenciaGerada = referenciaGerada,
                ReferenciaGeradaAuxUm = "",
                CreatedOn = DateTime.Now,
                Serie = serieDoc,
                Numero = numeroDoc.ToString(),
                ValorTotalReferenciaGerada = (decimal)valorDoc,
                ValorTotalReferenciaGeradaAuxDois = 0,
                ValorTotalReferenciaGeradaAuxUm = 0,
                Deleted = false,
                ReferenciaGeradaAuxDois = "",
                TaxaDeCambio = 0,
                Servico = 2,
                IdExterno = idExterno,
                Entidade = entidade
            };

            var res = _refSer.Save(_ref, utilizadorLog);

            // The ID comes from the save result, so the returned record points at the stored row.
            _ref.ID = res.ID;

            return _ref;
        }

        public APIResponse<string> CancelaReferenciaIdDoc(string idDoc)
        {
            return new APIResponse<string>("", true, "", "", System.Net.HttpStatusCode.OK);
        }

        public bool ConfiguracaoValida()
        {
            // Subentidade and APIKey are required here even though CriarReferencia reads only
            // Entidade, and it has a fallback when Entidade is empty.
            if (_conf == null || string.IsNullOrEmpty(_conf.Entidade) || string.IsNullOrEmpty(_conf.Subentidade) || string.IsNullOrEmpty(_conf.APIKey))
            {
                return false;
            }
            return true;
        }

        public object GetObjectConfigStruct()
        {
            return new IFTHENPAYConfigMZ();
        }

        /// <summary>
        /// Same progress scheme as IFThenpayAPIservice: range 0..Count+1, one step per document and
        /// a final "Concluido" step. Each document's Entidade is passed as the processo code, and
        /// failures are collected without stopping the loop.
        /// </summary>
        public APIResponse<List<string>> CriaReferencias(List<DocumentosHistorico> lst, string utilizadorLog, InovarMais.Core.Shared.ProgressReporter pBar)
        {
            List<string> retMensagens = new List<string>();

            int total = lst.Count + 1;
            int index = 0;

            pBar.SetMinMaxProgressBar(0, total);
            pBar.ReportProgress(index, "", "Carregar dados...");

            foreach (var doc in lst)
            {
                var resC = CriarReferencia(doc.DataDoc, doc.Iddoc, doc.Serie, doc.ValorTotal, doc.NumDoc, doc.TipoDoc, utilizadorLog, null, doc.Entidade);
                if (!resC.Success)
                    retMensagens.Add(resC.Message);
                index++;
                pBar.ReportProgress(index, "", "Processados " + index + " de " + lst.Count);
            }

            pBar.ReportProgress(total, "", "Concluido");

            return new APIResponse<List<string>>(retMensagens, retMensagens.Count == 0, "", "", System.Net.HttpStatusCode.OK);
        }

        public string GetEntidade()
        {
            // The fixed value is returned when no entity is configured; otherwise the configured
            // entity is returned.
            if (_conf == null || string.IsNullOrEmpty(_conf.Entidade))
                return "19001";
            return _conf.Entidade;
        }

        public APIResponse<GenericMBConfig> CriarReferenciaMBgenerica(string subEntidade, string entidade, int ano, double valorDoc, int idCandidatura, string utilizadorLog)
        {
            return new APIResponse<GenericMBConfig>(null, false, "Serviço não implementado", "", System.Net.HttpStatusCode.OK);
        }

        public string GetSubEntidade2()
        {
            if (_conf == null)
                return "";
            return "";
        }

        public string GetEntidade2()
        {
            if (_conf == null)
                return "";
            return "";

        }


    }
}
