/*
 * Each public method builds a query that returns one row per document with access key, number and
 * the filial and supplier CNPJs stripped of '.', '/' and '-', and hands it to Executa with its
 * TIPOXML code (1 NFe, 2 NFSe, 3 CTe). Executa splices that query into a single set-based INSERT
 * ... SELECT, so each call writes all eligible documents of one type in one statement. The three
 * types are independent: each excludes only keys already in TNFEENTRADA with its own TIPOXML, so
 * they can run in any order. Errors are written to LORDEVIO_LOG and not thrown to the caller.
 */
using System;
using System.Data.SqlClient;

namespace Importacao_XML
{
    // Inclui em TNFEENTRADA (RM) os documentos de LORDEVIO_NFE / LORDEVIO_NFSE / LORDEVIO_CTE cuja
    // filial (GFILIAL) e fornecedor (FCFO) estão cadastrados. Depois, Atualiza_Reg.Atualiza_Gautoinc
    // ressincroniza o GAUTOINC com MAX(TNFEENTRADA.ID) e Atualiza_Reg.Atualiza_Registros marca
    // os documentos como 'Importado TNFEENTRADA'.
    class Insere_TNFEENTRADA
    {
        // Valor inicial de TNFEENTRADA.STATUS. Tem de ser diferente de NULL e de 'C' (cancelado):
        // Atualiza_Registros só marca cancelamento e 'Importado TNFEENTRADA' (NFSe) quando STATUS <> 'C'.
        private const string STATUS_INICIAL = "P";

        // Status que Atualiza_Registros não sobrescreve: documento cancelado ou com manifesto negativo.
        private const string STATUS_FINAIS = @"'Evento de Cancelamento',
                                                'Ag.Manifesto Desconhecimento',
                                                'Manifesto Desconhecimento',
                                                'Ag.Manifesto Não Realizada',
                                                'Manifesto Não Realizada'";

        /// <summary>
        /// The explicit IS NULL test is needed because NOT IN against a NULL STATUS_IMPORTACAO
        /// evaluates to unknown and would silently drop every document that has no status yet.
        /// </summary>
        public static void Insere_TNFEENTRADA_NFE(string constring)
        {
            // Filial: destinatário. Fornecedor: emitente.
            string documentos = @"SELECT N.CHAVEACESSO
                                        ,N.NUMERONFE AS NUMERO
                                        ,REPLACE(REPLACE(REPLACE(N.CNPJ_DESTINATARIO, '.', ''), '/', ''), '-', '') AS CNPJ_FILIAL
                                        ,REPLACE(REPLACE(REPLACE(N.CNPJ_EMISSOR, '.', ''), '/', ''), '-', '') AS CNPJ_CFO
                                    FROM LORDEVIO_NFE N WITH (NOLOCK)
                                    WHERE NOT EXISTS (SELECT 1 FROM TNFEENTRADA T WITH (NOLOCK) WHERE T.TIPOXML = @TIPOXML AND T.CHAVEACESSO = N.CHAVEACESSO)
                                      AND (N.STATUS_IMPORTACAO IS NULL OR N.STATUS_IMPORTACAO NOT IN (" + STATUS_FINAIS + "))";
            // The 1 is both the TIPOXML value inserted and the @TIPOXML used by the NOT EXISTS
            // inside the query, so the same access key is inserted at most once per type.
            Executa(constring, 1, documentos, "NFe");
        }

        /// <summary>
        /// Same shape as the NFe query, so Executa can use the CHAVEACESSO, NUMERO, CNPJ_FILIAL and
        /// CNPJ_CFO columns unchanged.
        /// </summary>
        public static void Insere_TNFEENTRADA_NFSE(string constring)
        {
            // Filial: tomador (CNPJ_DESTINATARIO). Fornecedor: prestador (CNPJ_EMISSOR).
            string documentos = @"SELECT N.CHAVEACESSO
                                        ,N.NUMERONFE AS NUMERO
                                        ,REPLACE(REPLACE(REPLACE(N.CNPJ_DESTINATARIO, '.', ''), '/', ''), '-', '') AS CNPJ_FILIAL
                                        ,REPLACE(REPLACE(REPLACE(N.CNPJ_EMISSOR, '.', ''), '/', ''), '-', '') AS CNPJ_CFO
                                    FROM LORDEVIO_NFSE N WITH (NOLOCK)
                                    WHERE NOT EXISTS (SELECT 1 FROM TNFEENTRADA T WITH (NOLOCK) WHERE T.TIPOXML = @TIPOXML AND T.CHAVEACESSO = N.CHAVEACESSO)
                                      AND (N.STATUS_IMPORTACAO IS NULL OR N.STATUS_IMPORTACAO NOT IN (" + STATUS_FINAIS + "))";
            Executa(constring, 2, documentos, "NFSe");
        }

        /// <summary>
        /// Any TOMA3 value other than 0, 1 or 2, including NULL, falls to the ELSE branch; for
        /// example TOMA3 = 1 takes CNPJ_EXPED as the filial, while TOMA3 = 3 or 4 takes CNPJ_DEST.
        /// </summary>
        public static void Insere_TNFEENTRADA_CTE(string constring)
        {
            // Filial: tomador conforme TOMA3 (0 remetente, 1 expedidor, 2 recebedor, 3 destinatário;
            // no tomador 4 o CNPJ do tomador já foi gravado em CNPJ_DEST). Fornecedor: transportadora.
            string documentos = @"SELECT C.CHAVEACESSO
                                        ,C.NCT AS NUMERO
                                        ,REPLACE(REPLACE(REPLACE(CASE WHEN C.TOMA3 = 0 THEN C.CNPJ_REMET
                                                                      WHEN C.TOMA3 = 1 THEN C.CNPJ_EXPED
                                                                      WHEN C.TOMA3 = 2 THEN C.CNPJ_RECEB
                                                                      ELSE C.CNPJ_DEST END, '.', ''), '/', ''), '-', '') AS CNPJ_FILIAL
                                        ,REPLACE(REPLACE(REPLACE(C.CNPJ_TRANSP, '.', ''), '/', ''), '-', '') AS CNPJ_CFO
                                    FROM LORDEVIO_CTE C WITH (NOLOCK)
                                    WHERE NOT EXISTS (SELECT 1 FROM TNFEENTRADA T WITH (NOLOCK) WHERE T.TIPOXML = @TIPOXML AND T.CHAVEACESSO = C.CHAVEACESSO)
                                      AND (C.STATUS_IMPORTACAO IS NULL OR C.STATUS_IMPORTACAO NOT IN (" + STATUS_FINAIS + "))";
            // TIPOXML 3 keeps CT-e keys apart from NF-e keys in the duplicate check and in the
            // inserted rows.
            Executa(constring, 3, documentos, "CTe");
        }

        // Executa o INSERT ... SELECT de um tipo de documento. documentos é a consulta do tipo, com as
        // colunas CHAVEACESSO, NUMERO, CNPJ_FILIAL e CNPJ_CFO (CNPJs sem pontuação).
        // Uma linha por chave: a filial é a primeira GFILIAL com o CNPJ (menor CODCOLIGADA/CODFILIAL) e o
        // fornecedor é o FCFO da coligada da filial ou, se não houver, o global (CODCOLIGADA = 0).
        // ID: continua a partir do maior ID de TNFEENTRADA; o GAUTOINC não é alterado aqui.
        private static void Executa(string constring, int tipoXml, string documentos, string descricao)
        {
            // Audit values are sent as text in yyyy/MM/dd HH:mm:ss form and converted by SQL
            // Server on insert.
            string recreatedby = "importador";
            string recreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string recmodifiedby = "importador";
            string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            // IDs start after the current maximum (0 on an empty table) and ROW_NUMBER adds 1..n
            // in no set order: with MAX(ID) = 120 and three eligible documents they get 121, 122,
            // 123. Rows with an empty CNPJ are dropped first; a CNPJ with no GFILIAL match leaves
            // CODCOLIGADA NULL and the row is skipped. A global supplier (CODCOLIGADA 0) qualifies
            // only when FPARAM has no row with ID 78 and INTEIRO 0 for that coligada; a supplier
            // in the filial's own coligada always qualifies.
            string sqlString = @"DECLARE @ULTIMOID INT = ISNULL((SELECT MAX(ID) FROM TNFEENTRADA), 0);

                                INSERT INTO TNFEENTRADA (ID, CODCOLIGADA, CODFILIAL, CODCOLCFO, CODCFO, CHAVEACESSO, NUMERO, TIPOXML, STATUS, IDMOV,
                                                         RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                SELECT @ULTIMOID + ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS ID
                                      ,DOC.CODCOLIGADA
                                      ,DOC.CODFILIAL
                                      ,(SELECT TOP 1 F.CODCOLIGADA FROM FCFO F WITH (NOLOCK)
                                         WHERE REPLACE(REPLACE(REPLACE(F.CGCCFO, '.', ''), '/', ''), '-', '') = DOC.CNPJ_CFO
                                           AND (F.CODCOLIGADA = DOC.CODCOLIGADA OR F.CODCOLIGADA = 0)
                                         ORDER BY F.CODCOLIGADA DESC, F.CODCFO) AS CODCOLCFO
                                      ,(SELECT TOP 1 F.CODCFO FROM FCFO F WITH (NOLOCK)
                                         WHERE REPLACE(REPLACE(REPLACE(F.CGCCFO, '.', ''), '/', ''), '-', '') = DOC.CNPJ_CFO
                                           AND (F.CODCOLIGADA = DOC.CODCOLIGADA OR F.CODCOLIGADA = 0)
                                         ORDER BY F.CODCOLIGADA DESC, F.CODCFO) AS CODCFO
                                      ,DOC.CHAVEACESSO
                                      ,DOC.NUMERO
                                      ,@TIPOXML
                                      ,@STATUS
                                      ,NULL
                                      ,@RECCREATEDBY
                                      ,@RECCREATEDON
                                      ,@RECMODIFIEDBY
                                      ,@RECMODIFIEDON
                                FROM (
                                    SELECT BASE.CHAVEACESSO
                                          ,BASE.NUMERO
                                          ,BASE.CNPJ_CFO
                                          ,(SELECT TOP 1 G.CODCOLIGADA FROM GFILIAL G WITH (NOLOCK)
                                             WHERE REPLACE(REPLACE(REPLACE(G.CGC, '.', ''), '/', ''), '-', '') = BASE.CNPJ_FILIAL
                                             ORDER BY G.CODCOLIGADA, G.CODFILIAL) AS CODCOLIGADA
                                          ,(SELECT TOP 1 G.CODFILIAL FROM GFILIAL G WITH (NOLOCK)
                                             WHERE REPLACE(REPLACE(REPLACE(G.CGC, '.', ''), '/', ''), '-', '') = BASE.CNPJ_FILIAL
                                             ORDER BY G.CODCOLIGADA, G.CODFILIAL) AS CODFILIAL
                                    FROM (" + documentos + @"
                                    ) BASE
                                    WHERE BASE.CNPJ_FILIAL <> '' AND BASE.CNPJ_CFO <> ''
                                ) DOC
                                WHERE DOC.CODCOLIGADA IS NOT NULL
                                  AND EXISTS (SELECT 1 FROM FCFO F WITH (NOLOCK)
                                               WHERE REPLACE(REPLACE(REPLACE(F.CGCCFO, '.', ''), '/', ''), '-', '') = DOC.CNPJ_CFO
                                                 AND (F.CODCOLIGADA = DOC.CODCOLIGADA OR (F.CODCOLIGADA = 0 AND NOT EXISTS (SELECT 1 FROM FPARAM P WITH (NOLOCK) WHERE P.CODCOLIGADA = DOC.CODCOLIGADA AND P.ID = 78 AND P.INTEIRO = 0))));";

            // The connection is created outside the try but opened inside it, so a failure to
            // connect is also logged instead of thrown.
            SqlConnection sqlConn = new SqlConnection(constring);
            try
            {
                sqlConn.Open();
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                // The documentos text is spliced into the same command, so this one parameter
                // serves both its NOT EXISTS filter and the inserted TIPOXML column.
                cmd.Parameters.AddWithValue("@TIPOXML", tipoXml);
                // Must stay non-NULL and other than 'C'; see the STATUS_INICIAL field.
                cmd.Parameters.AddWithValue("@STATUS", STATUS_INICIAL);
                cmd.Parameters.AddWithValue("@RECCREATEDBY", recreatedby);
                cmd.Parameters.AddWithValue("@RECCREATEDON", recreatedon);
                cmd.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                cmd.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                // One INSERT ... SELECT is a single statement, so a failure inserts none of the
                // batch; zero eligible documents is simply zero rows, not an error.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Registra o erro em LORDEVIO_LOG e segue (como os demais importadores)
                try
                {
                    using SqlConnection connection_log = new SqlConnection(constring);
                    // A separate connection is used for the log so the write does not depend on
                    // the state of the connection whose command failed.
                    connection_log.Open();
                    // Log ID is MAX(ID) + 1, which gives 1 on an empty LORDEVIO_LOG.
                    string SQL_INSERT_LOG = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                              SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON";
                    SqlCommand command_log = new SqlCommand(SQL_INSERT_LOG, connection_log);
                    // The type description (NFe, NFSe, CTe) in the message tells which of the
                    // three calls failed.
                    command_log.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir " + descricao + " em TNFEENTRADA: " + ex.Message);
                    command_log.Parameters.AddWithValue("@RECCREATEDBY", recreatedby);
                    command_log.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    command_log.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                    command_log.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // If this log write throws, the empty catch below swallows it too, so the
                    // method still returns normally to its caller.
                    command_log.ExecuteNonQuery();
                    connection_log.Close();
                }
                catch (Exception)
                {
                }
            }
            // Reached after success and after a logged failure, so the main connection is closed
            // in both paths.
            sqlConn.Close();
        }
    }
}
