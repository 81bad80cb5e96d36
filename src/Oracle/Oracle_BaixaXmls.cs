/*
 * Pulls fiscal document XMLs (NFe, NFSe, CTe and NFe events) from a remote REST API into the
 * Oracle table LORDEVIO_XML, queues access keys in LORDEVIO_API, and posts a manifest status back
 * to the API for each queued key. The four download methods share one shape: a single query
 * returns the highest stored ID for one TIPO plus the API credentials from LORDEVIO_CONFIG, that
 * ID is sent as the paging cursor, and each returned item is base64-decoded and inserted with an
 * ID that counts up from it. Oracle_atualiza_lordevio_api fills LORDEVIO_API with access keys that
 * Oracle_manifesto_arquivei_nfe later reads, posts and marks with STATUS 2, so the fill must run
 * before the manifest step for new keys to be sent. Every insert runs inside its own PL/SQL block
 * that commits, so the rows written before a failure stay in the database.
 */
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using Oracle.ManagedDataAccess.Client;
using System.Net.Http;
using Newtonsoft.Json;

namespace Importacao_XML.Oracle
{
    /// <summary>
    /// Holds only static methods and no fields; each method opens its own connections from the
    /// connection string it is given, so the methods share no state in memory, only the LORDEVIO
    /// tables.
    /// </summary>
    internal class Oracle_BaixaXmls
    {
        /// <summary>
        /// Downloads one page of at most 50 received NFe documents, starting at the highest NFe ID
        /// already stored, and stores each XML as a new LORDEVIO_XML row with TIPO 'NFe' and STATUS
        /// 0.
        /// </summary>
        public static void Oracle_Baixa_NFe_Arquivei_API(string constring)
        {
            // MAX is an aggregate with no GROUP BY, so the query returns exactly one row even when
            // no NFe rows exist; NVL then turns the empty maximum into 0, and the two scalar
            // subqueries attach the API id and key from LORDEVIO_CONFIG to that same row.
            string queryparametrosapi = @"SELECT  NVL(MAX(ID), 0) AS MAXID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID'), '') AS API_ID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY'), '') AS API_KEY
                            FROM LORDEVIO_XML
                            WHERE TIPO = 'NFe'";

            // This first connection only serves to read the cursor and credentials; it is closed
            // before any HTTP traffic starts.
            var connection = new OracleConnection(constring);
            connection.Open();
            var command_parametrosapi = new OracleCommand(queryparametrosapi, connection);
            var reader = command_parametrosapi.ExecuteReader();

            // Moves onto the single row that the aggregate query guarantees; the return value is
            // not checked.
            reader.Read();
            // The stored maximum doubles as the API paging cursor and as the first ID to insert;
            // for example, with NFe rows up to ID 120, the request asks for cursor=120 and the
            // first item is offered ID 120.
            long cursor = reader.GetInt64(0);
            string Api_id = reader.GetString(1);
            string Api_key = reader.GetString(2);
            // The cursor and both credentials are already held in locals, so the connection can be
            // closed here while the web request runs.
            connection.Close();

            // Configure seu token de acesso
            using (var client = new WebClient())
            {
                // Configura os headers
                client.Headers.Add("X-API-ID", Api_id);
                // The id and key read from LORDEVIO_CONFIG go out as request headers on every call
                // made by this client.
                client.Headers.Add("X-API-KEY", Api_key);
                // The request is a plain GET through DownloadString; any non-success HTTP status
                // makes WebClient throw, ending the method before anything is inserted.
                client.Headers.Add("Content-Type", "application/json");

                // API Arquivei
                var response = client.DownloadString("https://api.arquivei.com.br/v1/nfe/received?cursor=" + cursor + "&limit=50");

                // The whole response body is parsed at once; GetProperty below throws
                // KeyNotFoundException if the body has no top-level "data" member.
                JsonDocument doc = JsonDocument.Parse(response);
                var chave = "access_key";
                var xml = "xml";

                var root = doc.RootElement;
                var data = root.GetProperty("data");

                // Itera por cada item do array
                foreach (var item in data.EnumerateArray())
                {
                    // Items missing either property are passed over without advancing the cursor,
                    // so they consume no ID.
                    if (item.TryGetProperty(chave, out var accessKeyProp) &&
                        item.TryGetProperty(xml, out var xmlProp))  // Verificar a existência das propriedades
                    {
                        var accessKey = accessKeyProp.GetString();
                        var xmlBase64 = xmlProp.GetString();
                        // Convert.FromBase64String throws FormatException on malformed input,
                        // which stops the loop; items already inserted stay committed because each
                        // insert commits on its own.
                        var xmlBytes = Convert.FromBase64String(xmlBase64);
                        // The decoded bytes are read as UTF-8 text, and the resulting string is
                        // what lands in XML_TEXTO.
                        var xmlDecoded = Encoding.UTF8.GetString(xmlBytes);

                        string RecCreatedBy = "importador";
                        // Timestamps are taken per item as strings in year/month/day 24-hour form
                        // and are bound to parameters declared as OracleDbType.Date.
                        string RecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        string RecModifiedBy = "importador";
                        string RecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Abrir conexão com o banco Oracle
                        using var oracleConnection = new OracleConnection(constring);
                        // A new connection is opened for every item; the using declaration
                        // disposes it at the end of each loop iteration, so at most one is open at
                        // a time.
                        oracleConnection.Open();


                        // Query com sintaxe corrigida para Oracle
                        queryparametrosapi = @"BEGIN
                                                            INSERT INTO lordevio_xml (ID, XML_TEXTO, STATUS, TIPO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                                            SELECT :ID, :XML_TEXTO, 0, 'NFe', :RECCREATEDBY, :RECCREATEDON, :RECMODIFIEDBY, :RECMODIFIEDON
                                                            FROM DUAL
                                                            WHERE :ID NOT IN (SELECT ID FROM lordevio_xml WHERE TIPO = 'NFe');

                                                            COMMIT;
                                                            END;";

                        // The INSERT ... SELECT FROM DUAL with the NOT IN filter inserts zero rows
                        // when an NFe row with the same ID already exists, so a repeated ID is
                        // skipped silently instead of raising a key error; the COMMIT inside the
                        // block makes each item durable on its own.
                        using (var cmd = new OracleCommand(queryparametrosapi, oracleConnection))
                        {
                            // Adicionar parâmetros para evitar SQL Injection
                            cmd.Parameters.Add("@ID", OracleDbType.Int64).Value = cursor;
                            // XML_TEXTO is bound as Varchar2, so the decoded XML travels as an
                            // ordinary string parameter.
                            cmd.Parameters.Add("@XML_TEXTO", OracleDbType.Varchar2).Value = xmlDecoded;
                            cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                            cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                            cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                            cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                            // The count of rows affected is not read, so a skipped insert and a
                            // real insert look the same to the caller.
                            cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()

                            // The cursor advances only after an item with both properties has been
                            // processed, whether or not its row was inserted; starting from 0,
                            // three valid items take IDs 0, 1 and 2.
                            cursor++;
                        }
                    }
                }

                // This targets the first connection, which was already closed before the download;
                // calling Close on a closed OracleConnection returns without error.
                connection.Close();
            }
        }


        /// <summary>
        /// Same flow as the NFe download, but the cursor comes from rows with TIPO 'NFSe', the
        /// request goes to the received NFSe endpoint, and rows are stored with TIPO 'NFSe'.
        /// </summary>
        public static void Oracle_Baixa_NFSe_Arquivei_API(string constring)
        {
            // The maximum is taken only over NFSe rows, so each document type keeps its own
            // independent ID and cursor sequence within the shared table.
            string queryparametrosapi = @"SELECT  NVL(MAX(ID), 0) AS MAXID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID'), '') AS API_ID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY'), '') AS API_KEY
                            FROM LORDEVIO_XML
                            WHERE TIPO = 'NFSe'";


            // Opened just long enough to read the cursor and credentials, as in the NFe method.
            var connection = new OracleConnection(constring);
            connection.Open();
            var command_parametrosapi = new OracleCommand(queryparametrosapi, connection);
            var reader = command_parametrosapi.ExecuteReader();

            reader.Read();
            // With no NFSe rows yet, NVL yields 0 and the first request starts from cursor 0.
            long cursor = reader.GetInt64(0);
            string Api_id = reader.GetString(1);
            string Api_key = reader.GetString(2);
            // Closed before the HTTP call; the values needed later are held in locals.
            connection.Close();

            // Configure seu token de acesso
            using (var client = new WebClient())
            {
                // Configura os headers
                client.Headers.Add("X-API-ID", Api_id);
                client.Headers.Add("X-API-KEY", Api_key);
                client.Headers.Add("Content-Type", "application/json");

                // API Arquivei
                var response = client.DownloadString("https://api.arquivei.com.br/v1/nfse/received?cursor=" + cursor + "&limit=50");

                // Parsing and the "data" lookup behave as in the NFe method: a missing "data"
                // member throws and stops the run before any insert.
                JsonDocument doc = JsonDocument.Parse(response);
                var chave = "access_key";
                var xml = "xml";

                var root = doc.RootElement;
                var data = root.GetProperty("data");

                // Itera por cada item do array
                foreach (var item in data.EnumerateArray())
                {
                    // Both access_key and xml must be present; an item missing either is skipped
                    // and does not use up an ID.
                    if (item.TryGetProperty(chave, out var accessKeyProp) &&
                        item.TryGetProperty(xml, out var xmlProp))  // Verificar a existência das propriedades
                    {
                        var accessKey = accessKeyProp.GetString();
                        var xmlBase64 = xmlProp.GetString();
                        // An invalid base64 string throws here and ends the method, leaving
                        // earlier NFSe rows committed.
                        var xmlBytes = Convert.FromBase64String(xmlBase64);
                        var xmlDecoded = Encoding.UTF8.GetString(xmlBytes);

                        string RecCreatedBy = "importador";
                        string RecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        string RecModifiedBy = "importador";
                        string RecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Abrir conexão com o banco Oracle
                        using var oracleConnection = new OracleConnection(constring);
                        // Each item gets its own connection, disposed when the iteration ends.
                        oracleConnection.Open();

                        // Query com sintaxe corrigida para Oracle
                        queryparametrosapi = @"BEGIN
                                                            INSERT INTO lordevio_xml (ID, XML_TEXTO, STATUS, TIPO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                                            SELECT :ID, :XML_TEXTO, 0, 'NFSe', :RECCREATEDBY, :RECCREATEDON, :RECMODIFIEDBY, :RECMODIFIEDON
                                                            FROM DUAL
                                                            WHERE :ID NOT IN (SELECT ID FROM lordevio_xml WHERE TIPO = 'NFSe');

                                                            COMMIT;
                                                            END;";

                        // The NOT IN check is scoped to TIPO 'NFSe', so an ID already used by
                        // another type does not block the insert here.
                        using (var cmd = new OracleCommand(queryparametrosapi, oracleConnection))
                        {
                            // Adicionar parâmetros para evitar SQL Injection
                            cmd.Parameters.Add("@ID", OracleDbType.Int64).Value = cursor;
                            cmd.Parameters.Add("@XML_TEXTO", OracleDbType.Varchar2).Value = xmlDecoded;
                            cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                            cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                            cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                            cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                            // Each block commits on its own, so a failure on a later item leaves
                            // earlier inserts in place.
                            cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()

                            // Incremented after every processed item, so consecutive items receive
                            // consecutive IDs.
                            cursor++;
                        }
                    }
                }

                // Refers to the first connection, already closed before the download.
                connection.Close();
            }
        }

        /// <summary>
        /// Same flow for CTe documents: the cursor comes from rows with TIPO 'CTe', the request
        /// uses the CTe taker endpoint, and rows are stored with TIPO 'CTe'.
        /// </summary>
        public static void Oracle_Baixa_CTe_Arquivei_API(string constring)
        {
            // Returns one row in all cases, with 0 as the cursor when no CTe rows exist.
            string queryparametrosapi = @"SELECT  NVL(MAX(ID), 0) AS MAXID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID'), '') AS API_ID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY'), '') AS API_KEY
                            FROM LORDEVIO_XML
                            WHERE TIPO = 'CTe'";


            // Used only for the cursor and credential lookup.
            var connection = new OracleConnection(constring);
            connection.Open();
            var command_parametrosapi = new OracleCommand(queryparametrosapi, connection);
            var reader = command_parametrosapi.ExecuteReader();

            reader.Read();
            // The CTe maximum is both the request cursor and the first candidate ID.
            long cursor = reader.GetInt64(0);
            string Api_id = reader.GetString(1);
            string Api_key = reader.GetString(2);
            // Closed before the request, since the values are now in locals.
            connection.Close();

            // Configure seu token de acesso
            using (var client = new WebClient())
            {
                // Configura os headers
                client.Headers.Add("X-API-ID", Api_id);
                client.Headers.Add("X-API-KEY", Api_key);
                client.Headers.Add("Content-Type", "application/json");

                // API Arquivei
                var response = client.DownloadString("https://api.arquivei.com.br/v1/cte/taker?cursor=" + cursor + "&limit=50");

                // A body without a top-level "data" member throws at the GetProperty call below.
                JsonDocument doc = JsonDocument.Parse(response);
                var chave = "access_key";
                var xml = "xml";

                var root = doc.RootElement;
                var data = root.GetProperty("data");

                // Itera por cada item do array
                foreach (var item in data.EnumerateArray())
                {
                    // Items lacking access_key or xml are skipped and consume no ID.
                    if (item.TryGetProperty(chave, out var accessKeyProp) &&
                        item.TryGetProperty(xml, out var xmlProp))  // Verificar a existência das propriedades
                    {
                        var accessKey = accessKeyProp.GetString();
                        var xmlBase64 = xmlProp.GetString();
                        // Malformed base64 throws and ends the method; already committed CTe rows
                        // remain.
                        var xmlBytes = Convert.FromBase64String(xmlBase64);
                        var xmlDecoded = Encoding.UTF8.GetString(xmlBytes);

                        string RecCreatedBy = "importador";
                        string RecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        string RecModifiedBy = "importador";
                        string RecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Abrir conexão com o banco Oracle
                        using var oracleConnection = new OracleConnection(constring);
                        // A separate connection per item, disposed at the end of the iteration.
                        oracleConnection.Open();

                        // Query com sintaxe corrigida para Oracle
                        queryparametrosapi = @"BEGIN
                                                            INSERT INTO lordevio_xml (ID, XML_TEXTO, STATUS, TIPO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                                            SELECT :ID, :XML_TEXTO, 0, 'CTe', :RECCREATEDBY, :RECCREATEDON, :RECMODIFIEDBY, :RECMODIFIEDON
                                                            FROM DUAL
                                                            WHERE :ID NOT IN (SELECT ID FROM lordevio_xml WHERE TIPO = 'CTe');

                                                            COMMIT;
                                                            END;";

                        // The filter on TIPO 'CTe' makes a repeated CTe ID insert nothing.
                        using (var cmd = new OracleCommand(queryparametrosapi, oracleConnection))
                        {
                            // Adicionar parâmetros para evitar SQL Injection
                            cmd.Parameters.Add("@ID", OracleDbType.Int64).Value = cursor;
                            cmd.Parameters.Add("@XML_TEXTO", OracleDbType.Varchar2).Value = xmlDecoded;
                            cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                            cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                            cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                            cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                            // Each call commits its own insert through the COMMIT inside the
                            // block.
                            cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()

                            // Moves to the next ID for the next item with both properties.
                            cursor++;
                        }
                    }
                }

                // Closes the lookup connection, which is already closed.
                connection.Close();
            }
        }

        /// <summary>
        /// Same flow for NFe events: the cursor comes from rows with TIPO 'events', the request
        /// goes to the NFe events endpoint, and rows are stored with TIPO 'events'.
        /// </summary>
        public static void Oracle_Baixa_Eventos_Arquivei_API(string constring)
        {
            // Scoped to TIPO 'events', so events have a cursor and ID sequence separate from the
            // document types.
            string queryparametrosapi = @"SELECT  NVL(MAX(ID), 0) AS MAXID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID'), '') AS API_ID,
                                   NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY'), '') AS API_KEY
                            FROM LORDEVIO_XML
                            WHERE TIPO = 'events'";


            // Opened only for the cursor and credential lookup.
            var connection = new OracleConnection(constring);
            connection.Open();
            var command_parametrosapi = new OracleCommand(queryparametrosapi, connection);
            var reader = command_parametrosapi.ExecuteReader();

            reader.Read();
            // With no event rows stored, the cursor starts at 0.
            long cursor = reader.GetInt64(0);
            string Api_id = reader.GetString(1);
            string Api_key = reader.GetString(2);
            // Closed before the download, with the results held in locals.
            connection.Close();

            // Configure seu token de acesso
            using (var client = new WebClient())
            {
                // Configura os headers
                client.Headers.Add("X-API-ID", Api_id);
                client.Headers.Add("X-API-KEY", Api_key);
                client.Headers.Add("Content-Type", "application/json");

                // API Arquivei
                var response = client.DownloadString("https://api.arquivei.com.br/v1/events/nfe?cursor=" + cursor + "&limit=50");

                // As in the other downloads, a response missing "data" throws at the lookup below.
                JsonDocument doc = JsonDocument.Parse(response);
                var chave = "access_key";
                var xml = "xml";

                var root = doc.RootElement;
                var data = root.GetProperty("data");

                // Itera por cada item do array
                foreach (var item in data.EnumerateArray())
                {
                    // An event item needs both access_key and xml to be stored.
                    if (item.TryGetProperty(chave, out var accessKeyProp) &&
                        item.TryGetProperty(xml, out var xmlProp))  // Verificar a existência das propriedades
                    {
                        var accessKey = accessKeyProp.GetString();
                        var xmlBase64 = xmlProp.GetString();
                        // A decode failure ends the method; events committed earlier are kept.
                        var xmlBytes = Convert.FromBase64String(xmlBase64);
                        var xmlDecoded = Encoding.UTF8.GetString(xmlBytes);

                        string RecCreatedBy = "importador";
                        string RecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        string RecModifiedBy = "importador";
                        string RecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Abrir conexão com o banco Oracle
                        using var oracleConnection = new OracleConnection(constring);
                        // A new connection per event item, disposed at the end of the iteration.
                        oracleConnection.Open();

                        // Query com sintaxe corrigida para Oracle
                        queryparametrosapi = @"BEGIN
                                                            INSERT INTO lordevio_xml (ID, XML_TEXTO, STATUS, TIPO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                                            SELECT :ID, :XML_TEXTO, 0, 'events', :RECCREATEDBY, :RECCREATEDON, :RECMODIFIEDBY, :RECMODIFIEDON
                                                            FROM DUAL
                                                            WHERE :ID NOT IN (SELECT ID FROM lordevio_xml WHERE TIPO = 'events');

                                                            COMMIT;
                                                            END;";

                        // Inserts nothing when an 'events' row already holds this ID.
                        using (var cmd = new OracleCommand(queryparametrosapi, oracleConnection))
                        {
                            // Adicionar parâmetros para evitar SQL Injection
                            cmd.Parameters.Add("@ID", OracleDbType.Int64).Value = cursor;
                            cmd.Parameters.Add("@XML_TEXTO", OracleDbType.Varchar2).Value = xmlDecoded;
                            cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                            cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                            cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                            cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                            // The block commits each event insert on its own.
                            cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()

                            // The next stored event takes the following ID.
                            cursor++;
                        }
                    }
                }

                // Closes the lookup connection, which is already closed.
                connection.Close();
            }
        }

        /// <summary>
        /// Queues access keys for manifesting: it copies into LORDEVIO_API every NFe access key
        /// that has an entry in TNFEENTRADA with a non-null IDMOV, appears in LORDEVIO_NFE with an
        /// emission date on or after the configured start date, and is not queued yet. Any
        /// exception is written to LORDEVIO_LOG instead of being thrown.
        /// </summary>
        public static void Oracle_atualiza_lordevio_api(string constring)
        {
            // Everything, including opening the connection, is inside the try, so a connection
            // failure is also routed to the log insert.
            try
            {
                string RecCreatedBy = "importador";
                // Formatted once per call, so every row inserted by this run gets the same
                // creation and modification time.
                string RecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                string RecModifiedBy = "importador";
                string RecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                var connection = new OracleConnection(constring);
                // This connection is closed only on the success path; when an exception occurs the
                // catch opens a second connection for the log entry.
                connection.Open();

                // DISTINCT collapses the duplicates the join would produce when a key matches
                // several rows; NOT EXISTS skips keys already in LORDEVIO_API of any TIPO, so
                // rerunning adds only new keys. The start date is parsed with TO_DATE in
                // DD/MM/YYYY form; a missing MANIFESTO_DATAINICIAL row makes the subquery NULL, so
                // no rows qualify.
                string query_depara = @"BEGIN
                                    INSERT INTO LORDEVIO_API (CHAVEACESSO, TIPO, STATUS, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                    SELECT DISTINCT
                                        A.CHAVEACESSO                AS CHAVEACESSO,
                                        'IncMov'                     AS TIPO,
                                        0                            AS STATUS,
                                        :reccreatedby                AS RECCREATEDBY,
                                        :reccreatedon                AS RECCREATEDON,
                                        :recmodifiedby               AS RECMODIFIEDBY,
                                        :recmodifiedon               AS RECMODIFIEDON
                                    FROM
                                        TNFEENTRADA A
                                    INNER JOIN
                                        LORDEVIO_NFE B ON A.CHAVEACESSO = B.CHAVEACESSO
                                    WHERE
                                        A.IDMOV IS NOT NULL
                                        AND B.DATAEMISSAO >= (SELECT TO_DATE(VALOR, 'DD/MM/YYYY') AS DATA FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_DATAINICIAL')
                                        AND NOT EXISTS (SELECT 1 FROM LORDEVIO_API WHERE CHAVEACESSO = A.CHAVEACESSO);

                                    COMMIT;
                                END;";

                // The four parameters fill the audit columns of each queued row; TIPO is fixed to
                // 'IncMov' and STATUS starts at 0.
                using (var cmd = new OracleCommand(query_depara, connection))
                {
                    // Adicionar parâmetros para evitar SQL Injection
                    cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                    cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                    cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                    cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                    // Inserts all qualifying keys in one statement and commits inside the block.
                    cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // If this second Open also fails, that exception leaves the method uncaught.
                var connectionerro = new OracleConnection(constring);
                connectionerro.Open();
                // The log ID is computed as the current maximum plus one, starting at 1 for an
                // empty table, and the exception message is appended to a fixed prefix.
                string queryinsertlog = @"BEGIN
                                        INSERT INTO LORDEVIO_LOG (ID, DATAHORA, MENSAGEM)
                                        VALUES ((SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_LOG), SYSDATE, 'Problema na rotina API_ARQUIVEI_BAIXAXML.atualiza_lordevio_api ' || :MENSAGEM);

                                        COMMIT;
                                    END;";
                var cmd = new OracleCommand(queryinsertlog, connectionerro);
                // Only ex.Message is logged, without the stack trace or inner exceptions.
                cmd.Parameters.Add("@MENSAGEM", OracleDbType.Varchar2).Value = ex.Message;
                cmd.ExecuteNonQuery();
                // The log connection is closed only if the insert succeeded.
                connectionerro.Close();
            }
        }

        /// <summary>
        /// Posts a manifest status to the API for every queued access key whose STATUS is not 2,
        /// logging each response in LORDEVIO_API_RETORNO and setting STATUS to 2 only when the HTTP
        /// call succeeds. Rows left at other statuses are picked up again on the next run.
        /// </summary>
        public static void Oracle_manifesto_arquivei_nfe(string constring)
        {
            string RecCreatedBy = "importador";
            // Taken once per call, so every response row written during this run carries the same
            // timestamps.
            string RecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            string RecModifiedBy = "importador";
            string RecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");


            // The inner joins restrict the work to queued keys that match an entry with a movement
            // in TMOV and a user in GUSUARIO; keys without those matches are never posted. The API
            // credentials are repeated on every row so the loop can read them alongside each key.
            string query = @"SELECT 
                                    C.USUARIOCRIACAO,
                                    D.NOME,
                                    C.RECCREATEDON AS DATAH,
                                    A.CHAVEACESSO,
                                    A.TIPO,
                                    A.STATUS,
                                    (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID') AS API_ID,
                                    (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY') AS API_KEY
                                FROM 
                                    LORDEVIO_API A
                                INNER JOIN 
                                    TNFEENTRADA B ON A.CHAVEACESSO = B.CHAVEACESSO
                                INNER JOIN 
                                    TMOV C ON B.CODCOLIGADA = C.CODCOLIGADA AND B.IDMOV = C.IDMOV
                                INNER JOIN 
                                    GUSUARIO D ON C.USUARIOCRIACAO = D.CODUSUARIO
                                WHERE 
                                    A.STATUS <> 2";

            // Disposed at the end of the method; the reader and all the inserts and updates inside
            // the loop share this one connection.
            using var connection = new OracleConnection(constring);
            connection.Open();

            var command = new OracleCommand(query, connection);
            var reader = command.ExecuteReader();

            // One POST is made for each row the reader returns, one key at a time.
            while (reader.Read())
            {
                string usuariocriacao = reader.GetString(0);
                string nome = reader.GetString(1);
                DateTime datahora = reader.GetDateTime(2);
                string chaveacesso = reader.GetString(3);
                string tipo = reader.GetString(4);
                // STATUS must fit in Int32; a NULL in any column read with these typed getters
                // throws and ends the loop.
                int status = reader.GetInt32(5);
                string api_id = reader.GetString(6);
                // A missing config row leaves API_KEY NULL, and GetString then throws before any
                // request is sent for this row.
                string api_key = reader.GetString(7);

                // Retorno da API
                string apicreateresult = "";

                // URL da API
                string url = "https://api.arquivei.com.br/v1/nfe/manifest/sync";

                // Criando o objeto JSON com o array de itens
                var requestBody = new
                {
                    data = new[]
                    {
                        new { access_key = chaveacesso, status = "210200" }
                    }
                };

                // Serializando o corpo da requisição para JSON
                string jsonBody = JsonConvert.SerializeObject(requestBody);

                // A new HttpClient is created and disposed for each key, and the credentials are
                // set as default headers on it.
                using (HttpClient httpClient = new HttpClient())
                {
                    // Adicionando os cabeçalhos necessários
                    httpClient.DefaultRequestHeaders.Add("X-API-ID", api_id);
                    httpClient.DefaultRequestHeaders.Add("X-API-KEY", api_key);

                    // Criando o conteúdo da requisição
                    var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    // Covers the POST and the database writes that follow, so a failure in either
                    // one is logged as an exception for this key.
                    try
                    {
                        // Enviando a requisição POST
                        var response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();

                        // Lendo a resposta
                        var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        // IsSuccessStatusCode holds for status codes 200 to 299; other codes take
                        // the error branch, and only transport failures or exceptions reach the
                        // catch.
                        if (response.IsSuccessStatusCode)
                        {
                            // Sucesso
                            apicreateresult = "sucesso: " + responseBody;

                            // The response ID is the current maximum plus one, so the first
                            // response row gets ID 1; the text is prefixed with "sucesso: " and
                            // the block commits at once.
                            query = @"BEGIN
                                        INSERT INTO LORDEVIO_API_RETORNO (ID, CHAVEACESSO, RETORNO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                        VALUES (
                                            (SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_API_RETORNO),
                                            :CHAVEACESSO,
                                            :RETORNO,
                                            :RECCREATEDBY,
                                            :RECCREATEDON,
                                            :RECMODIFIEDBY,
                                            :RECMODIFIEDON
                                        );

                                        COMMIT;
                                    END;";

                            // The command reuses the reader's connection while the reader is still
                            // open.
                            using (var cmd = new OracleCommand(query, connection))
                            {
                                // Adicionar parâmetros para evitar SQL Injection
                                cmd.Parameters.Add("@CHAVEACESSO", OracleDbType.Varchar2).Value = chaveacesso;
                                cmd.Parameters.Add("@RETORNO", OracleDbType.Varchar2).Value = apicreateresult;
                                cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                                cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                                cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                                cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                                cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()
                            }

                            // Setting STATUS to 2 removes this key from the result set of the next
                            // run; the match uses both CHAVEACESSO and the TIPO read from the row.
                            query = @"BEGIN
                                        UPDATE LORDEVIO_API 
                                        SET STATUS = 2 
                                        WHERE CHAVEACESSO = :CHAVEACESSO 
                                          AND TIPO = :TIPO;

                                        COMMIT;
                                    END;";

                            using (var cmd = new OracleCommand(query, connection))
                            {
                                // Adicionar parâmetros para evitar SQL Injection
                                cmd.Parameters.Add("@CHAVEACESSO", OracleDbType.Varchar2).Value = chaveacesso;
                                cmd.Parameters.Add("@TIPO", OracleDbType.Varchar2).Value = tipo;
                                // Runs only after the response row was inserted, so a failed
                                // insert jumps to the catch and leaves the status unchanged.
                                cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()
                            }
                        }
                        else
                        {
                            // Erro
                            apicreateresult = "erro: " + responseBody;

                            // Same response insert as the success branch, written as INSERT ...
                            // SELECT FROM DUAL, with the body prefixed "erro: "; STATUS is not
                            // touched, so the key is retried on the next run.
                            query = @"BEGIN
                                            INSERT INTO LORDEVIO_API_RETORNO (ID, CHAVEACESSO, RETORNO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                            SELECT 
                                                (SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_API_RETORNO),
                                                :CHAVEACESSO,
                                                :RETORNO,
                                                :RECCREATEDBY,
                                                :RECCREATEDON,
                                                :RECMODIFIEDBY,
                                                :RECMODIFIEDON
                                            FROM 
                                                DUAL;

                                            COMMIT;
                                        END;";

                            // The parameters match those of the success branch; only the stored
                            // text differs.
                            using (var cmd = new OracleCommand(query, connection))
                            {
                                // Adicionar parâmetros para evitar SQL Injection
                                cmd.Parameters.Add("@CHAVEACESSO", OracleDbType.Varchar2).Value = chaveacesso;
                                cmd.Parameters.Add("@RETORNO", OracleDbType.Varchar2).Value = apicreateresult;
                                cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                                cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                                cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                                cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                                // No status update follows, so the key keeps its current STATUS.
                                cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Enxerga o erro
                        apicreateresult = "exceção: " + ex.Message;

                        // Logs the exception message with the prefix "exceção: "; if this insert
                        // throws as well, the exception leaves the method and the remaining rows
                        // are not processed.
                        query = @"BEGIN
                                    INSERT INTO LORDEVIO_API_RETORNO (ID, CHAVEACESSO, RETORNO, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                    VALUES (
                                        (SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_API_RETORNO),
                                        :CHAVEACESSO,
                                        :RETORNO,
                                        :RECCREATEDBY,
                                        :RECCREATEDON,
                                        :RECMODIFIEDBY,
                                        :RECMODIFIEDON
                                    );

                                    COMMIT;
                                END;";

                        // Bound on the shared connection like the other writes, so it fails the
                        // same way if the connection itself has gone down.
                        using (var cmd = new OracleCommand(query, connection))
                        {
                            // Adicionar parâmetros para evitar SQL Injection
                            cmd.Parameters.Add("@CHAVEACESSO", OracleDbType.Varchar2).Value = chaveacesso;
                            cmd.Parameters.Add("@RETORNO", OracleDbType.Varchar2).Value = apicreateresult;
                            cmd.Parameters.Add("@RECCREATEDBY", OracleDbType.Varchar2).Value = RecCreatedBy;
                            cmd.Parameters.Add("@RECCREATEDON", OracleDbType.Date).Value = RecCreatedOn;
                            cmd.Parameters.Add("@RECMODIFIEDBY", OracleDbType.Varchar2).Value = RecModifiedBy;
                            cmd.Parameters.Add("@RECMODIFIEDON", OracleDbType.Date).Value = RecModifiedOn;

                            // Each response row commits through its own block regardless of what
                            // happens to later keys.
                            cmd.ExecuteNonQuery();  // ✅ Executa sem necessidade de Close()
                        }
                    }
                }
            }
        }
    }
}
