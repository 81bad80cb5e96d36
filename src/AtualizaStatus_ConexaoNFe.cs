/*
 * Moves access keys of entry documents through a status flow in the LORDEVIO_API table and reports
 * each step to the ConexãoNFe web API. atualiza_lordevio_api queues keys with STATUS 0;
 * atualizastatus_conexaonfe and atualizastatus_conexaonfse send a PUT for STATUS 0 rows and, on a
 * 2xx reply, set STATUS 1; manifesto sends a POST for STATUS 1 rows and, on a 2xx reply, sets
 * STATUS 2. Rows only reach each status through the step before it, so the methods are meant to
 * run in that order. Every API reply is stored in LORDEVIO_API_RETORNO. The methods share no
 * fields, only the connection string passed to each.
 */
using System;
using Importacao_XML;
using System.Net.Http;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Text;


namespace Importacao_XML
{
    /// <summary>
    /// Holds only static methods and has no fields. Each method opens its own SqlConnection objects
    /// from the connection string it receives.
    /// </summary>
    class AtualizaStatus_ConexaoNFe
    {
        /// <summary>
        /// Queues access keys for the API steps by copying them from TNFEENTRADA into LORDEVIO_API
        /// with TIPO 'IncMov' and STATUS 0. It runs three INSERT…SELECT statements in turn, for
        /// NFe, NFSe and CTe keys. Only keys whose IDMOV is set are taken. The method has no
        /// try/catch, so a SQL error ends it and is passed to the caller; any insert that already
        /// ran stays committed.
        /// </summary>
        public static void atualiza_lordevio_api(string constring)
        {
            // The audit values are sent as text in yyyy/MM/dd HH:mm:ss form. Each of the two
            // DateTime.Now calls reads the clock separately, so the created and modified values
            // can differ by a moment.
            string criadoPor = "importador";
            string dataCriado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string modificadoPor = "importador";
            string dataModificado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            // One connection object is opened and closed around each of the three statements. A
            // closed SqlConnection can be opened again with the same connection string.
            SqlConnection connection = new SqlConnection(constring);
            connection.Open();

            // The NOT EXISTS check makes the step safe to repeat, because a key already in
            // LORDEVIO_API is never inserted again. VALOR is read with CONVERT style 103
            // (dd/mm/yyyy). If no config row has the key MANIFESTO_DATAINICIAL, the comparison is
            // unknown and nothing is inserted. If more than one row has it, the subquery returns
            // several values and the statement fails.
            string SQL_NFE = @"INSERT INTO LORDEVIO_API (CHAVEACESSO,TIPO,STATUS,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                    SELECT  DISTINCT
                                             A.CHAVEACESSO	    AS CHAVEACESSO
	                                        ,'IncMov'           AS TIPO
	                                        , 0				    AS STATUS 
                                            , @reccreatedby     AS RECCREATEDBY
                                            , @reccreatedon     AS RECCREATEDON
                                            , @recmodifiedby    AS RECMODIFIEDBY
                                            , @recmodifiedon    AS RECMODIFIEDON
	                                        FROM       TNFEENTRADA A  (NOLOCK)
                                            INNER JOIN LORDEVIO_NFE  B  (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
	                                        WHERE A.IDMOV IS NOT NULL 
                                            AND B.DATAEMISSAO >= (SELECT CONVERT(DATE,VALOR,103) AS DATA FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_DATAINICIAL')
	                                        AND NOT EXISTS (SELECT * FROM LORDEVIO_API (NOLOCK) WHERE CHAVEACESSO = A.CHAVEACESSO )
                                     ";

            SqlCommand command_nfe = new SqlCommand(SQL_NFE, connection);
            command_nfe.Parameters.AddWithValue("@reccreatedby", criadoPor);
            command_nfe.Parameters.AddWithValue("@reccreatedon", dataCriado);
            command_nfe.Parameters.AddWithValue("@recmodifiedby", modificadoPor);
            command_nfe.Parameters.AddWithValue("@recmodifiedon", dataModificado);
            // This insert runs before the NFSe and CTe ones. Because NOT EXISTS matches on
            // CHAVEACESSO only, a key found in more than one source table is inserted by the first
            // statement that reaches it.
            command_nfe.ExecuteNonQuery();
            connection.Close();

            connection.Open();
            // The date filter sits in the ON clause here rather than in WHERE. For an INNER JOIN
            // this keeps the same rows as the NFe statement's form.
            string SQL_NFSE = @"INSERT INTO LORDEVIO_API (CHAVEACESSO,TIPO,STATUS,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                     SELECT  DISTINCT
                                              A.CHAVEACESSO	    AS CHAVEACESSO
                                            ,'IncMov'           AS TIPO
                                            ,0				    AS STATUS 
                                            , @reccreatedby     AS RECCREATEDBY
                                            , @reccreatedon     AS RECCREATEDON
                                            , @recmodifiedby    AS RECMODIFIEDBY
                                            , @recmodifiedon    AS RECMODIFIEDON
  
                                    FROM       TNFEENTRADA A (NOLOCK)
                                    INNER JOIN LORDEVIO_NFSE B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                    AND B.DATAEMISSAO >= (SELECT CONVERT(DATE,VALOR,103) AS DATA FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_DATAINICIAL')
                                    WHERE A.IDMOV IS NOT NULL 
                                     AND NOT EXISTS (SELECT * FROM LORDEVIO_API (NOLOCK) WHERE CHAVEACESSO = A.CHAVEACESSO )
                                     ";
            SqlCommand command_nfse = new SqlCommand(SQL_NFSE, connection);
            command_nfse.Parameters.AddWithValue("@reccreatedby", criadoPor);
            command_nfse.Parameters.AddWithValue("@reccreatedon", dataCriado);
            command_nfse.Parameters.AddWithValue("@recmodifiedby", modificadoPor);
            command_nfse.Parameters.AddWithValue("@recmodifiedon", dataModificado);
            command_nfse.ExecuteNonQuery();
            connection.Close();

            connection.Open();
            // This statement has no MANIFESTO_DATAINICIAL filter, so every CTe key that matches
            // TNFEENTRADA with IDMOV set is queued, whatever its emission date.
            string SQL_CTE = @"INSERT INTO LORDEVIO_API (CHAVEACESSO,TIPO,STATUS,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                    SELECT  DISTINCT
                                                A.CHAVEACESSO	    AS CHAVEACESSO
                                              ,'IncMov'           AS TIPO
                                              , 0				    AS STATUS 
                                              , @reccreatedby     AS RECCREATEDBY
                                              , @reccreatedon     AS RECCREATEDON
                                              , @recmodifiedby    AS RECMODIFIEDBY
                                              , @recmodifiedon    AS RECMODIFIEDON
                                         FROM       TNFEENTRADA A (NOLOCK) 
                                         INNER JOIN LORDEVIO_CTE  B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                         WHERE A.IDMOV IS NOT NULL 
                                         AND NOT EXISTS (SELECT * FROM LORDEVIO_API (NOLOCK) WHERE CHAVEACESSO = A.CHAVEACESSO )
                                            ";
            SqlCommand command_cte = new SqlCommand(SQL_CTE, connection);
            command_cte.Parameters.AddWithValue("@reccreatedby", criadoPor);
            command_cte.Parameters.AddWithValue("@reccreatedon", dataCriado);
            command_cte.Parameters.AddWithValue("@recmodifiedby", modificadoPor);
            command_cte.Parameters.AddWithValue("@recmodifiedon", dataModificado);
            command_cte.ExecuteNonQuery();
            connection.Close();


        }

        /// <summary>
        /// Reports that NFe and CTe documents with STATUS 0 were entered in the ERP. For each row
        /// it sends a PUT with the creating user and the creation time, stores the reply, and moves
        /// the row to STATUS 1 if the reply is a 2xx code. Rows that fail stay at STATUS 0 and are
        /// read again on the next run.
        /// </summary>
        public static void atualizastatus_conexaonfe(string constring)
        {

            string criadoPor = "importador";

            string dataCriado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            string modificadoPor = "importador";

            string dataModificado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            // Any exception in the block goes to the single catch below, including a failure to
            // get a token, a failed request or a NULL column value. The loop then stops, and the
            // rows not yet reached keep STATUS 0.
            try 
            {

            //AUTENTICACAO CONEXÃO NFe

            Autenticacao_ConexaoNFe autenticacao_conexaoNFe = new Autenticacao_ConexaoNFe();

            // The token is requested once and reused for every PUT in this run.
            string access_token = autenticacao_conexaoNFe.autenticacao_conexaoNFe(constring);

            //ATUALIZA STATUS NO PORTAL CONEXAONFe
            string flagErp = "true";

            // The first half selects rows that have an NFe record and the second half selects rows
            // that have a CTe record. Both halves keep only STATUS 0 and TIPOXML other than 2. A
            // row whose TIPOXML is NULL fails NOT IN (2) and is skipped. So is a row with no
            // matching TMOV movement or GUSUARIO user. UNION ALL keeps duplicate rows, so a key
            // with several NFe or CTe records is sent more than once.
            string SQLStatus = @"SELECT TOP 200 C.USUARIOCRIACAO 
                                   ,D.NOME
                                   ,C.RECCREATEDON AS DATAH
                                   ,A.CHAVEACESSO
                                   ,A.TIPO
                                   ,A.STATUS
                                    FROM       LORDEVIO_API  A (NOLOCK)
                                    INNER JOIN TNFEENTRADA B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                    INNER JOIN TMOV        C (NOLOCK) ON B.CODCOLIGADA = C.CODCOLIGADA AND B.IDMOV = C.IDMOV
                                    INNER JOIN GUSUARIO    D (NOLOCK) ON C.USUARIOCRIACAO = D.CODUSUARIO
                                    INNER JOIN LORDEVIO_NFE  E (NOLOCK) ON A.CHAVEACESSO = E.CHAVEACESSO
                                    WHERE A.STATUS = 0
                                      AND B.TIPOXML NOT IN (2)
                                  UNION ALL
                                  SELECT C.USUARIOCRIACAO 
                                   ,D.NOME
                                   ,C.RECCREATEDON AS DATAH
                                   ,A.CHAVEACESSO
                                   ,A.TIPO
                                   ,A.STATUS
                                    FROM       LORDEVIO_API  A (NOLOCK)
                                    INNER JOIN TNFEENTRADA B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                    INNER JOIN TMOV        C (NOLOCK) ON B.CODCOLIGADA = C.CODCOLIGADA AND B.IDMOV = C.IDMOV
                                    INNER JOIN GUSUARIO    D (NOLOCK) ON C.USUARIOCRIACAO = D.CODUSUARIO
                                    INNER JOIN LORDEVIO_CTE  E (NOLOCK) ON A.CHAVEACESSO = E.CHAVEACESSO
                                    WHERE A.STATUS = 0
                                      AND B.TIPOXML NOT IN (2)";
            using SqlConnection connection = new SqlConnection(constring);
            SqlCommand comm = new SqlCommand(SQLStatus, connection);
            connection.Open();
            // The reader stays open for the whole loop. The inserts and updates done for each row
            // use separate connections, so they don't run on this busy one.
            SqlDataReader reader = comm.ExecuteReader(); //0 - CODUSUARIOCRIACAO / 1 - NOMEUSUARIO / 2 - DATAH / 3 - CHAVEACESSO / 4 - TIPO / 5 - STATUS

        while (reader.Read())
        {
            // GetString and GetDateTime throw on a DBNull value. A NULL user name or creation date
            // therefore ends the whole loop through the catch block.
            string codUsuarioErp = reader.GetString(0);
            string nomeUsuarioErp = reader.GetString(1);
            DateTime timestamp = reader.GetDateTime(2);
            string chaveAcesso = reader.GetString(3);
            string tipo = reader.GetString(4);
            int status_bd = reader.GetInt32(5);
            string retorno = "";

            // The stored time is moved 3 hours forward and then turned into milliseconds since
            // 1970-01-01. For example, a DATAH of midnight one day after that date gives
            // 86,400,000 + 10,800,000 = 97,200,000. The value is sent as a JSON string.
            timestamp = timestamp.AddHours(3);
            //converter timestamp para milis
            Int64 milis = (Int64)timestamp.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            string timestamp_conversao = milis.ToString();

            // A new HttpClient is created and disposed for each row, and each one carries the same
            // bearer token.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + access_token);

                // The JSON is built by joining strings, so the user code, name and time are placed
                // between quotes exactly as read, with no escaping.
                var body = "{" +
                           "\"flagErp\": " + flagErp +
                           ",\"codUsuarioErp\": " + "\"" + codUsuarioErp + "\"" +
                           ",\"nomeUsuarioErp\": " + "\"" + nomeUsuarioErp + "\"" +
                           ",\"data\": " + "\"" + timestamp_conversao + "\"" +
                           "}";



                var content = new StringContent(body, Encoding.UTF8, "application/json");
                // The access key goes in the URL path. Reading .Result blocks until the request
                // finishes, so the rows are sent one at a time, in reader order.
                var response = client.PutAsync($"https://api.conexaonfe.com.br/v1/dfes-lancamento-erp/{chaveAcesso}", content).Result;

                    // The reply body is saved whether the call succeeded or failed. This gives a
                    // record of every attempt, including those that leave the row at STATUS 0.
                    retorno = "Atualiza Status: " + response.Content.ReadAsStringAsync().Result;

                    //Insere na tabela de RETORNO_API
                    SqlConnection connection_retorno = new SqlConnection(constring);
                    connection_retorno.Open();
                    // The new ID is the table's current highest ID plus one. For example, a
                    // maximum of 41 gives 42. Because the number is worked out inside the INSERT,
                    // ID never depends on an identity column.
                    string SQL_INSERT = @"INSERT INTO LORDEVIO_API_RETORNO (ID,CHAVEACESSO,RETORNO,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                 SELECT (SELECT ISNULL(MAX(ID),1) FROM LORDEVIO_API_RETORNO)+1 AS ID
                                        ,@CHAVEACESSO
                                        ,@RETORNO
                                        ,@RECCREATEDBY
                                        ,@RECCREATEDON
                                        ,@RECMODIFIEDBY
                                        ,@RECMODIFIEDON";
                    SqlCommand command_retorno = new SqlCommand(SQL_INSERT, connection_retorno);
                    command_retorno.Parameters.AddWithValue("@CHAVEACESSO", chaveAcesso);
                    command_retorno.Parameters.AddWithValue("@RETORNO", retorno);
                    command_retorno.Parameters.AddWithValue("@RECCREATEDBY", criadoPor);
                    command_retorno.Parameters.AddWithValue("@RECCREATEDON", dataCriado);
                    command_retorno.Parameters.AddWithValue("@RECMODIFIEDBY", modificadoPor);
                    command_retorno.Parameters.AddWithValue("@RECMODIFIEDON", dataModificado);
                    command_retorno.ExecuteNonQuery();
                    connection_retorno.Close();

                    // Só marca o status quando a API aceitou; senão o registro volta na próxima execução
                    if (response.IsSuccessStatusCode)
                    using (SqlConnection connection_UPDATE = new SqlConnection(constring))
                    {
                        connection_UPDATE.Open();
                        // The row is matched on both key and TIPO. Only the first two parameters
                        // appear in this statement.
                        string SQL_UPDATE_STATUS = @"UPDATE LORDEVIO_API SET STATUS = 1 WHERE CHAVEACESSO = @CHAVEACESSO AND TIPO = @TIPO";
                        SqlCommand command_update_status = new SqlCommand(SQL_UPDATE_STATUS, connection_UPDATE);
                        command_update_status.Parameters.AddWithValue("@CHAVEACESSO", chaveAcesso);
                        command_update_status.Parameters.AddWithValue("@TIPO", tipo);
                        command_update_status.Parameters.AddWithValue("@RECCREATEDBY", criadoPor);
                        command_update_status.Parameters.AddWithValue("@RECCREATEDON", dataCriado);
                        command_update_status.Parameters.AddWithValue("@RECMODIFIEDBY", modificadoPor);
                        command_update_status.Parameters.AddWithValue("@RECMODIFIEDON", dataModificado);
                        command_update_status.ExecuteNonQuery();
                    }



                }
            }


            }
            catch(Exception er1)
            {

                using SqlConnection connection_log = new SqlConnection(constring);
                connection_log.Open();
                string SQL_INSERT_LOG = "insert into lordevio_log (id,datahora,mensagem) values ((select isnull(max(id),0)+1 from LORDEVIO_LOG),getdate(),'Erro ao tentar Atualizar Status NFe no portal ConexãoNFe através API método GET ')";
                SqlCommand command_retorno_log = new SqlCommand(SQL_INSERT_LOG, connection_log);
                command_retorno_log.ExecuteNonQuery();

            }



        }

        /// <summary>
        /// Does the same PUT-then-STATUS-1 step for service invoices, meaning rows with TIPOXML 2
        /// and an NFSe record. The API identifies the document by its number, verification code and
        /// issuer CNPJ in the body, not by a key in the URL. At most 5 rows are sent per run.
        /// </summary>
        public static void atualizastatus_conexaonfse(string constring)
        {

            string criadoPor = "importador";

            string dataCriado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            string modificadoPor = "importador";

            string dataModificado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            try 
            {

            //AUTENTICACAO CONEXÃO NFSe

            Autenticacao_ConexaoNFe autenticacao_conexaoNFe = new Autenticacao_ConexaoNFe();

            string access_token = autenticacao_conexaoNFe.autenticacao_conexaoNFe(constring);

            //ATUALIZA STATUS NO PORTAL CONEXAONFSe
            string flagErp = "true";

            // TIPOXML IN (2) is the complement of the NOT IN (2) used by the NFe/CTe method. So no
            // row is picked by both methods, and a row with NULL TIPOXML is picked by neither.
            string SQLStatus = @"SELECT TOP 5 C.USUARIOCRIACAO 
                                   ,D.NOME
                                   ,C.RECCREATEDON AS DATAH
                                   ,A.CHAVEACESSO
                                   ,A.TIPO
                                   ,A.STATUS
                                   ,E.NUMERONFE
								   ,E.CODIGOVERIFICACAO
								   ,E.CNPJ_EMISSOR
                                    FROM       LORDEVIO_API  A (NOLOCK)
                                    INNER JOIN TNFEENTRADA B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                    INNER JOIN TMOV        C (NOLOCK) ON B.CODCOLIGADA = C.CODCOLIGADA AND B.IDMOV = C.IDMOV
                                    INNER JOIN GUSUARIO    D (NOLOCK) ON C.USUARIOCRIACAO = D.CODUSUARIO
                                    INNER JOIN LORDEVIO_NFSE E (NOLOCK) ON E.CHAVEACESSO = B.CHAVEACESSO
                                    WHERE A.STATUS = 0
                                      AND B.TIPOXML IN (2)";

            using SqlConnection connection = new SqlConnection(constring);
            SqlCommand comm = new SqlCommand(SQLStatus, connection);
            connection.Open();
            // Besides the six columns listed in the note, columns 6 to 8 hold the NFSe number, the
            // verification code and the issuer CNPJ.
            SqlDataReader reader = comm.ExecuteReader(); //0 - CODUSUARIOCRIACAO / 1 - NOMEUSUARIO / 2 - DATAH / 3 - CHAVEACESSO / 4 - TIPO / 5 - STATUS

        while (reader.Read())
        {
            string codUsuarioErp = reader.GetString(0);
            string nomeUsuarioErp = reader.GetString(1);
            DateTime timestamp = reader.GetDateTime(2);
            string chaveAcesso = reader.GetString(3);
            string tipo = reader.GetString(4);
            int status_bd = reader.GetInt32(5);
            // These three values must be non-NULL. A NULL in any of them throws, and the empty
            // catch below ends the run.
            string numeroNfse = reader.GetString(6);
            string codigoVerificacao = reader.GetString(7);
            string cnpjPrestador = reader.GetString(8);
            string retorno = "";

            // Same conversion as in the NFe method: 3 hours are added before the milliseconds
            // since 1970-01-01 are counted.
            timestamp = timestamp.AddHours(3);
            //converter timestamp para milis
            Int64 milis = (Int64)timestamp.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            string timestamp_conversao = milis.ToString();

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + access_token);

                // The three extra fields are joined into the JSON as quoted strings, in the same
                // way as the user fields.
                var body = "{" +
                           "\"flagErp\": " + flagErp +
                           ",\"codUsuarioErp\": " + "\"" + codUsuarioErp + "\"" +
                           ",\"nomeUsuarioErp\": " + "\"" + nomeUsuarioErp + "\"" +
                           ",\"data\": " + "\"" + timestamp_conversao + "\"" +
                           ",\"numeroNfse\": " + "\"" + numeroNfse + "\"" +
                           ",\"codigoVerificacao\": " + "\"" + codigoVerificacao + "\"" +
                           ",\"cnpjPrestador\": " + "\"" + cnpjPrestador + "\"" +
                           "}";


                var content = new StringContent(body, Encoding.UTF8, "application/json");
                // Unlike the NFe PUT, the URL is the same for every row. The document is chosen
                // only by the body fields.
                var response = client.PutAsync($"https://api.conexaonfe.com.br/v1/dfes-lancamento-erp/nfse", content).Result;
                    retorno = "Atualiza status: " + response.Content.ReadAsStringAsync().Result;
                    //Insere na tabela de RETORNO_API
                    SqlConnection connection_retorno = new SqlConnection(constring);
                    connection_retorno.Open();
                    string SQL_INSERT = @"INSERT INTO LORDEVIO_API_RETORNO (ID,CHAVEACESSO,RETORNO,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                 SELECT (SELECT ISNULL(MAX(ID),1) FROM LORDEVIO_API_RETORNO)+1 AS ID
                                        ,@CHAVEACESSO
                                        ,@RETORNO
                                        ,@RECCREATEDBY
                                        ,@RECCREATEDON
                                        ,@RECMODIFIEDBY
                                        ,@RECMODIFIEDON";
                    SqlCommand command_retorno = new SqlCommand(SQL_INSERT, connection_retorno);
                    command_retorno.Parameters.AddWithValue("@CHAVEACESSO", chaveAcesso);
                    command_retorno.Parameters.AddWithValue("@RETORNO", retorno);
                    command_retorno.Parameters.AddWithValue("@RECCREATEDBY", criadoPor);
                    command_retorno.Parameters.AddWithValue("@RECCREATEDON", dataCriado);
                    command_retorno.Parameters.AddWithValue("@RECMODIFIEDBY", modificadoPor);
                    command_retorno.Parameters.AddWithValue("@RECMODIFIEDON", dataModificado);
                    command_retorno.ExecuteNonQuery();
                    connection_retorno.Close();

                    // Só marca o status quando a API aceitou; senão o registro volta na próxima execução
                    if (response.IsSuccessStatusCode)
                    using (SqlConnection connection_UPDATE = new SqlConnection(constring))
                    {
                        connection_UPDATE.Open();
                        // Moves the row to STATUS 1, which is the status the manifesto method
                        // reads.
                        string SQL_UPDATE_STATUS = @"UPDATE LORDEVIO_API SET STATUS = 1 WHERE CHAVEACESSO = @CHAVEACESSO AND TIPO = @TIPO";
                        SqlCommand command_update_status = new SqlCommand(SQL_UPDATE_STATUS, connection_UPDATE);
                        command_update_status.Parameters.AddWithValue("@CHAVEACESSO", chaveAcesso);
                        command_update_status.Parameters.AddWithValue("@TIPO", tipo);
                        command_update_status.ExecuteNonQuery();
                    }
                 

                }
            }

            }
            catch(Exception er1)
            {



            }

        }

        /// <summary>
        /// Sends a manifest event for each row that has reached STATUS 1. Each POST carries the
        /// access key, the event code 210200, the creation time and the creating user. After a 2xx
        /// reply the row is moved to STATUS 2, so it isn't sent again. The query has no TOP limit
        /// and doesn't check the document type, so NFe, CTe and NFSe rows at STATUS 1 are all sent.
        /// </summary>
        public static void manifesto(string constring)
        {

            string criadoPor = "importador";

            string dataCriado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            string modificadoPor = "importador";

            string dataModificado = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            try 
            {

            //AUTENTICACAO CONEXÃO NFe

            Autenticacao_ConexaoNFe autenticacao_conexaoNFe = new Autenticacao_ConexaoNFe();

            string access_token = autenticacao_conexaoNFe.autenticacao_conexaoNFe(constring);

            //1.0.	POST/manifesto Lançar evento no Conexão NF-e

            // Realiza Manifesto

            string SQLMANIFESTO = @"SELECT C.USUARIOCRIACAO 
                                   ,D.NOME
                                   ,C.RECCREATEDON AS DATAH
                                   ,A.CHAVEACESSO
                                   ,A.TIPO
                                   ,A.STATUS
                                    FROM       LORDEVIO_API  A (NOLOCK)
                                    INNER JOIN TNFEENTRADA B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                    INNER JOIN TMOV        C (NOLOCK) ON B.CODCOLIGADA = C.CODCOLIGADA AND B.IDMOV = C.IDMOV
                                    INNER JOIN GUSUARIO    D (NOLOCK) ON C.USUARIOCRIACAO = D.CODUSUARIO
                                    WHERE A.STATUS = 1";
            using SqlConnection connection_manifesto = new SqlConnection(constring);
            SqlCommand command_manifesto = new SqlCommand(SQLMANIFESTO, connection_manifesto);
            connection_manifesto.Open();
            SqlDataReader reader_manifesto = command_manifesto.ExecuteReader(); //0 - CODUSUARIOCRIACAO / 1 - NOMEUSUARIO / 2 - DATAH / 3 - CHAVEACESSO / 4 - TIPO / 5 - STATUS

        while (reader_manifesto.Read())
        {
            string codUsuarioErp = reader_manifesto.GetString(0);
            string nomeUsuarioErp = reader_manifesto.GetString(1);
            DateTime timestamp = reader_manifesto.GetDateTime(2);
            string chaveAcesso = reader_manifesto.GetString(3);
            string tipo = reader_manifesto.GetString(4);
            int status_bd = reader_manifesto.GetInt32(5);
            string retorno = "";

            // The time is converted exactly as in the status methods, so both calls report the
            // same instant for a row.
            timestamp = timestamp.AddHours(3);
            //converter timestamp para milis
            Int64 milis = (Int64)timestamp.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            string timestamp_conversao = milis.ToString();

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + access_token);

                // The event code and description are fixed, and justificativa is sent as an empty
                // string. Only the key, the time and the user change from row to row.
                var body = "{" +
                           "\"chaveAcessoNFe\": " + "\"" + chaveAcesso + "\"" +
                           ",\"codTipoEvento\": \"210200\"" + //TIPO DE EVENTO CFE TABELA 7.0
                           ",\"data\": " + "\"" + timestamp_conversao + "\"" +
                           ",\"codUsuarioErp\": " + "\"" + codUsuarioErp + "\"" +
                           ",\"nomeUsuarioErp\": " + "\"" + nomeUsuarioErp + "\"" +
                           ",\"descricao\":\"Lançado via API\"" +
                           ",\"justificativa\": \"\"" +
                           "}";

                var content = new StringContent(body, Encoding.UTF8, "application/json");
                // Reading .Result blocks, so the manifest calls run one after another.
                var response = client.PostAsync($"https://api.conexaonfe.com.br/v1/manifesto", content).Result;

                        // As in the other methods, the reply is stored before the success check,
                        // so rejected manifests are recorded too.
                        retorno = "Manifesto: " + response.Content.ReadAsStringAsync().Result;
                    //Insere na tabela de RETORNO_API
                    SqlConnection connection_retorno = new SqlConnection(constring);
                    connection_retorno.Open();
                    string SQL_INSERT = @"INSERT INTO LORDEVIO_API_RETORNO (ID,CHAVEACESSO,RETORNO,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                 SELECT (SELECT ISNULL(MAX(ID),1) FROM LORDEVIO_API_RETORNO)+1 AS ID
                                        ,@CHAVEACESSO
                                        ,@RETORNO
                                        ,@RECCREATEDBY
                                        ,@RECCREATEDON
                                        ,@RECMODIFIEDBY
                                        ,@RECMODIFIEDON";
                    SqlCommand command_retorno = new SqlCommand(SQL_INSERT, connection_retorno);
                    command_retorno.Parameters.AddWithValue("@CHAVEACESSO", chaveAcesso);
                    command_retorno.Parameters.AddWithValue("@RETORNO", retorno);
                    command_retorno.Parameters.AddWithValue("@RECCREATEDBY", criadoPor);
                    command_retorno.Parameters.AddWithValue("@RECCREATEDON", dataCriado);
                    command_retorno.Parameters.AddWithValue("@RECMODIFIEDBY", modificadoPor);
                    command_retorno.Parameters.AddWithValue("@RECMODIFIEDON", dataModificado);
                    command_retorno.ExecuteNonQuery();
                    connection_retorno.Close();

                    // Só marca o status quando a API aceitou; senão o registro volta na próxima execução
                    if (response.IsSuccessStatusCode)
                    using (SqlConnection connection_UPDATE = new SqlConnection(constring))
                    {
                        connection_UPDATE.Open();
                        // STATUS 2 takes the row out of the STATUS = 1 query, so each key is
                        // manifested only once after it is accepted.
                        string SQL_UPDATE_STATUS = @"UPDATE LORDEVIO_API SET STATUS = 2 WHERE CHAVEACESSO = @CHAVEACESSO AND TIPO = @TIPO";
                        SqlCommand command_update_status = new SqlCommand(SQL_UPDATE_STATUS, connection_UPDATE);
                        command_update_status.Parameters.AddWithValue("@CHAVEACESSO", chaveAcesso);
                        command_update_status.Parameters.AddWithValue("@TIPO", tipo);
                        command_update_status.ExecuteNonQuery();
                    }
                    

                }
            }

            }
            catch(Exception er1)
            {

            }

        }


    }
}
