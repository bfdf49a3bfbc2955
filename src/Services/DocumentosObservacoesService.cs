/*
 * Reads and appends free-text observations attached to a document, keyed by document id, through a
 * V1 API client. AtualizaObservacoes reads the current record and appends the new text on a new
 * line, unless that text is already there. It then saves through SaveObservacao. A missing record
 * is created holding just the new text.
 */
using System;
using System.Linq;
using Faturacao.Classes;
using Faturacao.ExternalServices.Domain;
using Faturacao.API.V1;


namespace Faturacao.Services
{
    public class DocumentosObservacoesService
    {
        Faturacao.API.V1.APIDocumentoObservacoes APIDocsObs;
        Faturacao.API.V1.AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;
        string CnnIdent;

        public DocumentosObservacoesService(string cnnIdent)
        {
            CnnIdent = cnnIdent;

            APIDocsObs = new APIDocumentoObservacoes(CnnIdent);

            ApiAcesso = new AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            if (DadosAcesso.WsUrl == null)
                DadosAcesso.WsUrl = "";
        }


        public DocumentoObservacoes GetObservacoes(string IdDoc)
        {
            DocumentoObservacoes obs = APIDocsObs.Get(IdDoc);
            // When nothing is stored, an unsaved placeholder carrying the requested id is
            // returned.
            if (obs == null)
                return new DocumentoObservacoes() { IdDoc = IdDoc};
            else
                return obs;
        }

        public void AtualizaObservacoes(string IdDoc, string Observ)
        {
            DocumentoObservacoes obs = APIDocsObs.Get(IdDoc);
            if (obs == null)
                obs = new DocumentoObservacoes() { IdDoc = IdDoc, Observacao = Observ };
            else
            {
                // This is a substring check: text already present anywhere in the stored
                // observation is not added again. E.g. "Pago" is skipped when "Pago em numerário"
                // is stored.
                if (obs.Observacao.Contains(Observ))
                    return ;
                obs.Observacao = obs.Observacao + Environment.NewLine + Observ;
            }
            SaveObservacao(obs);
        }

        public DocumentoObservacoes SaveObservacao(DocumentoObservacoes obsDoc)
        {
            return APIDocsObs.Save(obsDoc);             
        }

    

    }
}
