/*
 * Moves data both ways between the Arquivei REST API and SQL Server tables. Downloads (documents,
 * utilities pages, boletos) read a cursor and the API credentials with Le_Parametros, fetch one
 * page of up to 50 items with Get_Arquivei and write rows through Executa; the cursor is always
 * derived from what is already stored, so the next run resumes where the last left off. Status
 * flow: Insere_Lordevio_Api queues access keys in LORDEVIO_API, then Flag_ERP and Manifesta read
 * that queue, POST each key with Post_Arquivei and update the row only on a 2xx reply. Each write
 * opens its own connection; worker failures go to LORDEVIO_LOG through Grava_Log.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;

namespace Importacao_XML.LORDEVIO_API_ARQUIVEI
{
    // Forma SQL Server de Oracle/Oracle_BaixaXmls.cs: download da API Qive (Arquivei) para LORDEVIO_XML,
    // status/flag ERP (LORDEVIO_API / LORDEVIO_API_RETORNO), manifestos e boletos (LORDEVIO_BOLETO).
    internal class API_ARQUIVEI_BAIXAXML
    {
        /// <summary>
        /// Base address to which every GET and POST in this class appends its path.
        /// </summary>
        private const string URL_ARQUIVEI = "https://api.arquivei.com.br";

        // Cursor por TIPO como no port Oracle: MAX(ID) do TIPO; cada item recebe ID = cursor e o cursor avança.
        // As posições logo depois do MAX(ID) já expurgadas (LORDEVIO_EXPXML), que não são gravadas de novo, são puladas até a última delas.
        private const string CURSOR_XML = @"(SELECT CASE WHEN MIN(P.ID) > 0 THEN MIN(P.ID) - 1 ELSE 0 END
                                             FROM (SELECT ISNULL(MAX(ID), -1) + 1 AS ID FROM LORDEVIO_XML WHERE TIPO = @TIPO
                                                   UNION ALL SELECT ID + 1 FROM LORDEVIO_EXPXML WHERE TIPO = @TIPO) P
                                             WHERE P.ID > ISNULL((SELECT MAX(ID) FROM LORDEVIO_XML WHERE TIPO = @TIPO), -1)
                                               AND NOT EXISTS (SELECT 1 FROM LORDEVIO_EXPXML WHERE TIPO = @TIPO AND ID = P.ID))";

        // ---------------------------------------------------------------- Downloads de XML

        public static void Baixa_NFe_Arquivei_API(string constring) { Baixa_XML_Arquivei(constring, "Baixa_NFe_Arquivei_API", "/v1/nfe/received", "NFe"); }

        /// <summary>
        /// The last argument is the TIPO stored in LORDEVIO_XML and also the key of the cursor, so
        /// each endpoint keeps its own independent ID sequence.
        /// </summary>
        public static void Baixa_CTe_Arquivei_API(string constring) { Baixa_XML_Arquivei(constring, "Baixa_CTe_Arquivei_API", "/v1/cte/taker", "CTe"); }

        public static void Baixa_NFSe_Arquivei_API(string constring) { Baixa_XML_Arquivei(constring, "Baixa_NFSe_Arquivei_API", "/v1/nfse/received", "NFSe"); }

        /// <summary>
        /// The three event feeds use distinct TIPO values, so NF-e, CT-e and NFS-e events never
        /// share cursor positions.
        /// </summary>
        public static void Baixa_Eventos_NFe_Arquivei_API(string constring) { Baixa_XML_Arquivei(constring, "Baixa_Eventos_NFe_Arquivei_API", "/v1/events/nfe", "events"); }

        public static void Baixa_Eventos_CTe_Arquivei_API(string constring) { Baixa_XML_Arquivei(constring, "Baixa_Eventos_CTe_Arquivei_API", "/v1/events/cte", "events-cte"); }

        public static void Baixa_Eventos_NFSe_Arquivei_API(string constring) { Baixa_XML_Arquivei(constring, "Baixa_Eventos_NFSe_Arquivei_API", "/v1/nfse/events", "events-nfse"); }

        public static void Baixa_NFCe_Arquivei_API(string constring) { Baixa_XML_Arquivei(constring, "Baixa_NFCe_Arquivei_API", "/v1/nfce/received", "NFCe"); }

        /// <summary>
        /// Reads the cursor for tipo, fetches one page from caminho and stores each item in
        /// LORDEVIO_XML at ID = its stream position; metodo only labels log messages.
        /// </summary>
        private static void Baixa_XML_Arquivei(string constring, string metodo, string caminho, string tipo)
        {
            try
            {
                // Missing ID or KEY config rows yield empty credentials; the request is still sent
                // and an HTTP error then ends up in the log.
                long cursor = Le_Parametros(constring, CURSOR_XML, tipo, out string api_id, out string api_key);
                // The returned text is the body of a 2xx response; any other status has already
                // thrown.
                string json = Get_Arquivei(caminho, cursor, api_id, api_key);

                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    // GetProperty throws when the response has no data array, which is logged by
                    // the outer catch with nothing written.
                    foreach (var item in doc.RootElement.GetProperty("data").EnumerateArray())
                    {
                        // ID = posição do documento no fluxo da API; o cursor avança mesmo para item sem xml.
                        // Base64 inválido é registrado e pulado; erro de banco aborta a página (o próximo ciclo retoma de MAX(ID)).
                        // Documento já expurgado (LORDEVIO_EXPXML, TIPO NFE / NFSE / CTE, comparado sem caixa como em ExpXML) não é gravado de novo.
                        string xmlTexto = null;
                        // Items whose xml is missing or not a string still consume a position,
                        // because the cursor increment below runs for every item.
                        if (item.TryGetProperty("xml", out var xmlProp) && xmlProp.ValueKind == JsonValueKind.String)
                        {
                            try
                            {
                                // Decoded as UTF-8 and every leading U+FEFF removed, so the stored
                                // text starts directly with the XML.
                                xmlTexto = Encoding.UTF8.GetString(Convert.FromBase64String(xmlProp.GetString())).TrimStart('\uFEFF');
                            }
                            catch (FormatException ex)
                            {
                                // The cursor value in the message identifies which position was
                                // skipped.
                                Grava_Log(constring, metodo, "(ID " + cursor + ") " + ex.Message);
                            }
                        }

                        // Null here means no xml property or a failed Base64 decode; nothing is
                        // stored for that position.
                        if (xmlTexto != null)
                        {
                            // The NOT EXISTS guards make re-reading a page harmless: a position
                            // already stored or already purged for this TIPO is not inserted
                            // again.
                            Executa(constring, @"INSERT INTO LORDEVIO_XML (ID, XML_TEXTO, STATUS, TIPO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                                 SELECT @ID, @XML_TEXTO, 0, @TIPO, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON
                                                 WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_XML WHERE TIPO = @TIPO AND ID = @ID)
                                                   AND NOT EXISTS (SELECT 1 FROM LORDEVIO_EXPXML WHERE TIPO = @TIPO AND ID = @ID)",
                                    "@ID", cursor, "@XML_TEXTO", xmlTexto, "@TIPO", tipo);
                        }
                        // Example: cursor 100 and a page of three items gives IDs 100, 101 and
                        // 102; the next run reads MAX(ID) = 102 and asks for position 103.
                        cursor++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows inserted before the failure stay in place, and the next run resumes from
                // their MAX(ID).
                Grava_Log(constring, metodo, ex.Message);
            }
        }

        // ---------------------------------------------------------------- Utilities (contas de consumo)

        // Uma linha TIPO 'utilities' por página, XML_TEXTO = JSON da página (lido por API_QIVE_UTILITIES com OPENJSON '$.data').
        // ID = posição do último documento da página (cursor + quantidade - 1), logo o próximo cursor = MAX(ID) + 1.
        public static void Baixa_Utilities_API(string constring)
        {
            try
            {
                // Cursor is MAX(ID) + 1 for TIPO 'utilities', or 0 when none is stored yet.
                long cursor = Le_Parametros(constring, "ISNULL((SELECT MAX(ID) FROM LORDEVIO_XML WHERE TIPO = @TIPO), -1) + 1", "utilities", out string api_id, out string api_key);
                string json = Get_Arquivei("/v1/utilities", cursor, api_id, api_key);

                int quantidade;
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    // Only the item count is needed here; the items themselves are stored unparsed
                    // as the whole page JSON.
                    quantidade = doc.RootElement.GetProperty("data").GetArrayLength();
                }

                // An empty page writes nothing, so the cursor is unchanged and the next run asks
                // for the same position again.
                if (quantidade > 0)
                {
                    // Example: cursor 0 and 50 items give ID 49, so the next cursor is 50; the NOT
                    // EXISTS guard skips a page already stored at that ID.
                    Executa(constring, @"INSERT INTO LORDEVIO_XML (ID, XML_TEXTO, STATUS, TIPO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                         SELECT @ID, @XML_TEXTO, 0, 'utilities', @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON
                                         WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_XML WHERE TIPO = 'utilities' AND ID = @ID)",
                            "@ID", cursor + quantidade - 1, "@XML_TEXTO", json);
                }
            }
            catch (Exception ex)
            {
                // Any HTTP, JSON or database error is logged and no row is written for that page.
                Grava_Log(constring, "Baixa_Utilities_API", ex.Message);
            }
        }

        // ---------------------------------------------------------------- LORDEVIO_API (fila de status)

        // 'IncMov': documento integrado a movimento (TNFEENTRADA.IDMOV preenchido), como AtualizaStatus_ConexaoNFe.atualiza_lordevio_api.
        public static void atualiza_lordevio_api(string constring) { Insere_Lordevio_Api(constring, "atualiza_lordevio_api", "IncMov", 1); }

        // 'IncTNFE': documento apenas inserido na TNFEENTRADA (sem exigir IDMOV).
        public static void atualiza_lordevio_api_tnfeentrada(string constring) { Insere_Lordevio_Api(constring, "atualiza_lordevio_api_tnfeentrada", "IncTNFE", 0); }

        /// <summary>
        /// somenteMovimento = 1 adds the IDMOV filter; 0 accepts any TNFEENTRADA row. Three
        /// inserts, one per staging table, run as one batch in one command.
        /// </summary>
        private static void Insere_Lordevio_Api(string constring, string metodo, string tipo, int somenteMovimento)
        {
            try
            {
                // DISTINCT plus the NOT EXISTS keeps one queue row per access key and TIPO. NFe
                // and NFSe rows also need DATAEMISSAO on or after MANIFESTO_DATAINICIAL, read as
                // dd/mm/yyyy (style 103); if that config row is missing the comparison is with
                // NULL and no NFe or NFSe key is queued. CT-e keys have no date filter.
                Executa(constring, @"INSERT INTO LORDEVIO_API (CHAVEACESSO, TIPO, STATUS, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                     SELECT DISTINCT A.CHAVEACESSO, @TIPO, 0, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON
                                     FROM       TNFEENTRADA A (NOLOCK)
                                     INNER JOIN LORDEVIO_NFE B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                     WHERE (@SOMENTE_MOV = 0 OR A.IDMOV IS NOT NULL)
                                       AND B.DATAEMISSAO >= (SELECT CONVERT(DATE, VALOR, 103) FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_DATAINICIAL')
                                       AND NOT EXISTS (SELECT 1 FROM LORDEVIO_API (NOLOCK) WHERE CHAVEACESSO = A.CHAVEACESSO AND TIPO = @TIPO);

                                     INSERT INTO LORDEVIO_API (CHAVEACESSO, TIPO, STATUS, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                     SELECT DISTINCT A.CHAVEACESSO, @TIPO, 0, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON
                                     FROM       TNFEENTRADA A (NOLOCK)
                                     INNER JOIN LORDEVIO_NFSE B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                     WHERE (@SOMENTE_MOV = 0 OR A.IDMOV IS NOT NULL)
                                       AND B.DATAEMISSAO >= (SELECT CONVERT(DATE, VALOR, 103) FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_DATAINICIAL')
                                       AND NOT EXISTS (SELECT 1 FROM LORDEVIO_API (NOLOCK) WHERE CHAVEACESSO = A.CHAVEACESSO AND TIPO = @TIPO);

                                     INSERT INTO LORDEVIO_API (CHAVEACESSO, TIPO, STATUS, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                     SELECT DISTINCT A.CHAVEACESSO, @TIPO, 0, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON
                                     FROM       TNFEENTRADA A (NOLOCK)
                                     INNER JOIN LORDEVIO_CTE B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                     WHERE (@SOMENTE_MOV = 0 OR A.IDMOV IS NOT NULL)
                                       AND NOT EXISTS (SELECT 1 FROM LORDEVIO_API (NOLOCK) WHERE CHAVEACESSO = A.CHAVEACESSO AND TIPO = @TIPO);",
                        "@TIPO", tipo, "@SOMENTE_MOV", somenteMovimento);
            }
            catch (Exception ex)
            {
                // Queue rows already inserted by the batch are not rolled back here; the failure
                // is only logged.
                Grava_Log(constring, metodo, ex.Message);
            }
        }

        // ---------------------------------------------------------------- Flag ERP (POST /v1/dfe/flagerp)

        // {0} = colunas extras (viram metadados), {1} = tabela LORDEVIO_*, {2} = filtro de TNFEENTRADA.TIPOXML (1 NFe, 2 NFSe, 3 CTe).
        // Toda coluna além de CHAVEACESSO e TIPO é enviada como metadado chave/valor.
        private const string SQL_FLAG_MOV = @"SELECT DISTINCT A.CHAVEACESSO, A.TIPO,
                                                     C.USUARIOCRIACAO AS codUsuarioErp, D.NOME AS nomeUsuarioErp,
                                                     CONVERT(VARCHAR(19), C.RECCREATEDON, 126) AS data {0}
                                              FROM       LORDEVIO_API A (NOLOCK)
                                              INNER JOIN TNFEENTRADA  B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                              INNER JOIN TMOV         C (NOLOCK) ON B.CODCOLIGADA = C.CODCOLIGADA AND B.IDMOV = C.IDMOV
                                              INNER JOIN GUSUARIO     D (NOLOCK) ON C.USUARIOCRIACAO = D.CODUSUARIO
                                              INNER JOIN {1}          E (NOLOCK) ON A.CHAVEACESSO = E.CHAVEACESSO
                                              WHERE A.STATUS = 0 AND A.TIPO = 'IncMov' AND B.TIPOXML {2}";

        /// <summary>
        /// The IncTNFE variant takes its metadata from TNFEENTRADA alone, so it needs no TMOV or
        /// GUSUARIO row, unlike the IncMov query whose inner joins skip keys without them.
        /// </summary>
        private const string SQL_FLAG_TNFE = @"SELECT DISTINCT A.CHAVEACESSO, A.TIPO,
                                                      B.CODCOLIGADA AS codColigada, B.CODFILIAL AS codFilial, B.NUMERO AS numero {0}
                                               FROM       LORDEVIO_API A (NOLOCK)
                                               INNER JOIN TNFEENTRADA  B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                               INNER JOIN {1}          E (NOLOCK) ON A.CHAVEACESSO = E.CHAVEACESSO
                                               WHERE A.STATUS = 0 AND A.TIPO = 'IncTNFE' AND B.TIPOXML {2}";

        /// <summary>
        /// Starts with a comma because it is substituted right after the last fixed column of the
        /// select list.
        /// </summary>
        private const string EXTRAS_NFSE = ", E.NUMERONFE AS numeroNfse, E.CODIGOVERIFICACAO AS codigoVerificacao, E.CNPJ_EMISSOR AS cnpjPrestador";

        /// <summary>
        /// NOT IN (2) also admits TIPOXML 3, but the inner join with LORDEVIO_NFE keeps only keys
        /// present in that table.
        /// </summary>
        public static void flagerp_nfe(string constring) { Flag_ERP(constring, "flagerp_nfe", "NFE", string.Format(SQL_FLAG_MOV, "", "LORDEVIO_NFE", "NOT IN (2)")); }

        /// <summary>
        /// NFS-e keys are matched by TIPOXML 2 and carry three extra metadata fields from
        /// LORDEVIO_NFSE.
        /// </summary>
        public static void flagerp_nfse(string constring) { Flag_ERP(constring, "flagerp_nfse", "NFSE", string.Format(SQL_FLAG_MOV, EXTRAS_NFSE, "LORDEVIO_NFSE", "IN (2)")); }

        public static void flagerp_cte(string constring) { Flag_ERP(constring, "flagerp_cte", "CTE", string.Format(SQL_FLAG_MOV, "", "LORDEVIO_CTE", "NOT IN (2)")); }

        public static void flagerp_nfe_tnfeentrada(string constring) { Flag_ERP(constring, "flagerp_nfe_tnfeentrada", "NFE", string.Format(SQL_FLAG_TNFE, "", "LORDEVIO_NFE", "NOT IN (2)")); }

        public static void flagerp_nfse_tnfeentrada(string constring) { Flag_ERP(constring, "flagerp_nfse_tnfeentrada", "NFSE", string.Format(SQL_FLAG_TNFE, EXTRAS_NFSE, "LORDEVIO_NFSE", "IN (2)")); }

        public static void flagerp_cte_tnfeentrada(string constring) { Flag_ERP(constring, "flagerp_cte_tnfeentrada", "CTE", string.Format(SQL_FLAG_TNFE, "", "LORDEVIO_CTE", "NOT IN (2)")); }

        /// <summary>
        /// Reads the credentials and all pending rows, then POSTs one flag per row; docType is the
        /// value sent as doc_type.
        /// </summary>
        private static void Flag_ERP(string constring, string metodo, string docType, string sqlSelect)
        {
            try
            {
                // A constant cursor expression reuses Le_Parametros just to read the credentials;
                // the empty tipo is unused.
                Le_Parametros(constring, "CONVERT(BIGINT, 0)", "", out string api_id, out string api_key);
                // All rows are read and the reader closed before the loop, so the UPDATE below
                // does not need a second active reader on the same connection.
                var linhas = Le_Linhas(constring, sqlSelect);

                using (HttpClient httpClient = Cliente(api_id, api_key))
                {
                    // This extra header is added only for the flag requests, not for manifests or
                    // downloads.
                    httpClient.DefaultRequestHeaders.Add("X-Use-ApiGateway", "always");

                    foreach (var linha in linhas)
                    {
                        // The copy minus the two key columns leaves every other selected column,
                        // with NULLs as "", as metadata; for example codUsuarioErp, nomeUsuarioErp
                        // and data for IncMov rows.
                        var metadata = new Dictionary<string, string>(linha);
                        metadata.Remove("CHAVEACESSO");
                        metadata.Remove("TIPO");

                        // Serialized as {"doc_type": "...", "id": "<access key>", "metadata":
                        // {...}}.
                        var corpo = new { doc_type = docType, id = linha["CHAVEACESSO"], metadata = metadata };

                        // A non-2xx reply or an exception leaves STATUS = 0, so the key is sent
                        // again on the next run.
                        if (Post_Arquivei(constring, httpClient, "/v1/dfe/flagerp", corpo, linha["CHAVEACESSO"]))
                        {
                            // The STATUS = 0 condition keeps a row already moved to 2 by a
                            // manifest from being set back to 1.
                            Executa(constring, @"UPDATE LORDEVIO_API SET STATUS = 1, RECMODIFIEDBY = @RECMODIFIEDBY, RECMODIFIEDON = @RECMODIFIEDON
                                                 WHERE CHAVEACESSO = @CHAVEACESSO AND TIPO = @TIPO AND STATUS = 0",
                                    "@CHAVEACESSO", linha["CHAVEACESSO"], "@TIPO", linha["TIPO"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A database error inside the loop, including the retorno insert in Post_Arquivei,
                // stops the remaining rows of this run.
                Grava_Log(constring, metodo, ex.Message);
            }
        }

        // ---------------------------------------------------------------- Manifestos (POST /v1/nfe/manifest/sync)

        // Como Oracle_manifesto_arquivei_nfe, limitado às chaves de NF-e da fila 'IncMov'. {0} = filtro adicional.
        private const string SQL_MANIFESTO = @"SELECT DISTINCT A.CHAVEACESSO, A.TIPO
                                               FROM       LORDEVIO_API A (NOLOCK)
                                               INNER JOIN TNFEENTRADA  B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                               INNER JOIN TMOV         C (NOLOCK) ON B.CODCOLIGADA = C.CODCOLIGADA AND B.IDMOV = C.IDMOV
                                               INNER JOIN GUSUARIO     D (NOLOCK) ON C.USUARIOCRIACAO = D.CODUSUARIO
                                               INNER JOIN LORDEVIO_NFE E (NOLOCK) ON A.CHAVEACESSO = E.CHAVEACESSO
                                               WHERE A.STATUS <> 2 AND A.TIPO = 'IncMov' {0}";

        /// <summary>
        /// Sets STATUS 2 whatever the current value; SQL_MANIFESTO selects STATUS &lt;&gt; 2, so a
        /// key is manifested whether or not it was already flagged (STATUS 0 or 1).
        /// </summary>
        private const string SQL_MANIFESTO_OK = @"UPDATE LORDEVIO_API SET STATUS = 2, RECMODIFIEDBY = @RECMODIFIEDBY, RECMODIFIEDON = @RECMODIFIEDON
                                                  WHERE CHAVEACESSO = @CHAVEACESSO AND TIPO = @TIPO";

        // A SEFAZ exige justificativa (15 a 255 caracteres) no evento 210240.
        private const string JUSTIFICATIVA_210240 = "Operacao nao realizada conforme registro no ERP";

        /// <summary>
        /// Sends event 210200 for every IncMov NF-e key that has a movement and is not yet at
        /// STATUS 2.
        /// </summary>
        public static void manifesto_arquivei_nfe(string constring)
        {
            Manifesta(constring, "manifesto_arquivei_nfe", string.Format(SQL_MANIFESTO, ""), "210200", SQL_MANIFESTO_OK);
        }

        // MANIFESTO = 2: só movimentos cujo TMOV.STATUS está em LORDEVIO_CONFIG 'MANIFESTO_STATUS_MOVIMENTO' (ex.: 'F' ou 'F,N').
        public static void manifesto_arquivei_nfe2(string constring)
        {
            // CHARINDEX looks for the movement status inside the config text: with 'F,N', statuses
            // F and N match; a missing config becomes '' and nothing is selected.
            Manifesta(constring, "manifesto_arquivei_nfe2", string.Format(SQL_MANIFESTO,
                "AND CHARINDEX(C.STATUS, ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_STATUS_MOVIMENTO'), '')) > 0"),
                "210200", SQL_MANIFESTO_OK);
        }

        // Desconhecimento da operação: NF-e marcadas 'Ag.Manifesto Desconhecimento'; não altera LORDEVIO_API (STATUS 2 viraria 'Manifesto Confirmado').
        public static void manifesto_arquivei_nfe_210220(string constring)
        {
            // The literal TIPO 'NFe' only fills the column Manifesta expects; the success UPDATE
            // uses just @CHAVEACESSO.
            Manifesta(constring, "manifesto_arquivei_nfe_210220",
                "SELECT DISTINCT CHAVEACESSO, 'NFe' AS TIPO FROM LORDEVIO_NFE (NOLOCK) WHERE STATUS_IMPORTACAO = 'Ag.Manifesto Desconhecimento'",
                "210220",
                @"UPDATE LORDEVIO_NFE SET STATUS_IMPORTACAO = 'Manifesto Desconhecimento', RECMODIFIEDBY = @RECMODIFIEDBY, RECMODIFIEDON = @RECMODIFIEDON
                  WHERE CHAVEACESSO = @CHAVEACESSO");
        }

        // Operação não realizada: NF-e marcadas 'Ag.Manifesto Não Realizada'.
        public static void manifesto_arquivei_nfe_210240(string constring)
        {
            // After success the status leaves 'Ag.Manifesto Não Realizada', so the key is not
            // selected again.
            Manifesta(constring, "manifesto_arquivei_nfe_210240",
                "SELECT DISTINCT CHAVEACESSO, 'NFe' AS TIPO FROM LORDEVIO_NFE (NOLOCK) WHERE STATUS_IMPORTACAO = 'Ag.Manifesto Não Realizada'",
                "210240",
                @"UPDATE LORDEVIO_NFE SET STATUS_IMPORTACAO = 'Manifesto Não Realizada', RECMODIFIEDBY = @RECMODIFIEDBY, RECMODIFIEDON = @RECMODIFIEDON
                  WHERE CHAVEACESSO = @CHAVEACESSO");
        }

        /// <summary>
        /// Same read-then-post pattern as Flag_ERP; sqlSucesso runs only for keys whose POST
        /// returned 2xx.
        /// </summary>
        private static void Manifesta(string constring, string metodo, string sqlSelect, string evento, string sqlSucesso)
        {
            try
            {
                // Constant cursor again: only the credentials are used.
                Le_Parametros(constring, "CONVERT(BIGINT, 0)", "", out string api_id, out string api_key);
                // Reads every key before the loop so the success updates run on separate
                // connections after the reader is closed.
                var linhas = Le_Linhas(constring, sqlSelect);

                using (HttpClient httpClient = Cliente(api_id, api_key))
                {
                    foreach (var linha in linhas)
                    {
                        // One key per request, sent as {"data": [{"access_key": "...", "status":
                        // "<event>"}]}, so one failed key does not block the others.
                        var item = new Dictionary<string, string> { { "access_key", linha["CHAVEACESSO"] }, { "status", evento } };
                        // Only the 210240 event carries the justification field.
                        if (evento == "210240")
                        {
                            item.Add("justification", JUSTIFICATIVA_210240);
                        }

                        // Every attempt, successful or not, is also recorded in
                        // LORDEVIO_API_RETORNO by Post_Arquivei.
                        if (Post_Arquivei(constring, httpClient, "/v1/nfe/manifest/sync", new { data = new[] { item } }, linha["CHAVEACESSO"]))
                        {
                            // Both parameters are always passed; a success query that does not use
                            // @TIPO simply ignores it.
                            Executa(constring, sqlSucesso, "@CHAVEACESSO", linha["CHAVEACESSO"], "@TIPO", linha["TIPO"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Keys not yet processed in this run are selected again next time, since their
                // status was not changed.
                Grava_Log(constring, metodo, ex.Message);
            }
        }

        // ---------------------------------------------------------------- Boletos (GET /v1/{nfe|nfse}/bank-billets)

        public static void Boleto_NFe(string constring) { Baixa_Boletos(constring, "Boleto_NFe", "/v1/nfe/bank-billets", "NFe"); }

        /// <summary>
        /// The TIPO keeps NFS-e boletos on a cursor separate from NF-e boletos.
        /// </summary>
        public static void Boleto_NFSe(string constring) { Baixa_Boletos(constring, "Boleto_NFSe", "/v1/nfse/bank-billets", "NFSe"); }

        // Cursor = quantidade de boletos já gravados do TIPO; cada boleto recebe ID = cursor e o cursor avança.
        private static void Baixa_Boletos(string constring, string metodo, string caminho, string tipo)
        {
            try
            {
                // Example: 120 NFe boletos stored gives cursor 120, and the page's boletos get IDs
                // 120, 121 and so on.
                long cursor = Le_Parametros(constring, "(SELECT CONVERT(BIGINT, COUNT(*)) FROM LORDEVIO_BOLETO WHERE TIPO = @TIPO)", tipo, out string api_id, out string api_key);
                // A null response object or a null data list is treated as an empty page.
                Root root = JsonConvert.DeserializeObject<Root>(Get_Arquivei(caminho, cursor, api_id, api_key));

                foreach (BankBillet boleto in root?.data ?? new List<BankBillet>())
                {
                    // Only the first linked document is stored; with no linked documents the key
                    // column is NULL.
                    string chave = boleto.linked_documents != null && boleto.linked_documents.Count > 0 ? boleto.linked_documents[0].document_identifier : null;
                    // DUE_DATE (DATETIME) e COST (DECIMAL) chegam como texto: valor inválido grava NULL em vez de abortar a página.
                    object vencimento = DateTime.TryParse(boleto.due_date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data) ? data.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
                    // Parsed with the invariant culture, so '150.75' becomes 150.75; text that
                    // does not parse is stored as NULL.
                    object valor = decimal.TryParse(boleto.cost, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal custo) ? custo : (object)null;

                    // The NOT EXISTS on TIPO and ID skips a position already stored, so re-reading
                    // a page adds nothing.
                    Executa(constring, @"INSERT INTO LORDEVIO_BOLETO (ID, TIPO, CHAVEACESSO, BENEFICIARY_NAME, BENEFICIARY_DOCUMENT, DUE_DATE, COST, BAR_CODE,
                                                                     DIGITABLE_LINE, STATUS, DOCUMENT_NUMBER, OUR_NUMBER, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                         SELECT @ID, @TIPO, @CHAVEACESSO, @BENEFICIARY_NAME, @BENEFICIARY_DOCUMENT, @DUE_DATE, @COST, @BAR_CODE,
                                                @DIGITABLE_LINE, @STATUS, @DOCUMENT_NUMBER, @OUR_NUMBER, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON
                                         WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_BOLETO WHERE TIPO = @TIPO AND ID = @ID)",
                            "@ID", cursor, "@TIPO", tipo, "@CHAVEACESSO", chave,
                            "@BENEFICIARY_NAME", boleto.beneficiary?.name, "@BENEFICIARY_DOCUMENT", boleto.beneficiary?.document,
                            "@DUE_DATE", vencimento, "@COST", valor, "@BAR_CODE", boleto.bar_code,
                            "@DIGITABLE_LINE", boleto.digitable_line, "@STATUS", boleto.status,
                            "@DOCUMENT_NUMBER", boleto.document_number, "@OUR_NUMBER", boleto.our_number);
                    // The cursor advances for every boleto, including skipped ones, so IDs stay
                    // aligned with positions in the API page.
                    cursor++;
                }
            }
            catch (Exception ex)
            {
                // Boletos inserted before the error stay; the next run's COUNT(*) cursor starts
                // after them.
                Grava_Log(constring, metodo, ex.Message);
            }
        }

        // ---------------------------------------------------------------- Auxiliares

        // Lê o cursor (expressão BIGINT, pode usar @TIPO) e as credenciais X-API-ID / X-API-KEY de LORDEVIO_CONFIG.
        private static long Le_Parametros(string constring, string sqlCursor, string tipo, out string api_id, out string api_key)
        {
            // sqlCursor is spliced as SQL text and read with GetInt64, so it must yield a BIGINT,
            // as the CONVERT(BIGINT, ...) expressions in the callers do.
            string query = "SELECT " + sqlCursor + @" AS CURSOR_API,
                                   ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID'), '')  AS API_ID,
                                   ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY'), '') AS API_KEY";

            using (SqlConnection connection = new SqlConnection(constring))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(query, connection);
                // @TIPO is always added; expressions that do not reference it ignore it.
                command.Parameters.AddWithValue("@TIPO", tipo);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // The query has no FROM clause at the outer level, so it always returns
                    // exactly one row.
                    reader.Read();
                    api_id = reader.GetString(1);
                    api_key = reader.GetString(2);
                    return reader.GetInt64(0);
                }
            }
        }

        // Lê todas as linhas (colunas como texto) e fecha o reader antes de qualquer escrita.
        private static List<Dictionary<string, string>> Le_Linhas(string constring, string query)
        {
            var linhas = new List<Dictionary<string, string>>();
            using (SqlConnection connection = new SqlConnection(constring))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(query, connection);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var linha = new Dictionary<string, string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Columns are keyed by their select-list alias; NULL becomes "" and
                            // other values their default string form.
                            linha[reader.GetName(i)] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i));
                        }
                        linhas.Add(linha);
                    }
                }
            }
            return linhas;
        }

        private static HttpClient Cliente(string api_id, string api_key)
        {
            // A new client per call, carrying the two credential headers on every request it
            // sends.
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("X-API-ID", api_id);
            httpClient.DefaultRequestHeaders.Add("X-API-KEY", api_key);
            return httpClient;
        }

        // GET de uma página: erro HTTP vira exceção (registrada no LORDEVIO_LOG pelo método chamador).
        private static string Get_Arquivei(string caminho, long cursor, string api_id, string api_key)
        {
            using (HttpClient httpClient = Cliente(api_id, api_key))
            {
                // Each page asks for at most 50 items starting at the cursor position; the call
                // blocks until the response arrives.
                var response = httpClient.GetAsync(URL_ARQUIVEI + caminho + "?cursor=" + cursor + "&limit=50").GetAwaiter().GetResult();
                // The body is read before the status check so an error message can include what
                // the API returned.
                string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    // Thrown to the caller's catch, which logs it; no rows are written for that
                    // page.
                    throw new Exception("HTTP " + (int)response.StatusCode + " em " + caminho + ": " + responseBody);
                }
                return responseBody;
            }
        }

        // POST JSON; grava LORDEVIO_API_RETORNO ('sucesso: ' / 'erro: ' + corpo, 'exceção: ' + mensagem) e devolve se foi 2xx.
        private static bool Post_Arquivei(string constring, HttpClient httpClient, string caminho, object corpo, string chaveacesso)
        {
            string retorno;
            bool sucesso = false;
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json");
                var response = httpClient.PostAsync(URL_ARQUIVEI + caminho, content).GetAwaiter().GetResult();
                string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Any 2xx status counts as success; everything else is recorded with the 'erro: '
                // prefix.
                sucesso = response.IsSuccessStatusCode;
                retorno = (sucesso ? "sucesso: " : "erro: ") + responseBody;
            }
            catch (Exception ex)
            {
                // Network or serialization failures are caught here, so they are recorded and
                // returned as false instead of thrown.
                retorno = "exceção: " + ex.Message;
            }

            // The retorno row is written on every call; if this insert fails, the exception
            // reaches the caller's loop.
            Executa(constring, @"INSERT INTO LORDEVIO_API_RETORNO (ID, CHAVEACESSO, RETORNO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                 SELECT (SELECT ISNULL(MAX(ID), 0) + 1 FROM LORDEVIO_API_RETORNO), @CHAVEACESSO, @RETORNO, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON",
                    "@CHAVEACESSO", chaveacesso, "@RETORNO", retorno);
            return sucesso;
        }

        // Executa um comando em conexão própria. Parâmetros em pares nome/valor; as colunas de auditoria vão sempre.
        private static void Executa(string constring, string query, params object[] parametros)
        {
            using (SqlConnection connection = new SqlConnection(constring))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(query, connection);
                for (int i = 0; i < parametros.Length; i += 2)
                {
                    // Arguments are taken two at a time as name and value; a null value is sent as
                    // DBNull.
                    command.Parameters.AddWithValue((string)parametros[i], parametros[i + 1] ?? DBNull.Value);
                }
                // The four audit parameters are added to every command, so any query may reference
                // them and those that do not simply ignore them.
                string agora = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                command.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                command.Parameters.AddWithValue("@RECCREATEDON", agora);
                command.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                command.Parameters.AddWithValue("@RECMODIFIEDON", agora);
                command.ExecuteNonQuery();
            }
        }

        private static void Grava_Log(string constring, string metodo, string mensagem)
        {
            // Every message is prefixed with the class and method name, so the log shows which
            // routine failed.
            Executa(constring, @"INSERT INTO LORDEVIO_LOG (ID, DATAHORA, MENSAGEM, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                 VALUES ((SELECT ISNULL(MAX(ID), 0) + 1 FROM LORDEVIO_LOG), GETDATE(), @MENSAGEM, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON)",
                    "@MENSAGEM", "Problema na rotina API_ARQUIVEI_BAIXAXML." + metodo + " " + mensagem);
        }
    }
}
