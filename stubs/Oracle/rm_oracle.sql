-- Stand-in for the TOTVS RM ERP database: only the tables and columns Importacao_XML uses.

CREATE TABLE TNFEENTRADA (
    ID             NUMBER(10),
    CODCOLIGADA    NUMBER(10),
    CODFILIAL      NUMBER(10),
    CODCOLCFO      NUMBER(10),
    CODCFO         VARCHAR2(25),
    CHAVEACESSO    VARCHAR2(100),
    NUMERO         VARCHAR2(50),
    TIPOXML        NUMBER(10),
    STATUS         VARCHAR2(1),
    IDMOV          NUMBER(10),
    RECCREATEDBY   VARCHAR2(50),
    RECMODIFIEDBY  VARCHAR2(50),
    RECMODIFIEDON  DATE
);

CREATE TABLE TMOV (
    CODCOLIGADA     NUMBER(10),
    IDMOV           NUMBER(10),
    USUARIOCRIACAO  VARCHAR2(50),
    RECCREATEDON    DATE,
    STATUS          VARCHAR2(1),
    CHAVEACESSONFE  VARCHAR2(100)
);

CREATE TABLE GUSUARIO (
    CODUSUARIO  VARCHAR2(50),
    NOME        VARCHAR2(255)
);

CREATE TABLE GFILIAL (
    CODCOLIGADA  NUMBER(10),
    CODFILIAL    NUMBER(10),
    CGC          VARCHAR2(20)
);

CREATE TABLE FCFO (
    CODCOLIGADA               NUMBER(10),
    CODCFO                    VARCHAR2(25),
    NOMEFANTASIA              VARCHAR2(100),
    NOME                      VARCHAR2(100),
    CGCCFO                    VARCHAR2(20),
    PAGREC                    NUMBER(10),
    ATIVO                     NUMBER(10),
    PESSOAFISOUJUR            VARCHAR2(1),
    IDCFO                     NUMBER(10),
    TIPOCONTRIBUINTEINSS      NUMBER(10),
    DATACRIACAO               DATE,
    RUA                       VARCHAR2(100),
    NUMERO                    VARCHAR2(8),
    COMPLEMENTO               VARCHAR2(60),
    BAIRRO                    VARCHAR2(80),
    CODMUNICIPIO              VARCHAR2(20),
    CIDADE                    VARCHAR2(255),
    CODETD                    VARCHAR2(50),
    CEP                       VARCHAR2(20),
    IDPAIS                    NUMBER(10),
    INSCRESTADUAL             VARCHAR2(20),
    INSCRMUNICIPAL            VARCHAR2(20),
    TELEFONE                  VARCHAR2(50),
    EMAIL                     VARCHAR2(255),
    DATAULTALTERACAO          DATE,
    VALOROP1                  NUMBER(18,4),
    VALOROP2                  NUMBER(18,4),
    VALOROP3                  NUMBER(18,4),
    PATRIMONIO                NUMBER(18,4),
    NUMFUNCIONARIOS           NUMBER(10),
    CONTRIBUINTE              NUMBER(10),
    CFOIMOB                   NUMBER(10),
    VALFRETE                  NUMBER(18,4),
    TPTOMADOR                 NUMBER(10),
    CONTRIBUINTEISS           NUMBER(10),
    NUMDEPENDENTES            NUMBER(10),
    LIMITECREDITO             NUMBER(18,4),
    CATEGORIAAUTONOMO         NUMBER(10),
    REGIMEISS                 VARCHAR2(1),
    TIPOOPCOMBUSTIVEL         NUMBER(10),
    CALCULAAVP                NUMBER(10),
    NACIONALIDADE             NUMBER(10),
    USARCUMULATRETENCAOPAGAR  NUMBER(10),
    SITUACAONIF               NUMBER(10),
    TIPORENDIMENTO            VARCHAR2(3),
    FORMATRIBUTACAO           VARCHAR2(2),
    INOVAR_AUTO               VARCHAR2(1),
    APLICFORMULA              VARCHAR2(1),
    ENTIDADEEXECUTORAPAA      VARCHAR2(1),
    APOSENTADOOUPENSIONISTA   VARCHAR2(1),
    ISENTOTRIBUTOS            VARCHAR2(1),
    SOCIOCOOPERADO            VARCHAR2(1),
    RECCREATEDBY              VARCHAR2(50),
    RECCREATEDON              DATE,
    RECMODIFIEDBY             VARCHAR2(50),
    RECMODIFIEDON             DATE
);

CREATE TABLE GAUTOINC (
    CODCOLIGADA    NUMBER(10),
    CODSISTEMA     VARCHAR2(1),
    CODAUTOINC     VARCHAR2(50),
    NOMETABELA     VARCHAR2(50),
    VALAUTOINC     NUMBER(10),
    RECMODIFIEDBY  VARCHAR2(50),
    RECMODIFIEDON  DATE
);

CREATE TABLE FPARAM (
    CODCOLIGADA  NUMBER(10),
    ID           NUMBER(10),
    INTEIRO      NUMBER(10),
    TEXTO        VARCHAR2(255)
);
