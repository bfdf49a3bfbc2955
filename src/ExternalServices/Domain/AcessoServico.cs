/*
 * Holds the school's access settings for the invoicing service and the document types configured
 * for it, and answers which document codes belong to a given kind or module. Each ConfigTipoDoc
 * ties a code to a module, a kind (TipoIdent) and an active flag, and AcessoServico filters its
 * TipoDocs list on those fields to build sets of codes. Inactive types are never returned, so
 * switching a type off removes it from every lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Módulo da faturação a que pertence um tipo de documento
    /// </summary>
    public enum ModuloFaturacao
    {
        Vendas,
        ContaCorrente
    }

    /// <summary>
    /// Um tipo de documento configurado para a escola
    /// </summary>
    public class ConfigTipoDoc
    {
        public string CodTipoDoc { get; set; }
        public string Tipo { get; set; }
        public string Descricao { get; set; }
        public string SeriePorDefeito { get; set; }
        public ModuloFaturacao Modulo { get; set; }
        public TipoDoc TipoIdent { get; set; }
        /// <summary>
        /// "D" débito, "C" crédito
        /// </summary>
        public string Natureza { get; set; }
        public bool Ativo { get; set; }

        public ConfigTipoDoc()
        {
        }

        public ConfigTipoDoc(string codTipoDoc, string tipo, string descricao, string seriePorDefeito,
            ModuloFaturacao modulo, TipoDoc tipoIdent, string natureza, bool ativo)
        {
            CodTipoDoc = codTipoDoc;
            Tipo = tipo;
            Descricao = descricao;
            SeriePorDefeito = seriePorDefeito;
            Modulo = modulo;
            TipoIdent = tipoIdent;
            Natureza = natureza;
            Ativo = ativo;
        }
    }

    /// <summary>
    /// Dados de acesso ao serviço de faturação e configurações da escola (registo 1)
    /// </summary>
    public class AcessoServico
    {
        public int Id { get; set; }
        public string Nif { get; set; }
        public string Secret { get; set; }
        public string WsUrl { get; set; }
        public string EndPoint_Alunos { get; set; }
        public string EmailSMTP { get; set; }
        public string IBANdedicado { get; set; }
        public bool MBWayAtivo { get; set; }
        public string MBwayKey { get; set; }
        public bool UsaReferenciasPreInsc { get; set; }
        public int IdProdPreInsc { get; set; }
        public string TipoDocPreInsc { get; set; }
        public string SeriePreInsc { get; set; }
        public string ModoPagPreInsc { get; set; }
        public bool NaoIncluirObsRespNoDoc { get; set; }
        public bool OcultarTipoFAC_RGC { get; set; }
        public DateTime? UltimaExecucaoPolling { get; set; }
        /// <summary>
        /// Both constructors set this to an empty list, so the lookups work before any type is
        /// loaded; a null assigned through the setter would make them throw.
        /// </summary>
        public List<ConfigTipoDoc> TipoDocs { get; set; }

        public AcessoServico()
        {
            TipoDocs = new List<ConfigTipoDoc>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first so TipoDocs exists; properties not listed
        /// here keep their defaults of false, 0 or null.
        /// </summary>
        public AcessoServico(int id, string nif, string secret, string wsUrl, bool usaReferenciasPreInsc, bool mbWayAtivo) : this()
        {
            Id = id;
            Nif = nif;
            Secret = secret;
            WsUrl = wsUrl;
            UsaReferenciasPreInsc = usaReferenciasPreInsc;
            MBWayAtivo = mbWayAtivo;
        }

        /// <summary>
        /// Códigos dos tipos de documento ativos que são de um dos tipos pedidos
        /// </summary>
        public HashSet<string> GetTiposDocs(List<TipoDoc> tipos)
        {
            // Keeps active entries whose TipoIdent is in tipos and puts their codes in a set, so
            // two entries sharing a code appear once. Example: A (Fatura, active), B (Fatura,
            // inactive) and C (Recibo, active) with tipos {Fatura} give {A}. An empty tipos gives
            // an empty set.
            return new HashSet<string>(TipoDocs.Where(x => x.Ativo && tipos.Contains(x.TipoIdent)).Select(x => x.CodTipoDoc));
        }

        public HashSet<string> GetTiposDocsFaturas() { return GetTiposDocs(new List<TipoDoc> { TipoDoc.Fatura }); }
        public HashSet<string> GetTiposDocsFaturasRecibo() { return GetTiposDocs(new List<TipoDoc> { TipoDoc.FaturaRecibo }); }
        public HashSet<string> GetTiposDocsNotaCredito() { return GetTiposDocs(new List<TipoDoc> { TipoDoc.NotaCredito }); }
        public HashSet<string> GetTiposDocsRecibos() { return GetTiposDocs(new List<TipoDoc> { TipoDoc.Recibo }); }
        public HashSet<string> GetTiposDocInternos() { return GetTiposDocs(new List<TipoDoc> { TipoDoc.DocInterno }); }
        public HashSet<string> GetTiposDocsProformas() { return GetTiposDocs(new List<TipoDoc> { TipoDoc.Proforma }); }

        public HashSet<string> GetTiposDocsVendas()
        {
            // Selects by module instead of kind: every active sales-module type, whatever its
            // TipoIdent.
            return new HashSet<string>(TipoDocs.Where(x => x.Ativo && x.Modulo == ModuloFaturacao.Vendas).Select(x => x.CodTipoDoc));
        }
    }
}
