-- The program's schema: every table that the code reads or writes, in dbo. Applied to a database the
-- first time the program opens it, so each statement leaves an existing table as it is.

-- Document store: one table per document type, with its id and its JSON.
CREATE TABLE IF NOT EXISTS dbo.AcessoServico (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.IFTHENPAYConfig (Id INTEGER PRIMARY KEY, Json TEXT);

-- School management tables that the billing reads.
CREATE TABLE IF NOT EXISTS dbo.AtividadeExtra (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT COLLATE NOCASE,
    AnoLetivo INTEGER,
    tipo INTEGER
);

-- Local copies of the billing documents.
CREATE TABLE IF NOT EXISTS dbo.FATURACAO_DocumentoDeVenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    ExternalIDdoc TEXT COLLATE NOCASE,
    ValorTotal REAL,
    TipoDoc TEXT COLLATE NOCASE,
    TipoDocExternal TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    Numero INTEGER,
    NIFEntidade TEXT COLLATE NOCASE,
    DataDocumento TEXT,
    DataVencimento TEXT,
    LinhaGuid TEXT COLLATE NOCASE,
    Anulado INTEGER,
    IdAgenda INTEGER,
    NomeEntidade TEXT COLLATE NOCASE,
    CodEntidade TEXT COLLATE NOCASE,
    ModoPag TEXT COLLATE NOCASE,
    CondPag TEXT COLLATE NOCASE,
    CAE TEXT COLLATE NOCASE,
    CreatedOnExternal TEXT,
    ModifiedOnExternal TEXT
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_DocumentoPendenteCC (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    ExternalIDdoc TEXT COLLATE NOCASE,
    ValorTotal REAL,
    TipoDoc TEXT COLLATE NOCASE,
    TipoDocExternal TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    Numero INTEGER,
    NIFEntidade TEXT COLLATE NOCASE,
    DataDocumento TEXT,
    DataVencimento TEXT,
    LinhaGuid TEXT COLLATE NOCASE,
    Anulado INTEGER,
    IdAgenda INTEGER,
    NomeEntidade TEXT COLLATE NOCASE,
    CodEntidade TEXT COLLATE NOCASE,
    ModoPag TEXT COLLATE NOCASE,
    CondPag TEXT COLLATE NOCASE,
    CAE TEXT COLLATE NOCASE,
    CreatedOnExternal TEXT,
    ModifiedOnExternal TEXT
);

-- Local stores: agendas, documents, settings and the users tables.

-- Billing web service data kept locally.

-- Multibanco and MB WAY.

-- SEPA direct debit.
CREATE TABLE IF NOT EXISTS dbo.Mandatos (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.DadosCredor (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.RemessaBancaria (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.FicheiroSEPA (Id INTEGER PRIMARY KEY, Json TEXT);

-- Tables of the models (OrmLite), by their [Alias].
CREATE TABLE IF NOT EXISTS dbo.FATURACAO_AtividadePlanoAgenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    FkAtividade INTEGER,
    FkPlano INTEGER,
    FkAluno INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ConfProdutoCiclo (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdProduto INTEGER,
    IdNivel INTEGER,
    ValorMaximo REAL,
    TipoRefeicaoID INTEGER DEFAULT 0,
    ComMulta INTEGER DEFAULT 0,
    ValorMulta REAL DEFAULT 0,
    EscalaoID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ConfigAtividadePlano (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    FkAtividade INTEGER,
    FkPlano INTEGER,
    AnoLetivo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_DocumentoDeLiquidacao (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    ExternalIDRecibo TEXT COLLATE NOCASE,
    NomeCliente TEXT COLLATE NOCASE,
    CodEntidade TEXT COLLATE NOCASE,
    NIF TEXT COLLATE NOCASE,
    DataDoc TEXT,
    TipoDoc TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    NumDoc INTEGER,
    Valor REAL,
    ModoPag TEXT COLLATE NOCASE,
    Obs TEXT COLLATE NOCASE,
    CreatedOnExternal TEXT,
    ModifiedOnExternal TEXT,
    TipoDocExternal TEXT COLLATE NOCASE,
    IdAgenda INTEGER,
    IdEstornoGerado TEXT COLLATE NOCASE DEFAULT '',
    Estorno INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LogAtividadePlanoAgenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    FkAtividade INTEGER,
    FkPlano INTEGER,
    FkAluno INTEGER,
    Descricao TEXT COLLATE NOCASE,
    Tipo INTEGER,
    Erro INTEGER,
    NomeAluno TEXT COLLATE NOCASE,
    NumProcesso TEXT COLLATE NOCASE,
    DataAplicacao TEXT,
    AnoLetivo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.LogFat (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ClassName TEXT COLLATE NOCASE,
    IDUtilizador TEXT COLLATE NOCASE,
    Data TEXT,
    ActionDetailsDescription TEXT COLLATE NOCASE,
    DataMember TEXT COLLATE NOCASE,
    FromMenu TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ConfigMultibanco (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    JsonModel TEXT COLLATE NOCASE,
    Classname TEXT COLLATE NOCASE,
    Servicename TEXT COLLATE NOCASE,
    Ativo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LogPagamentoMB (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Referencia TEXT COLLATE NOCASE,
    DtHrPagamento TEXT,
    Valor TEXT COLLATE NOCASE,
    Erro TEXT COLLATE NOCASE,
    IDdoc TEXT COLLATE NOCASE,
    DescricaoDoc TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ReferenciaMBCandidatura (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Ano INTEGER,
    Numero INTEGER,
    Entidade TEXT COLLATE NOCASE,
    SubEntidade TEXT COLLATE NOCASE,
    Referencia TEXT COLLATE NOCASE,
    UtilizadorLog TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdCandidatura INTEGER,
    IdDocumento TEXT COLLATE NOCASE,
    Valor REAL,
    DataPagamento TEXT
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_PlanoAtividadesRepeticoes (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    NumRepeticoes INTEGER,
    FkPlanoRepeticao INTEGER,
    FkPlano INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LancTipoMultiProduto (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    Descricao TEXT COLLATE NOCASE,
    AnoLetivo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LinhasTipoMultiProduti (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdLancTipo INTEGER,
    IdProduto INTEGER,
    Quantidade REAL
);

CREATE TABLE IF NOT EXISTS dbo.ReferenciaGeradaDocFat (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    IDDoc TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    Numero TEXT COLLATE NOCASE,
    Data TEXT,
    ReferenciaGerada TEXT COLLATE NOCASE,
    ReferenciaGeradaAuxUm TEXT COLLATE NOCASE,
    ReferenciaGeradaAuxDois TEXT COLLATE NOCASE,
    ValorTotalReferenciaGerada REAL,
    ValorTotalReferenciaGeradaAuxUm REAL,
    ValorTotalReferenciaGeradaAuxDois REAL,
    TaxaDeCambio REAL,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdIZIPay TEXT COLLATE NOCASE,
    Servico INTEGER,
    IdExterno TEXT COLLATE NOCASE,
    Entidade TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS dbo.ReferenciaGeradaDocumento (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    IDDocumento TEXT COLLATE NOCASE,
    Referencia TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_TipoTaxaDesconto (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    TaxaAlimentacao REAL,
    TaxaMensalidade REAL,
    Ativo INTEGER,
    AnoLetivo INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LogGeneralizado (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdUtilizador TEXT COLLATE NOCASE,
    Referencia TEXT COLLATE NOCASE,
    Chave TEXT COLLATE NOCASE,
    Descricao TEXT COLLATE NOCASE,
    Categoria TEXT COLLATE NOCASE
);

