/*
 * Maintains the importer's SQL Server tables through static methods that each take a connection
 * string, open their own connections and run fixed T-SQL. Cria_Chaves seeds missing
 * LORDEVIO_CONFIG keys. Atualiza_Registros recomputes STATUS_IMPORTACAO on the NFe, NFSe and CTe
 * tables in a sequence where later updates overwrite earlier ones. The other methods clear, tune,
 * check, archive or reshape the same tables. The class holds no fields, so the database is the
 * only shared state: config keys written by one method are cleared or deleted by another, which
 * makes the order of calls matter. Many steps discard their exceptions so the next statement still
 * runs.
 */
using System;

using System.Data;
using System.Data.SqlClient;

namespace Importacao_XML

{
    /// <summary>
    /// Declares no fields, and every method in it is public static, so nothing carries over between
    /// calls except what the SQL leaves behind in the database. Callers pass the same connection
    /// string to each method, and each method builds its own SqlConnection objects from it.
    /// </summary>
    class Atualiza_Reg
    {
        #region Criar Chave AMBIENTE
        /// <summary>
        /// Inserts each listed LORDEVIO_CONFIG key with its default VALOR when no row with that
        /// CHAVE exists, then removes four keys. Each insert is guarded by IF NOT EXISTS, so a
        /// second call changes nothing for keys already present and does not overwrite a value set
        /// in the database. A key deleted elsewhere comes back with its default on the next call.
        /// Examples are RESETTNFE, deleted by ResetTNFEENTRADA, and RESETAPI, deleted by ResetAPI.
        /// </summary>
        public static void Cria_Chaves(string constring)
        {
            // Open runs before the try block. An unreachable server or a bad connection string
            // therefore throws out of this method to the caller, while errors raised by the batch
            // itself are caught below. The same split between Open outside the try and commands
            // inside it appears in several methods of this class.
            SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();

            try
            {

                // One batch holds an IF NOT EXISTS / INSERT pair per key, so a single round-trip
                // seeds the whole set. Most flags start at '0'. DESABILITA_NFCE,
                // DESABILITA_EVENTOS_CTE, DESABILITA_TRIBUTO_NFE, DESABILITA_UTILITIES, CICLOS and
                // CHAVENACIONAL_NFSE start at '1'. ATUALIZA_STATS starts at '2', LIMITEITENS at
                // '1000' and NUMERO_NFSE at '9'. Atualiza_Stats later writes 0 into
                // ATUALIZA_STATS, and ExpXML reads EXPURGO_DIAS, whose seeded '0' archives with no
                // day margin.
                string sqlString = @"IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'AMBIENTE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('AMBIENTE', 'QIVE') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'RESETNFE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('RESETNFE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'RESETNFSE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('RESETNFSE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'RESETCTE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('RESETCTE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'CADFOR_AUTO')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('CADFOR_AUTO', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_NFE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_NFE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_NFCE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_NFCE', '1') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_NFSE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_NFSE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_CTE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_CTE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_EVENTOS')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_EVENTOS', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_EVENTOS_NFSE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_EVENTOS_NFSE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_EVENTOS_CTE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_EVENTOS_CTE', '1') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_TNFEENTRADA')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_TNFEENTRADA', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_STATUS')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_STATUS', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'ITEM_NFE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('ITEM_NFE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'RESETTNFE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('RESETTNFE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_API')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_API', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_ATUREG')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_ATUREG', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_TRIBUTO_NFE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_TRIBUTO_NFE', '1') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DESABILITA_UTILITIES')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DESABILITA_UTILITIES', '1') 
                                            END


                                                                                      

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'RESETAPI')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('RESETAPI', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'ATUALIZA_STATS')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('ATUALIZA_STATS', '2') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'ATUALIZA_IDX')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('ATUALIZA_IDX', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'CICLOS')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('CICLOS', '1') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'MANIFESTO')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('MANIFESTO', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'EXPURGO_DIAS')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('EXPURGO_DIAS', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'ID')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('ID', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'KEY')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('KEY', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'MANIFESTO_DATAINICIAL')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('MANIFESTO_DATAINICIAL', '01/01/2025') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'NUMERO_NFSE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('NUMERO_NFSE', '9') 
                                            END

                                          
                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'DATAINICIO')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('DATAINICIO', '01/01/2025') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'ATUALIZA_STATUS_PORTAL')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('ATUALIZA_STATUS_PORTAL', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'TPNF_ENTRADA')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('TPNF_ENTRADA', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'ATUALIZA_MD')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('ATUALIZA_MD', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM LORDEVIO_CONFIG WHERE CHAVE = 'LIMITEITENS')
                                            BEGIN
                                                INSERT INTO LORDEVIO_CONFIG (CHAVE, VALOR) VALUES ('LIMITEITENS', '1000') 
                                            END

                                           
                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'FLAG_ERP')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('FLAG_ERP', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'RPS_NFSE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('RPS_NFSE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'CHAVENACIONAL_NFSE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('CHAVENACIONAL_NFSE', '1') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'MANIFESTO_STATUS_MOVIMENTO')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('MANIFESTO_STATUS_MOVIMENTO', 'F') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'CURSOR_EVENTS')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('CURSOR_EVENTS', '0') 
                                            END
                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'CURSOR_EVENTS_CTE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('CURSOR_EVENTS_CTE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'CURSOR_EVENTS_NFSE')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('CURSOR_EVENTS_NFSE', '0') 
                                            END

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'EVENTOS_TODOS')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('EVENTOS_TODOS', '0') 
                                            END

                                          

                                            IF NOT EXISTS (SELECT 1 FROM lordevio_config WHERE CHAVE = 'UTILITIES_ANO_MES')
                                            BEGIN
                                                INSERT INTO lordevio_config (CHAVE, VALOR) VALUES ('UTILITIES_ANO_MES', (SELECT CONVERT(VARCHAR(4), YEAR(GETDATE())) + RIGHT('0' + CONVERT(VARCHAR(2), MONTH(GETDATE())), 2))) 
                                            END

                                            DELETE FROM LORDEVIO_CONFIG WHERE CHAVE IN ('CONEXAONFE_ID','CONEXAONFE_MANIFESTO','CONEXAONFE_ULTIMOID','DESABILITA_BOLETOS')



                                            ";

                // UTILITIES_ANO_MES is the one computed default. It is the four-digit year of
                // GETDATE() followed by the month padded through RIGHT('0' + month, 2), so month 3
                // gives '03' and month 11 stays '11', making a six-character year-month string.
                // The closing DELETE removes CONEXAONFE_ID, CONEXAONFE_MANIFESTO,
                // CONEXAONFE_ULTIMOID and DESABILITA_BOLETOS on every call. GeraLog still checks
                // the first three, so after this method runs those checks log their error IDs.
                SqlCommand command = new SqlCommand(sqlString, sqlConn);
                // ExecuteNonQuery sends the whole seeding batch at once. An exception raised here
                // is caught and discarded by the empty catch, so the caller gets no sign that
                // seeding did not complete and simply carries on with whatever keys exist.
                command.ExecuteNonQuery();
                sqlConn.Close();
            }
            catch (Exception ex)
            {
            }
        }
        #endregion

        #region Atualizar Registros
        /// <summary>
        /// Recomputes STATUS_IMPORTACAO, RECMODIFIEDBY and RECMODIFIEDON on the NFe, NFSe and CTe
        /// tables, and some TNFEENTRADA and LORDEVIO_XML fields, by running a fixed list of UPDATE
        /// and DELETE statements in order. For rows matched by more than one statement, the later
        /// one wins, so the order is the priority. The sequence is: missing supplier or
        /// transporter, imported into TNFEENTRADA, cancellation events, integrated to a movement,
        /// missing branch, then manifest confirmed. No transaction spans the steps.
        /// </summary>
        public static void Atualiza_Registros(string constring)
        {
            // These literal texts are the values written to STATUS_IMPORTACAO. Other statements in
            // this class compare against the same words typed inline: 'Evento de Cancelamento' in
            // the TNFEENTRADA cancellation step, 'Integrado a movimento' and 'Importado
            // TNFEENTRADA' in the NFSe steps, and three of them in ExpXML. Changing a text here
            // without the inline copies makes those comparisons stop matching.
            string statusFilialNaoCadastrada = "Filial não cadastrada";
            string statusFornecedorNaoCadastrado = "Fornecedor não cadastrado";
            string statusImportadoTNFEENTRADA = "Importado TNFEENTRADA";
            string statusEventoCancelamento = "Evento de Cancelamento";
            // 'Integrado a movimento' is one of the three statuses ExpXML requires before a note
            // can be archived and deleted. There it is typed as a literal, so both places must
            // keep the exact same spelling and accents.
            string statusIntegradoMovimento = "Integrado a movimento";
            // 'Manifesto Confirmado' is written only by the two LORDEVIO_API steps near the end of
            // this method. It is also the third status ExpXML accepts for archiving.
            string statusManifestoConfirmado = "Manifesto Confirmado";
            // Used only by the CTe transporter check. NFe and NFSe rows with an unknown issuer get
            // the supplier status instead, so a CTe and an NFe from the same unregistered company
            // end with different texts.
            string statusTransportadoraNaoCadastrada = "Transportadora não cadastrada";
            // Written to RECMODIFIEDBY on every status change in this run. The same 'importador'
            // text is the RECCREATEDBY filter in the TNFEENTRADA deletes, the cancellation step
            // and the reset methods. That filter is how those statements pick out rows this
            // importer created.
            string recmodifiedby = "importador";
            // Taken once, so every row touched in this run gets the same RECMODIFIEDON. It is sent
            // as text shaped yyyy/MM/dd HH:mm:ss on a 24-hour clock, and the server converts it to
            // the column type. In a .NET custom format the '/' is replaced by the current
            // culture's date separator, so the exact characters depend on the machine's culture.
            string recmodifiedon = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            // Each step below opens a fresh connection from the same string and closes it after
            // its catch block. A failing UPDATE therefore does not leave its connection open for
            // the next step. SqlClient pooling normally reuses the same physical connection across
            // these open and close pairs.
            SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();

            try
            {

                // Marks NFe rows whose issuer is not a supplier of the receiving company. The
                // derived table strips '.', '/' and '-' from FCFO.CGCCFO, so '11.222.333/0001-44'
                // becomes '11222333000144'. The note's CNPJ_EMISSOR is stripped the same way
                // before comparing. The match also requires FCFO.CODCOLIGADA to be a company whose
                // stripped GFILIAL.CGC equals CNPJ_DESTINATARIO as stored. With the LEFT JOIN,
                // f.cgccfo IS NULL means no such supplier row was found.
                string sqlString = @"
                                        UPDATE z
                                        SET 
                                            z.STATUS_IMPORTACAO = @Status,
                                            z.RECMODIFIEDBY     = @recmodifiedby,
                                            z.RECMODIFIEDON     = @recmodifiedon
                                        FROM LORDEVIO_NFE z WITH (NOLOCK)
                                        LEFT JOIN (
                                            SELECT DISTINCT 
                                                REPLACE(REPLACE(REPLACE(cgccfo, '.', ''), '/', ''), '-', '') AS cgccfo,FCFO.CODCOLIGADA
                                            FROM FCFO WITH (NOLOCK)
                                        ) f 
                                            ON f.cgccfo = REPLACE(REPLACE(REPLACE(z.CNPJ_EMISSOR, '.', ''), '/', ''), '-', '')
                                            AND F.CODCOLIGADA IN (SELECT CODCOLIGADA FROM GFILIAL WITH (NOLOCK) WHERE REPLACE(REPLACE(REPLACE(CGC, '.', ''), '/', ''), '-', '') = Z.CNPJ_DESTINATARIO )
                                        WHERE 
                                            f.cgccfo IS NULL
                                            AND z.STATUS_IMPORTACAO NOT IN (
                                                @Status,
                                                'Ag.Manifesto Desconhecimento',
                                                'Manifesto Desconhecimento',
                                                'Ag.Manifesto Não Realizada',
                                                'Manifesto Não Realizada'
                                            );
                                    ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn))
                {
                    // @Status is both the value written and the first entry of the NOT IN list, so
                    // rows already holding it are left alone, as are the four manifest statuses.
                    // Rows whose STATUS_IMPORTACAO is NULL are not updated either, because NOT IN
                    // compared with NULL yields unknown rather than true.
                    cmd.Parameters.AddWithValue("@Status", statusFornecedorNaoCadastrado);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
           catch(Exception ex)
            {

            }
            sqlConn.Close();



            SqlConnection sqlConn3 = new SqlConnection(constring);
            sqlConn3.Open();
            try
            {
                // Same supplier check for NFSe rows, with two differences. First, the note's
                // cnpj_emissor is compared exactly as stored, so it matches the stripped FCFO
                // value only when it already holds digits alone. Second, the trailing IS NOT NULL
                // states outright that rows with a NULL status are skipped.
                string sqlString = @"
                                        UPDATE z
                                        SET 
                                            z.status_importacao = @Status,
                                            z.recmodifiedby     = @recmodifiedby,
                                            z.recmodifiedon     = @recmodifiedon
                                        FROM lordevio_nfse z WITH (NOLOCK)
                                        LEFT JOIN (
                                            SELECT DISTINCT 
                                                REPLACE(REPLACE(REPLACE(cgccfo, '.', ''), '/', ''), '-', '') AS cgccfo,FCFO.CODCOLIGADA
                                            FROM fcfo WITH (NOLOCK)
                                        ) f 
                                            ON f.cgccfo = z.cnpj_emissor 
                                                AND F.CODCOLIGADA IN (SELECT CODCOLIGADA FROM GFILIAL WITH (NOLOCK) WHERE REPLACE(REPLACE(REPLACE(CGC, '.', ''), '/', ''), '-', '') = Z.CNPJ_DESTINATARIO )
                                        WHERE 
                                            f.cgccfo IS NULL
                                            AND z.status_importacao NOT IN (
                                                @Status,
                                                'Ag.Manifesto Desconhecimento',
                                                'Manifesto Desconhecimento',
                                                'Ag.Manifesto Não Realizada',
                                                'Manifesto Não Realizada'
                                            )
                                            AND z.status_importacao IS NOT NULL;
                                    ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn3))
                {
                    // The NFSe step reuses the supplier status text, so NFe and NFSe rows with an
                    // unknown issuer report it identically. The audit parameters carry the single
                    // name and timestamp taken at the top of the method.
                    cmd.Parameters.AddWithValue("@Status", statusFornecedorNaoCadastrado);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn3.Close();

            SqlConnection sqlConn2 = new SqlConnection(constring);
            sqlConn2.Open();

            try
            {

                // Transporter check for CTe. CNPJ_TRANSP, stripped of '.', '/' and '-', is looked
                // up in FCFO rows of any company, with no GFILIAL restriction as in the NFe and
                // NFSe checks. Unmatched rows get 'Transportadora não cadastrada' unless they
                // already hold it or one of the manifest statuses.
                string sqlString = @"UPDATE z
                                    SET 
                                        z.STATUS_IMPORTACAO = @Status,
                                        z.RECMODIFIEDBY     = @recmodifiedby,
                                        z.RECMODIFIEDON     = @recmodifiedon
                                    FROM LORDEVIO_CTE z WITH (NOLOCK)
                                    LEFT JOIN (
                                        SELECT DISTINCT 
                                            REPLACE(REPLACE(REPLACE(cgccfo, '.', ''), '/', ''), '-', '') AS cgccfo
                                        FROM FCFO WITH (NOLOCK)
                                    ) f ON f.cgccfo = REPLACE(REPLACE(REPLACE(z.CNPJ_TRANSP, '.', ''), '/', ''), '-', '')
                                    WHERE 
                                        f.cgccfo IS NULL
                                        AND z.STATUS_IMPORTACAO NOT IN (
                                            @Status,
                                            'Ag.Manifesto Desconhecimento',
                                            'Manifesto Desconhecimento',
                                            'Ag.Manifesto Não Realizada',
                                            'Manifesto Não Realizada'
                                        );
                                    ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn2))
                {
                    cmd.Parameters.AddWithValue("@Status", statusTransportadoraNaoCadastrada);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn2.Close();


            SqlConnection sqlConn4 = new SqlConnection(constring);
            sqlConn4.Open();

            try
            {
                // Marks NFe rows that have a TNFEENTRADA entry with the same CHAVEACESSO. There is
                // no WHERE on the current status, so this overwrites any earlier value, including
                // the manifest statuses and the 'Fornecedor não cadastrado' set at the start. For
                // example, an NFe with an unknown supplier but a TNFEENTRADA row ends this step as
                // 'Importado TNFEENTRADA'.
                string sqlString = @"UPDATE z
                                        SET 
                                            z.STATUS_IMPORTACAO = @Status,
                                            z.RECMODIFIEDBY     = @recmodifiedby,
                                            z.RECMODIFIEDON     = @recmodifiedon
                                        FROM LORDEVIO_NFE z WITH (NOLOCK)
                                        INNER JOIN TNFEENTRADA t WITH (NOLOCK) 
                                            ON z.CHAVEACESSO = t.CHAVEACESSO;
                                        ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn4))
                {
                    // This statement has no exclusion list, so @Status is used only as the value
                    // written. The two audit parameters are the same as in every other status
                    // update of this run.
                    cmd.Parameters.AddWithValue("@Status", statusImportadoTNFEENTRADA);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn4.Close();
            #region Evento de Cancelamento, Importado TNFEENTRADA ou Integrado a Movimento.

            SqlConnection sqlConn5 = new SqlConnection(constring);
            sqlConn5.Open();

            try
            {

                // NFSe rows are matched to TNFEENTRADA on the first 45 characters of both keys
                // plus NUMERONFE = NUMERO, ignoring entries whose STATUS is 'C'. Two keys that
                // differ only from character 46 onward count as equal here, so the note number is
                // what tells them apart. There is no filter on the current status either.
                string sqlString = @"UPDATE z
                                            SET 
                                                z.STATUS_IMPORTACAO = @Status,
                                                z.RECMODIFIEDBY     = @recmodifiedby,
                                                z.RECMODIFIEDON     = @recmodifiedon
                                            FROM LORDEVIO_NFSE z WITH (NOLOCK)
                                            INNER JOIN TNFEENTRADA t WITH (NOLOCK) 
                                                ON LEFT(z.CHAVEACESSO, 45) = LEFT(t.CHAVEACESSO, 45)
                                               AND z.NUMERONFE = t.NUMERO  AND t.STATUS <> 'C';
                                            ";

                SqlCommand cmd = new SqlCommand(sqlString, sqlConn5);
                cmd.Parameters.AddWithValue("@Status", statusImportadoTNFEENTRADA);
                cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            sqlConn5.Close();

            SqlConnection sqlConn6 = new SqlConnection(constring);
            sqlConn6.Open();

            try
            {

                // CTe rows with a TNFEENTRADA entry for the same key become 'Importado
                // TNFEENTRADA'. The WHERE puts IS NULL next to <> @Status because <> alone yields
                // unknown for a NULL status, and those rows would otherwise be skipped.
                string sqlString = @"UPDATE z
                                        SET 
                                            z.STATUS_IMPORTACAO = @Status,
                                            z.RECMODIFIEDBY     = @recmodifiedby,
                                            z.RECMODIFIEDON     = @recmodifiedon
                                        FROM LORDEVIO_CTE z WITH (NOLOCK)
                                        INNER JOIN TNFEENTRADA t WITH (NOLOCK) 
                                            ON z.CHAVEACESSO = t.CHAVEACESSO
                                        WHERE z.STATUS_IMPORTACAO <> @Status OR z.STATUS_IMPORTACAO IS NULL;
                                            ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn6))
                {
                    cmd.Parameters.AddWithValue("@Status", statusImportadoTNFEENTRADA);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn6.Close();


            SqlConnection sqlConn7 = new SqlConnection(constring);
            sqlConn7.Open();

            try
            {

                // Marks NFe rows as 'Evento de Cancelamento' when LORDEVIO_EVENTOS has an event
                // for the same key. That event must either have an EVENTO code in the listed set
                // or a DESCEVENTO text equal to one of the listed descriptions. The four manifest
                // statuses are protected. Rows whose status is NULL are not matched, because NOT
                // IN against NULL is unknown.
                string sqlString = @"UPDATE a
                                                SET 
                                                    a.STATUS_IMPORTACAO = @Status,
                                                    a.RECMODIFIEDBY     = @recmodifiedby,
                                                    a.RECMODIFIEDON     = @recmodifiedon
                                                FROM LORDEVIO_NFE a WITH (NOLOCK)
                                                INNER JOIN LORDEVIO_EVENTOS b WITH (NOLOCK)
                                                    ON a.CHAVEACESSO = b.CHAVEACESSO
                                                WHERE 
                                                    (
                                                        b.EVENTO IN (
                                                            '110111',
                                                            '210220',
                                                            '210240',
                                                            '110140'
                                                        )
                                                        OR
                                                        b.DESCEVENTO IN (
                                                            'Desconhecimento da Operacao',
                                                            'Cancelamento homologado',
                                                            'Cancelamento registrado',
                                                            'Cancelamento',
                                                            'Operacao nao Realizada'
                                                        )
                                                    )
                                                    AND a.STATUS_IMPORTACAO NOT IN (
                                                        @Status,
                                                        'Ag.Manifesto Desconhecimento',
                                                        'Manifesto Desconhecimento',
                                                        'Ag.Manifesto Não Realizada',
                                                        'Manifesto Não Realizada'
                                                    )
                                                    AND (a.STATUS_IMPORTACAO IS NULL OR a.STATUS_IMPORTACAO <> @Status);
                                                ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn7))
                {
                    // Parameters belong to each SqlCommand instance and do not carry over between
                    // commands on the same connection. That is why the nested commands below bind
                    // the same three values again.
                    cmd.Parameters.AddWithValue("@Status", statusEventoCancelamento);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
                // The two NFSe updates sit in their own nested try blocks, so a failure in either
                // is discarded. Execution then continues with the CTe update on the same
                // connection.
                try
                {
                    // Matches NFSe rows through CHAVEACESSONACIONAL against
                    // LORDEVIO_EVENTOS_NFSE.CHAVEACESSO, taking only events whose DESCRICAO is
                    // exactly 'Cancelamento de NFS-e'. Unlike the NFe step, the manifest statuses
                    // are not protected here; only rows already holding @Status, or a NULL status,
                    // are left alone.
                    string sqlString3 = @"UPDATE a
                                                SET 
                                                    a.STATUS_IMPORTACAO = @Status,
                                                    a.RECMODIFIEDBY     = @recmodifiedby,
                                                    a.RECMODIFIEDON     = @recmodifiedon
                                                FROM LORDEVIO_NFSE a WITH (NOLOCK)
                                                INNER JOIN LORDEVIO_EVENTOS_NFSE b WITH (NOLOCK)
                                                    ON a.CHAVEACESSONACIONAL = b.CHAVEACESSO
                                                WHERE 
                                                    (
                                                        b.DESCRICAO IN ('Cancelamento de NFS-e')
                                                    )
                                                    AND a.STATUS_IMPORTACAO NOT IN (@Status)
                                                    AND (a.STATUS_IMPORTACAO IS NULL OR a.STATUS_IMPORTACAO <> @Status);


                                                ";

                    // The commands run one after another on sqlConn7. Each ExecuteNonQuery
                    // completes before the next command is created, so one open connection serves
                    // all four statements in this block.
                    using (SqlCommand cmd = new SqlCommand(sqlString3, sqlConn7))
                    {
                        cmd.Parameters.AddWithValue("@Status", statusEventoCancelamento);
                        cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                        cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {

                }
                try
                {
                    // Repeats the NFSe cancellation test joined on the note's own CHAVEACESSO.
                    // Between the two statements, a note is caught whether the event row stores
                    // its national key or its regular key.
                    string sqlString2 = @"UPDATE a
                                                SET 
                                                    a.STATUS_IMPORTACAO = @Status,
                                                    a.RECMODIFIEDBY     = @recmodifiedby,
                                                    a.RECMODIFIEDON     = @recmodifiedon
                                                FROM LORDEVIO_NFSE a WITH (NOLOCK)
                                                INNER JOIN LORDEVIO_EVENTOS_NFSE b WITH (NOLOCK)
                                                    ON a.CHAVEACESSO = b.CHAVEACESSO
                                                WHERE 
                                                    (
                                                        b.DESCRICAO IN ('Cancelamento de NFS-e')
                                                    )
                                                    AND a.STATUS_IMPORTACAO NOT IN (@Status)
                                                    AND (a.STATUS_IMPORTACAO IS NULL OR a.STATUS_IMPORTACAO <> @Status);


                                                ";

                    using (SqlCommand cmd = new SqlCommand(sqlString2, sqlConn7))
                    {
                        cmd.Parameters.AddWithValue("@Status", statusEventoCancelamento);
                        cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                        cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                        cmd.ExecuteNonQuery();
                    }

                }
                catch (Exception ex)
                {

                }
                // CTe cancellations come from LORDEVIO_EVENTOS_CTE, using a one-code EVENTO list
                // plus the same description list as the NFe step. This statement is in the outer
                // try, not a nested one. If the NFe cancellation update above throws, this CTe
                // update does not run in that call.
                string sqlString4 = @"UPDATE a
                                            SET 
                                                a.STATUS_IMPORTACAO = @Status,
                                                a.RECMODIFIEDBY     = @recmodifiedby,
                                                a.RECMODIFIEDON     = @recmodifiedon
                                            FROM LORDEVIO_CTE a WITH (NOLOCK)
                                            INNER JOIN LORDEVIO_EVENTOS_CTE b WITH (NOLOCK)
                                                ON a.CHAVEACESSO = b.CHAVEACESSO
                                            WHERE 
                                                (
                                                    b.EVENTO IN (
                                                        '110111'
                                                    )
                                                    OR
                                                    b.DESCEVENTO IN (
                                                        'Desconhecimento da Operacao',
                                                        'Cancelamento homologado',
                                                        'Cancelamento registrado',
                                                        'Cancelamento',
                                                        'Operacao nao Realizada'
                                                    )
                                                )
                                                AND a.STATUS_IMPORTACAO NOT IN (
                                                    @Status,
                                                    'Ag.Manifesto Desconhecimento',
                                                    'Manifesto Desconhecimento',
                                                    'Ag.Manifesto Não Realizada',
                                                    'Manifesto Não Realizada'
                                                )
                                                AND (a.STATUS_IMPORTACAO IS NULL OR a.STATUS_IMPORTACAO <> @Status);
                                             ";

                using (SqlCommand cmd = new SqlCommand(sqlString4, sqlConn7))
                {
                    cmd.Parameters.AddWithValue("@Status", statusEventoCancelamento);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }

            sqlConn7.Close();


            SqlConnection sqlConn11 = new SqlConnection(constring);
            sqlConn11.Open();

            try
            {

                // CTe rows also take 'Evento de Cancelamento' from LORDEVIO_EVENTOS when it holds
                // event '110111' for the same key. The explicit IS NULL ahead of NOT IN lets rows
                // with no status yet be marked, which the earlier cancellation statements do not
                // allow.
                string sqlString = @"
                                    UPDATE a
                                    SET 
                                        a.STATUS_IMPORTACAO = @Status,
                                        a.RECMODIFIEDBY     = @recmodifiedby,
                                        a.RECMODIFIEDON     = @recmodifiedon
                                    FROM LORDEVIO_CTE a WITH (NOLOCK)
                                    INNER JOIN LORDEVIO_EVENTOS b WITH (NOLOCK)
                                        ON a.CHAVEACESSO = b.CHAVEACESSO
                                    WHERE 
                                        (b.EVENTO IN ('110111') )
                                        
                                        AND (
                                            a.STATUS_IMPORTACAO IS NULL OR
                                            a.STATUS_IMPORTACAO NOT IN (
                                                @Status,
                                                'Ag.Manifesto Desconhecimento',
                                                'Manifesto Desconhecimento',
                                                'Ag.Manifesto Não Realizada',
                                                'Manifesto Não Realizada'
                                            ) );";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn11))
                {
                    cmd.Parameters.AddWithValue("@Status", statusEventoCancelamento);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn11.Close();

            SqlConnection sqlConn12 = new SqlConnection(constring);
            sqlConn12.Open();

            try
            {

                // Sets TNFEENTRADA.STATUS to 'C' for entries with no IDMOV whose key has a
                // cancellation event. The event is tested with the same code and description lists
                // as the NFe step. Entries already tied to a movement keep their status.
                string sqlString = @"UPDATE a
                                                SET 
                                                    a.STATUS         = 'C',
                                                    a.RECMODIFIEDBY  = @recmodifiedby,
                                                    a.RECMODIFIEDON  = @recmodifiedon
                                                FROM TNFEENTRADA a WITH (NOLOCK)
                                                INNER JOIN LORDEVIO_EVENTOS b WITH (NOLOCK)
                                                    ON a.CHAVEACESSO = b.CHAVEACESSO
                                                WHERE 
                                                    a.IDMOV IS NULL
                                                    AND (
                                                        b.EVENTO IN (
                                                            '110111',
                                                            '210220',
                                                            '210240',
                                                            '110140'
                                                        )
                                                        OR
                                                        b.DESCEVENTO IN (
                                                            'Desconhecimento da Operacao',
                                                            'Cancelamento homologado',
                                                            'Cancelamento registrado',
                                                            'Cancelamento',
                                                            'Operacao nao Realizada'
                                                        )
    
                                                    );
                                                ";

                // Only the two audit parameters are bound, because the SET writes the literal 'C'
                // instead of a status parameter.
                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn12))
                {
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn12.Close();


            SqlConnection sqlConn13 = new SqlConnection(constring);
            sqlConn13.Open();

            try
            {

                // NFe rows whose TNFEENTRADA entry has an IDMOV become 'Integrado a movimento'.
                // Running after the import and cancellation steps, this overrides both: a note
                // marked 'Importado TNFEENTRADA' or 'Evento de Cancelamento' ends as integrated
                // once its entry carries a movement. Manifest statuses and NULL statuses are not
                // touched.
                string sqlString = @"UPDATE B
                                            SET 
                                                B.STATUS_IMPORTACAO = @Status,
                                                B.RECMODIFIEDBY    = @recmodifiedby,
                                                B.RECMODIFIEDON    = @recmodifiedon
                                            FROM TNFEENTRADA A WITH (NOLOCK)
                                            INNER JOIN LORDEVIO_NFE B WITH (NOLOCK) 
                                                ON A.CHAVEACESSO = B.CHAVEACESSO
                                            WHERE 
                                                A.IDMOV IS NOT NULL
                                                AND B.STATUS_IMPORTACAO NOT IN (
                                                    @Status,
                                                    'Ag.Manifesto Desconhecimento',
                                                    'Manifesto Desconhecimento',
                                                    'Ag.Manifesto Não Realizada',
                                                    'Manifesto Não Realizada'
                                                );
                                            ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn13))
                {
                    cmd.Parameters.AddWithValue("@Status", statusIntegradoMovimento);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn13.Close();

            SqlConnection sqlConn2a = new SqlConnection(constring);
            sqlConn2a.Open();

            try
            {

                // Same integration rule for NFSe. It joins on the full CHAVEACESSO, not the
                // 45-character prefix plus note number used by the NFSe import step, so only
                // identical keys match.
                string sqlString = @"UPDATE B
                                        SET 
                                            B.STATUS_IMPORTACAO = @Status,
                                            B.RECMODIFIEDBY    = @recmodifiedby,
                                            B.RECMODIFIEDON    = @recmodifiedon
                                        FROM TNFEENTRADA A WITH (NOLOCK)
                                        INNER JOIN LORDEVIO_NFSE B WITH (NOLOCK)
                                            ON A.CHAVEACESSO = B.CHAVEACESSO
                                        WHERE 
                                            A.IDMOV IS NOT NULL
                                            AND B.STATUS_IMPORTACAO NOT IN (
                                                @Status,
                                                'Ag.Manifesto Desconhecimento',
                                                'Manifesto Desconhecimento',
                                                'Ag.Manifesto Não Realizada',
                                                'Manifesto Não Realizada'
                                            );
                                        ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn2a))
                {
                    cmd.Parameters.AddWithValue("@Status", statusIntegradoMovimento);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn2a.Close();

            SqlConnection sqlConn2b = new SqlConnection(constring);
            sqlConn2b.Open();

            try
            {

                // Same integration rule for CTe, joined on the full key, with the same protected
                // statuses.
                string sqlString = @"UPDATE B
                                        SET 
                                            B.STATUS_IMPORTACAO = @Status,
                                            B.RECMODIFIEDBY    = @recmodifiedby,
                                            B.RECMODIFIEDON    = @recmodifiedon
                                        FROM TNFEENTRADA A WITH (NOLOCK)
                                        INNER JOIN LORDEVIO_CTE B WITH (NOLOCK)
                                            ON A.CHAVEACESSO = B.CHAVEACESSO
                                        WHERE 
                                            A.IDMOV IS NOT NULL
                                            AND B.STATUS_IMPORTACAO NOT IN (
                                                @Status,
                                                'Ag.Manifesto Desconhecimento',
                                                'Manifesto Desconhecimento',
                                                'Ag.Manifesto Não Realizada',
                                                'Manifesto Não Realizada'
                                            );
                                        ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn2b))
                {
                    cmd.Parameters.AddWithValue("@Status", statusIntegradoMovimento);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn2b.Close();
            #endregion


            #region Filial e Fornecedor não cadastrado



            // The branch checks run after the integration steps. A note whose receiving CNPJ is
            // missing from GFILIAL therefore ends as 'Filial não cadastrada', even if it was
            // marked as integrated a moment earlier in this run.
            SqlConnection sqlConn14 = new SqlConnection(constring);
            sqlConn14.Open();

            try
            {
                // NFe branch test. Both GFILIAL.CGC and CNPJ_DESTINATARIO are stripped of '.', '/'
                // and '-' before comparing, and NOT EXISTS makes the row match when no branch has
                // that number. Manifest statuses are skipped, and so are NULL statuses, through
                // the NOT IN.
                string sqlString = @"UPDATE A
                                        SET 
                                            A.STATUS_IMPORTACAO = @Status,
                                            A.RECMODIFIEDBY     = @recmodifiedby,
                                            A.RECMODIFIEDON     = @recmodifiedon
                                        FROM LORDEVIO_NFE A WITH (NOLOCK)
                                        WHERE NOT EXISTS (
                                            SELECT 1
                                            FROM GFILIAL G WITH (NOLOCK)
                                            WHERE REPLACE(REPLACE(REPLACE(G.CGC, '.', ''), '/', ''), '-', '') = 
                                                  REPLACE(REPLACE(REPLACE(A.CNPJ_DESTINATARIO, '.', ''), '/', ''), '-', '')
                                        )
                                        AND A.STATUS_IMPORTACAO NOT IN (
                                            @Status,
                                            'Ag.Manifesto Desconhecimento',
                                            'Manifesto Desconhecimento',
                                            'Ag.Manifesto Não Realizada',
                                            'Manifesto Não Realizada'
                                        );";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn14))
                {
                    cmd.Parameters.AddWithValue("@Status", statusFilialNaoCadastrada);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn14.Close();

            SqlConnection sqlConn15 = new SqlConnection(constring);
            sqlConn15.Open();

            try
            {
                // NFSe branch test. It strips only the GFILIAL side and compares that with
                // CNPJ_DESTINATARIO as stored. The single <> @Status condition means NULL statuses
                // are skipped and the manifest statuses are not protected in this statement.
                string sqlString = @"UPDATE A
                                        SET 
                                            A.STATUS_IMPORTACAO = @Status,
                                            A.RECMODIFIEDBY = @recmodifiedby,
                                            A.RECMODIFIEDON = @recmodifiedon
                                        FROM LORDEVIO_NFSE A WITH (NOLOCK)
                                        WHERE 
                                            A.STATUS_IMPORTACAO <> @Status
                                            AND NOT EXISTS (
                                                SELECT 1
                                                FROM GFILIAL WITH (NOLOCK)
                                                WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC, '.', ''), '/', ''), '-', '') = A.CNPJ_DESTINATARIO
                                            );
                                        ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn15))
                {
                    cmd.Parameters.AddWithValue("@Status", statusFilialNaoCadastrada);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn15.Close();

            // The four CTe branch checks share one try, so an exception in one skips those after
            // it. Each opens its connection in a using block, which closes it when the block ends,
            // including when the command throws.
            try
            {

                using (SqlConnection sqlConn16 = new SqlConnection(constring))
                {
                    sqlConn16.Open();

                    // TOMA3 picks which party of the CTe is checked against GFILIAL: 0 uses
                    // CNPJ_REMET here, 1 uses CNPJ_EXPED, 2 uses CNPJ_RECEB and 3 uses CNPJ_DEST
                    // in the next three statements. A CTe whose TOMA3 is NULL or any other value
                    // is not checked by any of the four. NULL statuses are included through the
                    // explicit IS NULL.
                    string sqlString = @"
                                                UPDATE A
                                                SET 
                                                    A.STATUS_IMPORTACAO = @Status,
                                                    A.RECMODIFIEDBY     = @recmodifiedby,
                                                    A.RECMODIFIEDON     = @recmodifiedon
                                                FROM LORDEVIO_CTE A WITH (NOLOCK)
                                                WHERE A.TOMA3 = 0
                                                  AND NOT EXISTS (
                                                      SELECT 1
                                                      FROM GFILIAL WITH (NOLOCK)
                                                      WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC, '.', ''), '/', ''), '-', '') = 
                                                            REPLACE(REPLACE(REPLACE(A.CNPJ_REMET, '.', ''), '/', ''), '-', '')
                                                  )
                                                  AND (A.STATUS_IMPORTACAO IS NULL OR A.STATUS_IMPORTACAO <> @Status)
                                            ";

                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn16))
                    {
                        cmd.Parameters.AddWithValue("@Status", statusFilialNaoCadastrada);
                        cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                        cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                        cmd.ExecuteNonQuery();
                    }
                }
                using (SqlConnection sqlConn18 = new SqlConnection(constring))
                {
                    sqlConn18.Open();

                    // TOMA3 = 1. The stripped CNPJ_EXPED must equal a stripped GFILIAL.CGC;
                    // otherwise the row gets 'Filial não cadastrada'.
                    string sqlString = @"
                                            UPDATE A
                                            SET 
                                                A.STATUS_IMPORTACAO = @Status,
                                                A.RECMODIFIEDBY     = @recmodifiedby,
                                                A.RECMODIFIEDON     = @recmodifiedon
                                            FROM LORDEVIO_CTE A WITH (NOLOCK)
                                            WHERE A.TOMA3 = 1
                                              AND NOT EXISTS (
                                                  SELECT 1
                                                  FROM GFILIAL WITH (NOLOCK)
                                                  WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC, '.', ''), '/', ''), '-', '') = 
                                                        REPLACE(REPLACE(REPLACE(A.CNPJ_EXPED, '.', ''), '/', ''), '-', '')
                                              )
                                              AND (A.STATUS_IMPORTACAO IS NULL OR A.STATUS_IMPORTACAO <> @Status)
                                        ";

                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn18))
                    {
                        cmd.Parameters.AddWithValue("@Status", statusFilialNaoCadastrada);
                        cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                        cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SqlConnection sqlConn19 = new SqlConnection(constring))
                {
                    sqlConn19.Open();

                    // TOMA3 = 2 compares the stripped CNPJ_RECEB in the same way.
                    string sqlString = @"
                                            UPDATE A
                                            SET 
                                                A.STATUS_IMPORTACAO = @Status,
                                                A.RECMODIFIEDBY     = @recmodifiedby,
                                                A.RECMODIFIEDON     = @recmodifiedon
                                            FROM LORDEVIO_CTE A WITH (NOLOCK)
                                            WHERE A.TOMA3 = 2
                                              AND NOT EXISTS (
                                                  SELECT 1
                                                  FROM GFILIAL WITH (NOLOCK)
                                                  WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC, '.', ''), '/', ''), '-', '') = 
                                                        REPLACE(REPLACE(REPLACE(A.CNPJ_RECEB, '.', ''), '/', ''), '-', '')
                                              )
                                              AND (A.STATUS_IMPORTACAO IS NULL OR A.STATUS_IMPORTACAO <> @Status)
                                        ";

                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn19))
                    {
                        cmd.Parameters.AddWithValue("@Status", statusFilialNaoCadastrada);
                        cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                        cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SqlConnection sqlConn20 = new SqlConnection(constring))
                {
                    sqlConn20.Open();

                    // TOMA3 = 3 compares the stripped CNPJ_DEST in the same way.
                    string sqlString = @"
                                            UPDATE A
                                            SET 
                                                A.STATUS_IMPORTACAO = @Status,
                                                A.RECMODIFIEDBY     = @recmodifiedby,
                                                A.RECMODIFIEDON     = @recmodifiedon
                                            FROM LORDEVIO_CTE A WITH (NOLOCK)
                                            WHERE A.TOMA3 = 3
                                              AND NOT EXISTS (
                                                  SELECT 1
                                                  FROM GFILIAL WITH (NOLOCK)
                                                  WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC, '.', ''), '/', ''), '-', '') = 
                                                        REPLACE(REPLACE(REPLACE(A.CNPJ_DEST, '.', ''), '/', ''), '-', '')
                                              )
                                              AND (A.STATUS_IMPORTACAO IS NULL OR A.STATUS_IMPORTACAO <> @Status)
                                        ";

                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn20))
                    {
                        cmd.Parameters.AddWithValue("@Status", statusFilialNaoCadastrada);
                        cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                        cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {

            }
            // This connection is opened outside any try. A connection failure here ends
            // Atualiza_Registros with an exception, and the manifest, XML and TNFEENTRADA steps
            // after it do not run in that call.
            SqlConnection sqlConn17 = new SqlConnection(constring);
            sqlConn17.Open();
            #endregion

            #region Manifestos
            try
            {

                // Rows whose key appears in LORDEVIO_API with STATUS = 2 become 'Manifesto
                // Confirmado'. There is no filter on the current status, so this overrides every
                // outcome set earlier in the method, including 'Filial não cadastrada' and
                // 'Integrado a movimento'.
                string sqlString = @"UPDATE A
                                        SET 
                                            A.STATUS_IMPORTACAO = @Status,
                                            A.RECMODIFIEDBY     = @recmodifiedby,
                                            A.RECMODIFIEDON     = @recmodifiedon
                                        FROM LORDEVIO_NFE A WITH (NOLOCK)
                                        INNER JOIN LORDEVIO_API B WITH (NOLOCK) 
                                            ON A.CHAVEACESSO = B.CHAVEACESSO
                                        WHERE B.STATUS = 2";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn17))
                {
                    cmd.Parameters.AddWithValue("@Status", statusManifestoConfirmado);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn17.Close();

            SqlConnection sqlConn16a = new SqlConnection(constring);
            sqlConn16a.Open();

            try
            {

                // Same confirmation rule for NFSe rows, joined on their CHAVEACESSO to
                // LORDEVIO_API.
                string sqlString = @"
                                    UPDATE A
                                    SET 
                                        A.STATUS_IMPORTACAO = @Status, 
                                        A.recmodifiedby = @recmodifiedby, 
                                        A.recmodifiedon = @recmodifiedon
                                    FROM LORDEVIO_NFSE A WITH (NOLOCK)
                                    INNER JOIN LORDEVIO_API B WITH (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO
                                    WHERE B.STATUS = 2;
                                ";

                using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn16a))
                {
                    cmd.Parameters.AddWithValue("@Status", statusManifestoConfirmado);
                    cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                    cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

            }
            sqlConn16a.Close();
            #endregion

            #region NFSE - Correção de Chaveacesso e Status_Importacao

            // The four LORDEVIO_XML statements share one try, so an error in one skips the
            // remaining ones for this call.
            try
            {
                // Each XML statement gets its own using-scoped connection, disposed at the end of
                // its block whether or not the statement succeeds.
                using (SqlConnection sqlConn20a = new SqlConnection(constring))
                {
                    sqlConn20a.Open();
                    // Sets status 1 and tipo 'NFe' on XML rows still at status 0 when two
                    // conditions hold. The text must start with '<nfeProc', and the 44 characters
                    // starting at position 130 must equal a key already in lordevio_nfe. SUBSTRING
                    // is 1-based, so the slice covers characters 130 to 173. The text is converted
                    // to VARCHAR(MAX) before slicing.
                    string sqlString = @"UPDATE LORDEVIO_XML 
                                            SET status = 1, tipo = 'NFe'
                                            WHERE status = 0 
                                              AND XML_TEXTO LIKE '<nfeProc%'
                                              AND EXISTS (
                                                  SELECT 1 FROM lordevio_nfe WITH (NOLOCK)
                                                  WHERE chaveacesso = SUBSTRING(CONVERT(VARCHAR(MAX), LORDEVIO_XML.XML_TEXTO), 130, 44))";
                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn20a))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SqlConnection sqlConn21a = new SqlConnection(constring))
                {
                    sqlConn21a.Open();
                    // CTe variant. The text must start with '<cteProc', and the 44-character slice
                    // starts at position 144, covering characters 144 to 187, compared with
                    // lordevio_cte keys.
                    string sqlString = @"UPDATE LORDEVIO_XML 
                                                SET status = 1, tipo = 'CTe'
                                                WHERE status = 0 
                                                  AND XML_TEXTO LIKE '<cteProc%'
                                                  AND EXISTS (
                                                      SELECT 1 FROM lordevio_cte WITH (NOLOCK)
                                                      WHERE chaveacesso = SUBSTRING(CONVERT(VARCHAR(MAX), LORDEVIO_XML.XML_TEXTO), 144, 44))";
                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn21a))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SqlConnection sqlConn22a = new SqlConnection(constring))
                {
                    sqlConn22a.Open();
                    // Second CTe attempt, with the slice at position 130. Rows already set to 1 by
                    // the previous statement no longer pass status = 0, so a row is marked by
                    // whichever offset matches first.
                    string sqlString = @"UPDATE LORDEVIO_XML 
                                                SET status = 1, tipo = 'CTe'
                                                WHERE status = 0 
                                                  AND XML_TEXTO LIKE '<cteProc%'
                                                  AND EXISTS (
                                                      SELECT 1 FROM lordevio_cte WITH (NOLOCK)
                                                      WHERE chaveacesso = SUBSTRING(CONVERT(VARCHAR(MAX), LORDEVIO_XML.XML_TEXTO), 130, 44))";
                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn22a))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SqlConnection sqlConn23a = new SqlConnection(constring))
                {
                    sqlConn23a.Open();
                    // Second NFe attempt, with the slice at position 87, covering characters 87 to
                    // 130. It is again limited to rows still at status 0, so rows matched at
                    // position 130 are not touched twice.
                    string sqlString = @"UPDATE LORDEVIO_XML
                                    SET status = 1, tipo = 'NFe'
                                    WHERE status = 0 
                                      AND XML_TEXTO LIKE '<nfeProc%'
                                      AND EXISTS (
                                          SELECT 1 FROM lordevio_nfe WITH (NOLOCK)
                                          WHERE chaveacesso = SUBSTRING(CONVERT(VARCHAR(MAX), LORDEVIO_XML.XML_TEXTO), 87, 44))";
                    using (SqlCommand cmd = new SqlCommand(sqlString, sqlConn23a))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {

            }
            #endregion

            #region Atualizar Status_Importacao em Tabelas

            SqlConnection sqlConn23 = new SqlConnection(constring);
            sqlConn23.Open();

            try
            {
                // Deletes TNFEENTRADA entries created by 'importador' that have CODCOLCFO = 0 and
                // no IDMOV. The delete is limited to companies whose FPARAM row with ID 78 has
                // INTEIRO = 0. Entries tied to a movement, or created under another name, are
                // kept.
                string sqlString = "DELETE FROM TNFEENTRADA WHERE CODCOLCFO = 0 AND CODCOLIGADA IN (SELECT CODCOLIGADA FROM  FPARAM     (NOLOCK) WHERE  FPARAM.ID = 78 AND INTEIRO = 0) AND RECCREATEDBY = 'importador' and idmov is null";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn23);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            sqlConn23.Close();


            SqlConnection sqlConn24 = new SqlConnection(constring);
            sqlConn24.Open();
            try
            {
                // Three statements in one batch set STATUS to 'C' on pending TNFEENTRADA entries.
                // The linked NFe, CTe or NFSe row must hold 'Evento de Cancelamento' and have been
                // created by 'importador'. They run after the cancellation steps above, so
                // statuses set earlier in this same call already count. The literal must stay
                // equal to statusEventoCancelamento.
                string sqlString = @"UPDATE TNFEENTRADA SET STATUS = 'C'
                                     FROM TNFEENTRADA A (NOLOCK)
                                     INNER JOIN LORDEVIO_NFE B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO WHERE STATUS_IMPORTACAO = 'Evento de Cancelamento' AND IDMOV IS NULL AND STATUS <> 'C' AND B.RECCREATEDBY = 'importador'

                                     UPDATE TNFEENTRADA SET STATUS = 'C'
                                     FROM TNFEENTRADA A (NOLOCK)
                                     INNER JOIN LORDEVIO_CTE B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO WHERE STATUS_IMPORTACAO = 'Evento de Cancelamento' AND IDMOV IS NULL AND STATUS <> 'C' AND B.RECCREATEDBY = 'importador'

                                     UPDATE TNFEENTRADA SET STATUS = 'C'
                                     FROM TNFEENTRADA A (NOLOCK)
                                     INNER JOIN LORDEVIO_NFSE B (NOLOCK) ON A.CHAVEACESSO = B.CHAVEACESSO WHERE STATUS_IMPORTACAO = 'Evento de Cancelamento' AND IDMOV IS NULL AND STATUS <> 'C' AND B.RECCREATEDBY = 'importador'";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn24);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            sqlConn24.Close();


            SqlConnection sqlConn25 = new SqlConnection(constring);
            sqlConn25.Open();
            try
            {
                // Copies IDMOV from TMOV into TNFEENTRADA for NFSe notes. TMOV.CHAVEACESSONFE is
                // matched to the NFSe's CODIGOVERIFICACAO, and the NFSe's CHAVEACESSO is matched
                // to the TNFEENTRADA entry. Movements whose status is 'C' are ignored.
                string sqlString = @"update tnfeentrada set idmov = a.idmov
                                        from tmov a
                                        inner join lordevio_nfse b on a.CHAVEACESSONFE = b.CODIGOVERIFICACAO
                                        inner join tnfeentrada c on b.chaveacesso = c.chaveacesso
                                        where a.status <> 'C' ";

                SqlCommand cmd = new SqlCommand(sqlString, sqlConn25);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            sqlConn25.Close();


            SqlConnection sqlConn26 = new SqlConnection(constring);
            sqlConn26.Open();
            try
            {
                // NFSe rows whose CODIGOVERIFICACAO matches a TMOV.CHAVEACESSONFE become
                // 'Integrado a movimento'. Rows whose code is '0' are left out of the match.
                string sqlString = @"update lordevio_nfse set STATUS_IMPORTACAO = 'Integrado a movimento'
                                        from tmov a
                                        inner join lordevio_nfse b on a.CHAVEACESSONFE = b.CODIGOVERIFICACAO
                                        where b.codigoverificacao <> '0'";

                SqlCommand cmd = new SqlCommand(sqlString, sqlConn26);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            sqlConn26.Close();

            SqlConnection sqlConn27 = new SqlConnection(constring);
            sqlConn27.Open();
            try
            {

                // NFSe rows whose TNFEENTRADA entry still has no IDMOV and a STATUS other than 'C'
                // become 'Importado TNFEENTRADA'. Order matters: the IDMOV copy two steps earlier
                // fills IDMOV for notes found in TMOV. Those entries no longer pass IDMOV IS NULL,
                // so they keep the integrated status just set.
                string sqlString = @"UPDATE LORDEVIO_NFSE SET STATUS_IMPORTACAO = 'Importado TNFEENTRADA'
                                        FROM LORDEVIO_NFSE 
                                        INNER JOIN TNFEENTRADA ON LORDEVIO_NFSE.CHAVEACESSO = TNFEENTRADA.CHAVEACESSO
                                        WHERE TNFEENTRADA.IDMOV IS NULL AND STATUS <> 'C'";

                SqlCommand cmd = new SqlCommand(sqlString, sqlConn27);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            sqlConn27.Close();


            SqlConnection sqlConn28 = new SqlConnection(constring);
            sqlConn28.Open();
            // Rewrites the AMBIENTE value from the first literal to the second, which is also the
            // default Cria_Chaves inserts; any other value stays as it is. This statement has no
            // try block, so an error here propagates to the caller after all earlier steps have
            // already run and been applied.
            string up = @"UPDATE LORDEVIO_CONFIG SET VALOR = 'QIVE' WHERE VALOR = 'ARQUIVEI' AND CHAVE = 'AMBIENTE'";
            SqlCommand upcm = new SqlCommand(up, sqlConn28);
            upcm.ExecuteNonQuery();
            sqlConn28.Close();

            #endregion
        }
        #endregion

        #region Atualiza GAUTOINC ID e ID_EVENTOS
        /// <summary>
        /// Sets the GAUTOINC counter with CODAUTOINC 'ID', company 0 and system 'T' to one past the
        /// largest TNFEENTRADA.ID. For example, with MAX(ID) = 1500 the counter becomes 1501. If
        /// TNFEENTRADA is empty, MAX returns NULL, NULL + 1 is NULL, and NULL is what gets written.
        /// Open is inside the try here, so even a connection failure is discarded.
        /// </summary>
        public static void Atualiza_Gautoinc(string constring)
        {
            try
            {
                string recmodifiedby = "importador";
                string recmodifiedon = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                SqlConnection sqlConn = new SqlConnection(constring);
                sqlConn.Open();


                // The subquery is evaluated as part of the UPDATE, so MAX is read at execution
                // time rather than fetched in a separate call. When no GAUTOINC row matches the
                // three filters, nothing changes.
                string sqlString = @"UPDATE GAUTOINC SET VALAUTOINC = (SELECT MAX(ID) FROM TNFEENTRADA)+1 , recmodifiedby = @recmodifiedby, recmodifiedon = @recmodifiedon
                                  WHERE CODAUTOINC = 'ID' AND CODCOLIGADA = 0 AND CODSISTEMA = 'T'";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                cmd.ExecuteNonQuery();
                sqlConn.Close();
            }
            catch (Exception ex)
            {

            }
        }
        #endregion

        #region Atualizar Statistica
        /// <summary>
        /// Rebuilds named column statistics on LORDEVIO_NFE, LORDEVIO_NFSE, LORDEVIO_CTE and
        /// TNFEENTRADA by dropping and recreating them. It then refreshes the statistics on those
        /// tables and on FCFO, and finally sets the ATUALIZA_STATS config value to 0. All
        /// statements share one connection but each has its own try. A DROP that fails because the
        /// statistic does not exist yet does not stop the CREATE that follows it.
        /// </summary>
        public static void Atualiza_Stats(string constring)
        {
            SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();

            try
            {
                string sqlString = @"DROP STATISTICS [dbo].[LORDEVIO_NFE].[STATS_LORDEVIO_NFE_CNPJ_EMISSOR]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"DROP STATISTICS [dbo].[LORDEVIO_NFE].[STATS_LORDEVIO_NFE_STATUS_IMPORTACAO]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                // If the DROP before it failed for another reason, this CREATE fails because the
                // name is still taken. That error is discarded too, and the old statistic stays in
                // place.
                string sqlString = @"CREATE STATISTICS [STATS_LORDEVIO_NFE_CNPJ_EMISSOR] ON [dbo].[LORDEVIO_NFE]([CNPJ_EMISSOR])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"CREATE STATISTICS [STATS_LORDEVIO_NFE_STATUS_IMPORTACAO] ON [dbo].[LORDEVIO_NFE]([STATUS_IMPORTACAO])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                // UPDATE STATISTICS with no options refreshes every statistic on the table,
                // including the two just created, using the server's default sampling.
                string sqlString = @"UPDATE STATISTICS LORDEVIO_NFE";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                // NFSe statistics follow the same order of drop, create and refresh, on
                // CNPJ_EMISSOR and STATUS_IMPORTACAO.
                string sqlString = @"DROP STATISTICS [dbo].[LORDEVIO_NFSE].[STATS_LORDEVIO_NFSE_CNPJ_EMISSOR]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"DROP STATISTICS [dbo].[LORDEVIO_NFSE].[STATS_LORDEVIO_NFSE_STATUS_IMPORTACAO]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"CREATE STATISTICS [STATS_LORDEVIO_NFSE_CNPJ_EMISSOR] ON [dbo].[LORDEVIO_NFSE]([CNPJ_EMISSOR])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"CREATE STATISTICS [STATS_LORDEVIO_NFSE_STATUS_IMPORTACAO] ON [dbo].[LORDEVIO_NFSE]([STATUS_IMPORTACAO])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"UPDATE STATISTICS LORDEVIO_NFSE";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                // For CTe, the statistic is on CNPJ_TRANSP, the column the transporter check in
                // Atualiza_Registros compares against FCFO.
                string sqlString = @"DROP STATISTICS [dbo].[LORDEVIO_CTE].[STATS_LORDEVIO_CTE_CNPJ_TRANSP]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"DROP STATISTICS [dbo].[LORDEVIO_CTE].[STATS_LORDEVIO_CTE_STATUS_IMPORTACAO]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"CREATE STATISTICS [STATS_LORDEVIO_CTE_CNPJ_TRANSP] ON [dbo].[LORDEVIO_CTE]([CNPJ_TRANSP])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"CREATE STATISTICS [STATS_LORDEVIO_CTE_STATUS_IMPORTACAO] ON [dbo].[LORDEVIO_CTE]([STATUS_IMPORTACAO])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"UPDATE STATISTICS LORDEVIO_CTE";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                // CHAVEACESSO is the column most TNFEENTRADA joins in Atualiza_Registros use, so
                // its statistic is dropped and rebuilt here.
                string sqlString = @"DROP STATISTICS [dbo].[TNFEENTRADA].[STATS_CHAVEACESSO]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"CREATE STATISTICS [STATS_CHAVEACESSO] ON [dbo].[TNFEENTRADA]([CHAVEACESSO])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"DROP STATISTICS [dbo].[TNFEENTRADA].[STATS_FORNECEDOR]";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {

                // Multi-column statistic over CODCOLCFO, then CODCFO. The column order matters
                // because SQL Server builds the histogram on the first column only.
                string sqlString = @"CREATE STATISTICS [STATS_FORNECEDOR] ON [dbo].[TNFEENTRADA]([CODCOLCFO], [CODCFO])";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                string sqlString = @"UPDATE STATISTICS TNFEENTRADA";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }

            try
            {
                // FCFO gets only a refresh; no named statistic is dropped or created on it here.
                string sqlString = @"UPDATE STATISTICS FCFO";
                SqlCommand cmd = new SqlCommand(sqlString, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }


            try
            {
                // Runs whether or not the steps above succeeded, so ATUALIZA_STATS reads 0 after
                // any call that reaches this point. Cria_Chaves seeds the key as '2' when it is
                // missing. The number 0 is converted to the column's type by the server.
                string sqlString9 = @"update lordevio_config set VALOR = 0 WHERE CHAVE = 'ATUALIZA_STATS'";
                SqlCommand cmd = new SqlCommand(sqlString9, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            sqlConn.Close();

        }
        #endregion
        #region Atualiza Indice
        /// <summary>
        /// Builds or rebuilds a fixed list of nonclustered indexes on the importer tables and on
        /// GFILIAL and FCFO. It then records the current date under the ATUALIZACAO_INDICE config
        /// key. Each statement is in its own try, so a missing table or column loses only that one
        /// index and the rest still run.
        /// </summary>
        public static void Atualiza_Idx(string constring)
        {
            string comando = "";
            SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();

            try
            {
                // This pattern repeats for every index below. If sys.indexes already has that name
                // on the table, CREATE with DROP_EXISTING = ON rebuilds it in one step, with the
                // column list given here. Otherwise a plain CREATE makes it. ONLINE = OFF builds
                // the index offline, so the table is locked against changes while the build runs.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFE'))
                                                 CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_NFE (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                            ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_NFE (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) {
            }
            try
            {
                // ID index on the NFe table. ResetNFE compares lordevio_xml ids with lordevio_nfe
                // ids, and ExpXML deletes archived NFe rows by ID.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFE'))
                                                    CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_NFE (ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                            ELSE CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_NFE (ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_DEST' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFE'))
                                     CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_NFE (CNPJ_EMISSOR ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_NFE (CNPJ_EMISSOR ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_EMISSOR' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFE'))
                                     CREATE NONCLUSTERED INDEX IDX_CNPJ_EMISSOR ON dbo.LORDEVIO_NFE (CNPJ_EMISSOR ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_EMISSOR ON dbo.LORDEVIO_NFE (CNPJ_EMISSOR ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Emission-date index. ExpXML picks NFe rows by DATAEMISSAO earlier than GETDATE()
                // minus the configured days.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_DATAEMISSAO' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFE'))
                                     CREATE NONCLUSTERED INDEX IDX_DATAEMISSAO ON dbo.LORDEVIO_NFE (DATAEMISSAO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_DATAEMISSAO ON dbo.LORDEVIO_NFE (DATAEMISSAO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // The CTe indexes follow the NFe set: key, ID, CNPJ_DEST, the transporter CNPJ and
                // the emission date.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.LORDEVIO_CTE'))
                                     CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_CTE (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_CTE (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // ID index on CTe, matching the ID-based delete of archived CTe rows in ExpXML.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_CTE'))
                                     CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_CTE (ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_CTE (ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_DEST' AND object_id = OBJECT_ID('dbo.LORDEVIO_CTE'))
                                     CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_CTE (CNPJ_DEST ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_CTE (CNPJ_DEST ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // CNPJ_TRANSP is the column the transporter check of Atualiza_Registros reads
                // through its LEFT JOIN to FCFO.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_TRANSP' AND object_id = OBJECT_ID('dbo.LORDEVIO_CTE'))
                                     CREATE NONCLUSTERED INDEX IDX_CNPJ_TRANSP ON dbo.LORDEVIO_CTE (CNPJ_TRANSP ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_TRANSP ON dbo.LORDEVIO_CTE (CNPJ_TRANSP ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // CTe emission-date index, used by the CTe archive filter in ExpXML.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_DATAEMISSAO' AND object_id = OBJECT_ID('dbo.LORDEVIO_CTE'))
                                     CREATE NONCLUSTERED INDEX IDX_DATAEMISSAO ON dbo.LORDEVIO_CTE (DATAEMISSAO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_DATAEMISSAO ON dbo.LORDEVIO_CTE (DATAEMISSAO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // NFSe index set: key, ID, emitter CNPJ and emission date, mirroring the NFe and
                // CTe lists.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFSE'))
                                     CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_NFSE (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_NFSE (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFSE'))
                                     CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_NFSE (ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_NFSE (ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_DEST' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFSE'))
                                     CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_NFSE (CNPJ_EMISSOR ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_NFSE (CNPJ_EMISSOR ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }

            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_EMISSOR' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFSE'))
                                     CREATE NONCLUSTERED INDEX IDX_CNPJ_EMISSOR ON dbo.LORDEVIO_NFSE (CNPJ_EMISSOR ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_EMISSOR ON dbo.LORDEVIO_NFSE (CNPJ_EMISSOR ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_DATAEMISSAO' AND object_id = OBJECT_ID('dbo.LORDEVIO_NFSE'))
                                     CREATE NONCLUSTERED INDEX IDX_DATAEMISSAO ON dbo.LORDEVIO_NFSE (DATAEMISSAO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_DATAEMISSAO ON dbo.LORDEVIO_NFSE (DATAEMISSAO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Event-table indexes. CHAVEACESSO serves the joins from the note tables, and
                // DESCEVENTO serves the description lists tested by the cancellation steps.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS'))
                                     CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_EVENTOS (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_EVENTOS (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS'))
                                     CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_EVENTOS (ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                                ELSE CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_EVENTOS (ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_DESCEVENTO' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS'))
                                 CREATE NONCLUSTERED INDEX IDX_DESCEVENTO ON dbo.LORDEVIO_EVENTOS (DESCEVENTO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_DESCEVENTO ON dbo.LORDEVIO_EVENTOS (DESCEVENTO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_DEST' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS'))
                                 CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_EVENTOS (CNPJ_DEST ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_EVENTOS (CNPJ_DEST ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_DATAEVENTO' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS'))
                                 CREATE NONCLUSTERED INDEX IDX_DATAEVENTO ON dbo.LORDEVIO_EVENTOS (DATAEVENTO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_DATAEVENTO ON dbo.LORDEVIO_EVENTOS (DATAEVENTO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // The same key, ID, description, CNPJ and date indexes are built on
                // LORDEVIO_EVENTOS_CTE, which the CTe cancellation step joins on CHAVEACESSO.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS_CTE'))
                                 CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_EVENTOS_CTE (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_EVENTOS_CTE (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS_CTE'))
                                 CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_EVENTOS_CTE (ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_EVENTOS_CTE (ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_DESCEVENTO' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS_CTE'))
                                 CREATE NONCLUSTERED INDEX IDX_DESCEVENTO ON dbo.LORDEVIO_EVENTOS_CTE (DESCEVENTO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_DESCEVENTO ON dbo.LORDEVIO_EVENTOS_CTE (DESCEVENTO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CNPJ_DEST' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS_CTE'))
                                 CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_EVENTOS_CTE (CNPJ_DEST ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_CNPJ_DEST ON dbo.LORDEVIO_EVENTOS_CTE (CNPJ_DEST ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_DATAEVENTO' AND object_id = OBJECT_ID('dbo.LORDEVIO_EVENTOS_CTE'))
                                 CREATE NONCLUSTERED INDEX IDX_DATAEVENTO ON dbo.LORDEVIO_EVENTOS_CTE (DATAEVENTO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_DATAEVENTO ON dbo.LORDEVIO_EVENTOS_CTE (DATAEVENTO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // The STATUS index on LORDEVIO_XML supports the status = 0 filter in the XML
                // correction step and the status reset in ResetNFE, ResetNFSe and ResetCTe.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_STATUS' AND object_id = OBJECT_ID('dbo.LORDEVIO_XML'))
                                 CREATE NONCLUSTERED INDEX IDX_STATUS ON dbo.LORDEVIO_XML (STATUS ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_STATUS ON dbo.LORDEVIO_XML (STATUS ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_XML'))
                                 CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_XML (ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_XML (ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Composite key of TIPO, then ID. It matches the (id, tipo) pair ExpXML uses when
                // deleting archived XML rows.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_TIPO_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_XML'))
                                 CREATE NONCLUSTERED INDEX IDX_TIPO_ID ON dbo.LORDEVIO_XML (TIPO,ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_TIPO_ID ON dbo.LORDEVIO_XML (TIPO,ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Key index on LORDEVIO_API, the table the manifest-confirmation steps join on
                // CHAVEACESSO.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.LORDEVIO_API'))
                                 CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_API (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_API (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.LORDEVIO_API_RETORNO'))
                                 CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_API_RETORNO (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.LORDEVIO_API_RETORNO (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_API_RETORNO'))
                                 CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_API_RETORNO (ID ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_ID ON dbo.LORDEVIO_API_RETORNO (ID ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Key index on TNFEENTRADA, whose CHAVEACESSO is joined by the import, integration
                // and cancellation steps.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.TNFEENTRADA'))
                                 CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.TNFEENTRADA (CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_CHAVEACESSO ON dbo.TNFEENTRADA (CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Index on TIPOXML, then CHAVEACESSO: the pair the NFe, NFSe and CTe resets filter
                // on, with TIPOXML = 1, 2 or 3 and a key list.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_TIPO_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.TNFEENTRADA'))
                                 CREATE NONCLUSTERED INDEX IDX_TIPO_CHAVEACESSO ON dbo.TNFEENTRADA (TIPOXML,CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_TIPO_CHAVEACESSO ON dbo.TNFEENTRADA (TIPOXML,CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IDX_TIPO_CHAVEACESSO' AND object_id = OBJECT_ID('dbo.TNFEENTRADA'))
                                 CREATE NONCLUSTERED INDEX IDX_TIPO_CHAVEACESSO ON dbo.TNFEENTRADA (TIPOXML,CHAVEACESSO ASC) WITH (DROP_EXISTING = ON, ONLINE = OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_TIPO_CHAVEACESSO ON dbo.TNFEENTRADA (TIPOXML,CHAVEACESSO ASC) WITH (ONLINE = OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Two-column index on DATAEMISSAO, then CHAVEACESSO. A date-range scan finds the
                // key in the index itself without a lookup into the table.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IDX_LORDEVIO_NFE_DATAEMISSAO' AND object_id=OBJECT_ID('dbo.LORDEVIO_NFE'))
                                 CREATE NONCLUSTERED INDEX IDX_LORDEVIO_NFE_DATAEMISSAO ON dbo.LORDEVIO_NFE(DATAEMISSAO ASC, CHAVEACESSO ASC) WITH (DROP_EXISTING=ON, ONLINE=OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_LORDEVIO_NFE_DATAEMISSAO ON dbo.LORDEVIO_NFE(DATAEMISSAO ASC, CHAVEACESSO ASC) WITH (ONLINE=OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // Six-column TNFEENTRADA index. A seek can use it only through a leading run of
                // these columns that starts with TIPOXML.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IDX_TNFEENTRADA_CHAVE' AND object_id=OBJECT_ID('dbo.TNFEENTRADA'))
                                 CREATE NONCLUSTERED INDEX IDX_TNFEENTRADA_CHAVE ON dbo.TNFEENTRADA(TIPOXML, CHAVEACESSO, CODCOLIGADA, CODFILIAL, CODCOLCFO, CODCFO) WITH (DROP_EXISTING=ON, ONLINE=OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_TNFEENTRADA_CHAVE ON dbo.TNFEENTRADA(TIPOXML, CHAVEACESSO, CODCOLIGADA, CODFILIAL, CODCOLCFO, CODCFO) WITH (ONLINE=OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // GFILIAL index on CODCOLIGADA and CODFILIAL. The supplier checks read
                // GFILIAL.CODCOLIGADA through a CGC comparison.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IDX_GFILIAL_COLIG_FILIAL' AND object_id=OBJECT_ID('dbo.GFILIAL'))
                                 CREATE NONCLUSTERED INDEX IDX_GFILIAL_COLIG_FILIAL ON dbo.GFILIAL(CODCOLIGADA, CODFILIAL) WITH (DROP_EXISTING=ON, ONLINE=OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_GFILIAL_COLIG_FILIAL ON dbo.GFILIAL(CODCOLIGADA, CODFILIAL) WITH (ONLINE=OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // FCFO index on company, CGCCFO, ATIVO and CFOIMOB. CGCCFO is the supplier number
                // the status checks compare after stripping punctuation.
                comando = @"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name='IDX_FCFO_COLIG_CGC' AND object_id=OBJECT_ID('dbo.FCFO'))
                                 CREATE NONCLUSTERED INDEX IDX_FCFO_COLIG_CGC ON dbo.FCFO(CODCOLIGADA, CGCCFO, ATIVO, CFOIMOB) WITH (DROP_EXISTING=ON, ONLINE=OFF);
                            ELSE CREATE NONCLUSTERED INDEX IDX_FCFO_COLIG_CGC ON dbo.FCFO(CODCOLIGADA, CGCCFO, ATIVO, CFOIMOB) WITH (ONLINE=OFF);";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            try
            {
                // DELETE, then INSERT, keeps a single ATUALIZACAO_INDICE row. CONVERT style 103
                // writes the date as dd/mm/yyyy, so day 3 of month 11 is stored starting with
                // '03/11/'.
                comando = @"DELETE FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZACAO_INDICE'
                        INSERT INTO LORDEVIO_CONFIG (CHAVE,VALOR,RECCREATEDBY,RECCREATEDON) VALUES ('ATUALIZACAO_INDICE',CONVERT(VARCHAR,GETDATE(),103),'importador',GETDATE())";

                SqlCommand cmd = new SqlCommand(comando, sqlConn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { }
            sqlConn.Close();
        }
        #endregion

        #region Reset Registro
        /// <summary>
        /// Discards NFe imports that were never tied to a movement, so they can be imported again.
        /// The SQL brackets its statements with BEGIN TRAN and COMMIT. The using declaration closes
        /// the connection when the method returns, and there is no try, so errors reach the caller.
        /// </summary>
        public static void ResetNFE(string constring)
        {
            using SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            // NFe rows are deleted unless their key has a TIPOXML = 1 TNFEENTRADA entry with an
            // IDMOV; an NFe with no entry at all is deleted too. Next, pending importer entries of
            // type 1 are deleted. Then every NFe XML row whose ID is no longer in lordevio_nfe
            // goes back to status 0, the state the XML correction step filters on. Last, RESETNFE
            // is set back to 0.
            string sqlString = @"
                                    begin tran

                                    delete from lordevio_nfe where chaveacesso not in (select chaveacesso from tnfeentrada where TIPOXML = 1 and idmov is not null)

                                    delete from tnfeentrada where TIPOXML = 1 and idmov is null and RECCREATEDBY = 'importador'

                                    update lordevio_xml set status = 0 where tipo = 'NFe' and id not in (select id from lordevio_nfe)

                                    UPDATE LORDEVIO_CONFIG SET VALOR = 0 WHERE CHAVE = 'RESETNFE'
                                                                

                                    commit

                                    ";
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            command.ExecuteNonQuery();


        }
        /// <summary>
        /// Same sequence as ResetNFE, applied to TIPOXML = 2, the NFSe table, XML rows typed 'NFSe'
        /// and the RESETNFSE flag.
        /// </summary>
        public static void ResetNFSe(string constring)
        {
            using SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            string sqlString = @"
                                    begin tran

                                    delete from lordevio_nfse where chaveacesso not in (select chaveacesso from tnfeentrada where TIPOXML = 2 and idmov is not null)

                                    delete from tnfeentrada where TIPOXML = 2 and idmov is null and RECCREATEDBY = 'importador'

                                    update lordevio_xml set status = 0 where tipo = 'NFSe' and id not in (select id from lordevio_nfse)

                                    UPDATE LORDEVIO_CONFIG SET VALOR = 0 WHERE CHAVE = 'RESETNFSE'
                                    

                                    commit

                                    ";
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Differs from the NFe and NFSe resets in its first DELETE. A CTe row is removed only when
        /// its key has a pending importer-created TIPOXML = 3 entry, so CTe rows with no
        /// TNFEENTRADA entry are kept. The rest follows the same order and ends with RESETCTE = 0.
        /// </summary>
        public static void ResetCTe(string constring)
        {
            using SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            string sqlString = @"
                                    begin tran

                                    delete from lordevio_cte where chaveacesso in (select chaveacesso from tnfeentrada where TIPOXML = 3 and idmov is null and RECCREATEDBY = 'importador')

                                    delete from tnfeentrada where TIPOXML = 3 and idmov is null and RECCREATEDBY = 'importador'

                                    update lordevio_xml set status = 0 where tipo = 'CTe' and id not in (select id from lordevio_cte)

                                    UPDATE LORDEVIO_CONFIG SET VALOR = 0 WHERE CHAVE = 'RESETCTE'

                                    commit

                                    ";
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Empties the three event tables and removes XML rows typed 'events' or 'events-cte',
        /// inside one transaction. Until events are loaded again, the cancellation steps in
        /// Atualiza_Registros find nothing to match. Config keys such as the CURSOR_EVENTS values
        /// are not touched. Unlike the other resets, errors here are caught and discarded.
        /// </summary>
        public static void ResetEventos(string constring)
        {
            try
            {
                using SqlConnection sqlConn = new SqlConnection(constring);
                sqlConn.Open();
                string sqlString = @"
                                    begin tran

                                    delete from lordevio_eventos
                                    delete from LORDEVIO_EVENTOS_CTE
                                    delete from LORDEVIO_EVENTOS_NFSE
                                    delete from lordevio_xml where tipo in ( 'events','events-cte') 

                                    commit

                                    ";
                SqlCommand command = new SqlCommand(sqlString, sqlConn);
                command.ExecuteNonQuery();
            }
            catch { }
        }
        /// <summary>
        /// Deletes every row of lordevio_xml and sets CONEXAONFE_ULTIMOID and RESETALL to '0' where
        /// those rows exist. Cria_Chaves deletes CONEXAONFE_ULTIMOID and does not insert RESETALL,
        /// so after it has run, that UPDATE can match no row.
        /// </summary>
        public static void ResetXML(string constring)
        {
            using SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            string sqlString = @"
                                    begin tran

                                    delete from lordevio_xml
                                    UPDATE LORDEVIO_CONFIG SET VALOR = '0' where CHAVE IN ('CONEXAONFE_ULTIMOID','RESETALL')

                                    commit

                                    ";
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Deletes importer-created TNFEENTRADA entries without an IDMOV, of every TIPOXML. It then
        /// deletes the RESETTNFE config row instead of setting it to 0; the next Cria_Chaves call
        /// inserts it again with '0'.
        /// </summary>
        public static void ResetTNFEENTRADA(string constring)
        {
            using SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            string sqlString = @"
                                    begin tran

                                    delete from tnfeentrada where idmov is null and reccreatedby = 'importador'
                                  
                                    delete from LORDEVIO_CONFIG where chave = 'RESETTNFE'
                                    

                                    commit

                                    ";
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            command.ExecuteNonQuery();
            sqlConn.Close();
        }
        /// <summary>
        /// Empties LORDEVIO_API, so the manifest-confirmation steps in Atualiza_Registros match
        /// nothing until rows return. It also deletes the RESETAPI row, which Cria_Chaves recreates
        /// with '0'.
        /// </summary>
        public static void ResetAPI(string constring)
        {
            using SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            string sqlString = @"
                                    begin tran

                                    delete from LORDEVIO_API
                                  
                                    delete from LORDEVIO_CONFIG where chave = 'RESETAPI'
                                    

                                    commit

                                    ";
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            command.ExecuteNonQuery();
            sqlConn.Close();
        }
        #endregion

        #region Geração de Log
        /// <summary>
        /// Rebuilds LORDEVIO_LOG from scratch. It empties the table, runs one check per config key
        /// or value, and each check writes a success ID in the 5000s or an error ID in the 1000s. A
        /// fixed text row under ID 5020 comes last. All statements share one connection and there
        /// is no try, so the first failure stops the rest and reaches the caller.
        /// </summary>
        public static void GeraLog(string constring)
        {

            using SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();

            string sqlString = "DELETE FROM LORDEVIO_LOG";
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            // Runs before any check, so rows from earlier calls, including 5020, are gone by the
            // time the checks insert.
            command.ExecuteNonQuery();

            // ISNULL((SELECT 5001 ... WHERE CHAVE = 'AMBIENTE'), 1001) yields 5001 when the key
            // exists and 1001 when the subquery returns no row; the message is picked from that
            // ID. The insert is skipped if the ID is already logged. The DELETEs then compare the
            // dates of the error and success rows. A success newer than the error removes both; an
            // older success removes only itself.
            string sqlString1 = @"
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5001 FROM LORDEVIO_CONFIG WHERE CHAVE = 'AMBIENTE'),1001)
                                          ,@MENSAGEM = CASE WHEN @ID = 1001 THEN 'Não existe chave ""AMBIENTE"" na configuração' ELSE 'CHAVE CONFIGURACAO AMBIENTE OK' END 


                                          INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                          SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                          DECLARE @DATAERRO DATETIME
                                          DECLARE @DATAACERTO DATETIME
                                          
                                          SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1001
                                          SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5001


                                          DELETE FROM LORDEVIO_LOG WHERE ID IN (1001,5001) AND @DATAACERTO > @DATAERRO
                                          DELETE FROM LORDEVIO_LOG WHERE ID IN (5001) AND @DATAACERTO < @DATAERRO

                                    ";
            // The log was emptied just before, so only one of 1001 and 5001 exists when the
            // DELETEs run. One date variable stays NULL, both comparisons are unknown, and neither
            // DELETE removes anything. Each check therefore leaves exactly one row per call.
            SqlCommand cmd1 = new SqlCommand(sqlString1, sqlConn);
            cmd1.ExecuteNonQuery();

            // Same pattern for key 'ID': 5002 if present, 1002 otherwise. Cria_Chaves seeds ID
            // with '0', so after it has run this logs 5002.
            string sqlString2 = @"
                                    
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5002 FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID'),1002)
                                   ,@MENSAGEM = CASE WHEN @ID = 1002 THEN 'Não existe chave ""ID"" na configuração' ELSE 'CHAVE CONFIGURACAO ID OK' END 


                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1002
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5002


                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1002,5002) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5002) AND @DATAACERTO < @DATAERRO


                                    ";
            SqlCommand cmd2 = new SqlCommand(sqlString2, sqlConn);
            cmd2.ExecuteNonQuery();

            // Same pattern for key 'KEY', with IDs 5003 and 1003. Cria_Chaves seeds KEY with '0',
            // so after it has run the result is 5003.
            string sqlString3 = @"
                                    
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5003 FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY'),1003)
                                          ,@MENSAGEM = CASE WHEN @ID = 1003 THEN 'Não existe chave ""ID"" na configuração' ELSE 'CHAVE CONFIGURACAO KEY OK' END 


                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1003
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5003


                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1003,5003) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5003) AND @DATAACERTO < @DATAERRO


                                    ";
            SqlCommand cmd3 = new SqlCommand(sqlString3, sqlConn);
            cmd3.ExecuteNonQuery();

            // Checks CONEXAONFE_ID with IDs 5004 and 1004. Cria_Chaves deletes this key on every
            // call, so once it has run, this check logs 1004.
            string sqlString4 = @"
                                    
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5004 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_ID'),1004)
                                          ,@MENSAGEM = CASE WHEN @ID = 1004 THEN 'Não existe chave ""CONEXAONFE_ID"" na configuração' ELSE 'CHAVE CONFIGURACAO CONEXAONFE_ID OK' END 


                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1004
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5004


                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1004,5004) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5004) AND @DATAACERTO < @DATAERRO



                                    ";
            SqlCommand cmd4 = new SqlCommand(sqlString4, sqlConn);
            cmd4.ExecuteNonQuery();

            // CONEXAONFE_MANIFESTO, with IDs 5005 and 1005. The key is also deleted by
            // Cria_Chaves, so after it runs the result is 1005.
            string sqlString5 = @"
                                    
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5005 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_MANIFESTO'),1005)
                                          ,@MENSAGEM = CASE WHEN @ID = 1005 THEN 'Não existe chave ""CONEXAONFE_MANIFESTO"" na configuração' ELSE 'CHAVE CONFIGURACAO CONEXAONFE_MANIFESTO OK' END 


                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1005
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5005


                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1005,5005) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5005) AND @DATAACERTO < @DATAERRO


                                    ";
            SqlCommand cmd5 = new SqlCommand(sqlString5, sqlConn);
            cmd5.ExecuteNonQuery();

            // CONEXAONFE_ULTIMOID, with IDs 5006 and 1006. The outcome after Cria_Chaves is the
            // same, 1006.
            string sqlString6 = @"
                                    
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5006 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_ULTIMOID'),1006)
                                          ,@MENSAGEM = CASE WHEN @ID = 1006 THEN 'Não existe chave ""CONEXAONFE_ULTIMOID"" na configuração' ELSE 'CHAVE CONFIGURACAO CONEXAONFE_ULTIMOID OK' END 

                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1006
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5006

                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1006,5006) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5006) AND @DATAACERTO < @DATAERRO

                                    ";
            SqlCommand cmd6 = new SqlCommand(sqlString6, sqlConn);
            cmd6.ExecuteNonQuery();
            #endregion

            // Value check. It logs 5007 only when AMBIENTE exists with a VALOR among the three
            // accepted literals, and 1007 when the key is missing or holds anything else. The
            // default Cria_Chaves inserts and the value Atualiza_Registros rewrites to are both in
            // the list.
            string sqlString7 = @"
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5007 FROM LORDEVIO_CONFIG WHERE CHAVE = 'AMBIENTE' AND VALOR IN ('CONEXAONFE','ARQUIVEI','QIVE')),1007)
                                          ,@MENSAGEM = CASE WHEN @ID = 1007 THEN 'Não existe valor válido na configuração da chave AMBIENTE' ELSE 'VALOR DA CHAVE AMBIENTE CONFIGURACAO OK' END 


                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1007
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5007


                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1007,5007) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5007) AND @DATAACERTO < @DATAERRO
                                    
                                    ";
            SqlCommand cmd7 = new SqlCommand(sqlString7, sqlConn);
            cmd7.ExecuteNonQuery();

            // Accepts CONEXAONFE_MANIFESTO only with VALOR equal to 1 or 0. When the key is
            // absent, as after Cria_Chaves, the subquery has no row and 1008 is logged.
            string sqlString8 = @"
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5008 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_MANIFESTO' AND VALOR IN (1,0)),1008)
                                          ,@MENSAGEM = CASE WHEN @ID = 1008 THEN 'Não existe valor válido na configuração da chave CONEXAONFE_MANIFESTO' ELSE 'VALOR DA CHAVE CONEXAONFE_MANIFESTO CONFIGURACAO OK' END 


                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1008
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5008


                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1008,5008) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5008) AND @DATAACERTO < @DATAERRO
                                    ";
            SqlCommand cmd8 = new SqlCommand(sqlString8, sqlConn);
            cmd8.ExecuteNonQuery();

            // CONEXAONFE_ULTIMOID must exist with VALOR >= 0; otherwise 1009 is logged. With the
            // key deleted by Cria_Chaves, 1009 is the result.
            string sqlString9 = @"
                                    
                                    DECLARE @ID INT
                                    DECLARE @MENSAGEM VARCHAR(255)

                                    SELECT @ID = ISNULL((SELECT 5009 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_ULTIMOID' AND VALOR >= 0),1009)
                                          ,@MENSAGEM = CASE WHEN @ID = 1009 THEN 'Não existe valor válido na configuração da chave CONEXAONFE_ULTIMOID' ELSE 'VALOR DA CHAVE CONEXAONFE_ULTIMOID CONFIGURACAO OK' END 


                                    INSERT INTO LORDEVIO_LOG (ID,MENSAGEM,DATAHORA)
                                    SELECT @ID,@MENSAGEM,GETDATE() WHERE NOT EXISTS (SELECT * FROM LORDEVIO_LOG WHERE ID = @ID)

                                    DECLARE @DATAERRO DATETIME
                                    DECLARE @DATAACERTO DATETIME
                                    SELECT @DATAERRO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 1009
                                    SELECT @DATAACERTO = DATAHORA FROM LORDEVIO_LOG WHERE ID = 5009


                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (1009,5009) AND @DATAACERTO > @DATAERRO
                                    DELETE FROM LORDEVIO_LOG WHERE ID IN (5009) AND @DATAACERTO < @DATAERRO

                                    ";
            SqlCommand cmd9 = new SqlCommand(sqlString9, sqlConn);
            cmd9.ExecuteNonQuery();
            #region Gera Mensagem Ambiente = ConexaoNFE
           // Writes a fixed text row under ID 5020, deleting any row with that ID first so only
           // one remains. Unlike the checks above, it also fills the RECCREATED and RECMODIFIED
           // audit columns.
           string sqlString10 = @"
                                     DELETE FROM LORDEVIO_LOG WHERE ID = 5020
                                     INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) VALUES (5020,GETDATE(),'Versão DLL 2026.7.2','importador',getdate(),'importador',getdate())   
                                    
                                    ";
            SqlCommand cmd10 = new SqlCommand(sqlString10, sqlConn);
            cmd10.ExecuteNonQuery();

            #endregion
        }
        /// <summary>
        /// Archives old notes into LORDEVIO_EXPXML, then deletes them with their XML and item rows
        /// from the working tables. A note qualifies when DATAEMISSAO is more than EXPURGO_DIAS
        /// days before now and its status is 'Integrado a movimento', 'Evento de Cancelamento' or
        /// 'Manifesto Confirmado'. It must also have no archive row of its type with the same key.
        /// Copies run before deletes, and with no try, a failed copy throws before anything is
        /// deleted.
        /// </summary>
        public static void ExpXML(string constring)
        {

            // Reads EXPURGO_DIAS as an integer, and ISNULL turns a missing key into 0. With the
            // seeded '0', every qualifying note emitted before the current moment is archived. A
            // VALOR that cannot be converted to INT makes CONVERT fail and the method throw.
            string sqlString = "SELECT ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'EXPURGO_DIAS')),0) AS EXPURGO_DIAS";
            SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            // The query is a scalar SELECT with no FROM clause, so it returns one row and the
            // result of Read() is not checked before reading column 0.
            SqlDataReader sqlDataReader = command.ExecuteReader();
            sqlDataReader.Read();
            // GetInt32 matches the INT that CONVERT produces; a column of another type would make
            // it throw an InvalidCastException.
            int exp_dias = sqlDataReader.GetInt32(0);
            sqlConn.Close();

            string reccreatedby = "importador";
            // Both audit timestamps come from separate DateTime.Now calls formatted to the second.
            // They can differ by one second if the clock crosses a boundary between the calls. All
            // three copy statements reuse these values.
            string reccreatedon = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string recmodifiedby = "importador";
            string recmodifiedon = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            // The same SqlConnection object is closed and reopened around each statement below; a
            // closed SqlConnection can be opened again with its original string.
            SqlConnection sqlConn2 = new SqlConnection(constring); ;
            sqlConn2.Open();
            // NFe archive copy: NUMERONFE goes into NUMERO and the literal 'NFE' into TIPO.
            // GETDATE() - @expurgo_dias subtracts whole days from a datetime, so with 30, a note
            // emitted 31 days ago qualifies and one emitted 29 days ago does not. The NOT EXISTS
            // on tipo and key stops a note from being archived twice.
            string sqlString1 = @"INSERT INTO LORDEVIO_EXPXML (CHAVEACESSO
                                           ,DATAEMISSAO
                                           ,TIPO
                                           ,CNPJ_EMISSOR
                                           ,CNPJ_DESTINATARIO
                                           ,NUMERO
                                           ,ID
                                           ,XML_TEXTO
                                           ,RECCREATEDBY
                                           ,RECCREATEDON
                                           ,RECMODIFIEDBY 
                                           ,RECMODIFIEDON
                                           )
                                     select CHAVEACESSO
                                           ,DATAEMISSAO
                                           ,'NFE' AS TIPO
                                           ,CNPJ_EMISSOR
                                           ,CNPJ_DESTINATARIO
                                           ,NUMERONFE
                                           ,ID
                                           ,XML_TEXTO
                                           ,@reccreatedby
                                           ,@reccreatedon
                                           ,@recmodifiedby
                                           ,@recmodifiedon
                                           from lordevio_nfe WHERE DATAEMISSAO < (GETDATE()-@expurgo_dias)
                                           and not exists (select id from lordevio_expxml where tipo = 'NFE' and chaveacesso = lordevio_nfe.chaveacesso )
                                           and STATUS_IMPORTACAO in ('Integrado a movimento','Evento de Cancelamento','Manifesto Confirmado')";
            SqlCommand cmdx = new SqlCommand(sqlString1, sqlConn2);
            cmdx.Parameters.AddWithValue("@reccreatedby", reccreatedby);
            cmdx.Parameters.AddWithValue("@reccreatedon", reccreatedon);
            cmdx.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
            cmdx.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
            // Passed as a .NET int, so AddWithValue infers an int parameter, and the subtraction
            // from GETDATE() counts it as days.
            cmdx.Parameters.AddWithValue("@expurgo_dias", exp_dias);
            cmdx.ExecuteNonQuery();
            sqlConn2.Close();

            sqlConn2.Open();
            // The NFSe archive copy joins LORDEVIO_XML on ID with TIPO 'NFSe' and stores that XML
            // text in XML_TEXTO; the NFSe table's own XML_TEXTO goes into the second XML column.
            // An NFSe with no matching XML row is not archived by this INNER JOIN, and so the
            // ID-based delete below leaves it in place.
            string sqlString2 = @"INSERT INTO LORDEVIO_EXPXML (CHAVEACESSO
                                           ,DATAEMISSAO
                                           ,TIPO
                                           ,CNPJ_EMISSOR
                                           ,CNPJ_DESTINATARIO
                                           ,NUMERO
                                           ,ID
                                           ,XML_TEXTO
                                           ,XML_NEOGRID
                                           ,RECCREATEDBY
                                           ,RECCREATEDON
                                           ,RECMODIFIEDBY 
                                           ,RECMODIFIEDON
                                           )
                                     select CHAVEACESSO
                                           ,DATAEMISSAO
                                           ,'NFSE' AS TIPO
                                           ,CNPJ_EMISSOR
                                           ,CNPJ_DESTINATARIO
                                           ,NUMERONFE
                                           ,LORDEVIO_NFSE.ID
                                           ,LORDEVIO_XML.XML_TEXTO
                                           ,LORDEVIO_NFSE.XML_TEXTO
                                           ,@reccreatedby
                                           ,@reccreatedon
                                           ,@recmodifiedby
                                           ,@recmodifiedon
                                           from LORDEVIO_NFSE 
                                           INNER JOIN LORDEVIO_XML ON LORDEVIO_NFSE.ID = LORDEVIO_XML.ID AND LORDEVIO_XML.TIPO = 'NFSe'
                                           WHERE DATAEMISSAO < (GETDATE()-@expurgo_dias)
                                           and not exists (select id from lordevio_expxml where tipo = 'NFSE' and chaveacesso = lordevio_nfse.chaveacesso )
                                           and STATUS_IMPORTACAO in ('Integrado a movimento','Evento de Cancelamento','Manifesto Confirmado')";
            SqlCommand cmdxa = new SqlCommand(sqlString2, sqlConn2);
            cmdxa.Parameters.AddWithValue("@reccreatedby", reccreatedby);
            cmdxa.Parameters.AddWithValue("@reccreatedon", reccreatedon);
            cmdxa.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
            cmdxa.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
            cmdxa.Parameters.AddWithValue("@expurgo_dias", exp_dias);
            cmdxa.ExecuteNonQuery();
            sqlConn2.Close();

            sqlConn2.Open();
            // The CTe archive copy maps CNPJ_TRANSP to CNPJ_EMISSOR, CNPJ_DEST to
            // CNPJ_DESTINATARIO and NCT to NUMERO, so archive rows share one column layout across
            // the three types.
            string sqlString3 = @"INSERT INTO LORDEVIO_EXPXML (CHAVEACESSO
                                           ,DATAEMISSAO
                                           ,TIPO
                                           ,CNPJ_EMISSOR
                                           ,CNPJ_DESTINATARIO
                                           ,NUMERO
                                           ,ID
                                           ,XML_TEXTO
                                           ,RECCREATEDBY
                                           ,RECCREATEDON
                                           ,RECMODIFIEDBY 
                                           ,RECMODIFIEDON
                                           )
                                     select CHAVEACESSO
                                           ,DATAEMISSAO
                                           ,'CTE' AS TIPO
                                           ,CNPJ_TRANSP
                                           ,CNPJ_DEST
                                           ,NCT
                                           ,ID
                                           ,XML_TEXTO
                                           ,@reccreatedby
                                           ,@reccreatedon
                                           ,@recmodifiedby
                                           ,@recmodifiedon
                                           from lordevio_CTe WHERE DATAEMISSAO < (GETDATE()-@expurgo_dias) 
                                           and not exists (select id from lordevio_expxml where tipo = 'CTE' and chaveacesso = lordevio_cte.chaveacesso )
                                           and STATUS_IMPORTACAO in ('Integrado a movimento','Evento de Cancelamento','Manifesto Confirmado')";
            SqlCommand cmdxb = new SqlCommand(sqlString3, sqlConn2);
            cmdxb.Parameters.AddWithValue("@reccreatedby", reccreatedby);
            cmdxb.Parameters.AddWithValue("@reccreatedon", reccreatedon);
            cmdxb.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
            cmdxb.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
            cmdxb.Parameters.AddWithValue("@expurgo_dias", exp_dias);
            cmdxb.ExecuteNonQuery();
            sqlConn2.Close();

            sqlConn2.Open();
            // Deletes XML rows whose ID and TIPO both match an archive row. The archive TIPO is
            // written as 'NFE', 'NFSE' or 'CTE', while LORDEVIO_XML uses 'NFe', 'NFSe' and 'CTe'.
            // This match therefore depends on a case-insensitive collation on those columns.
            string sqlString4 = @"delete from lordevio_xml  where exists (select id from lordevio_expxml where lordevio_expxml.id= lordevio_xml.id and lordevio_expxml.tipo = lordevio_xml.tipo)";
            SqlCommand cmdxc = new SqlCommand(sqlString4, sqlConn2);
            cmdxc.ExecuteNonQuery();
            sqlConn2.Close();

            sqlConn2.Open();
            // Deletes NFe rows whose ID is archived with TIPO 'NFE'. It runs after the copy, so
            // only rows already present in the archive are removed.
            string sqlString5 = @"delete from lordevio_nfe 
                                  where  exists (select id from lordevio_expxml where lordevio_nfe.id = id and tipo = 'NFE')";
            SqlCommand cmdxd = new SqlCommand(sqlString5, sqlConn2);
            cmdxd.ExecuteNonQuery();
            sqlConn2.Close();

            sqlConn2.Open();
            // Same ID-based delete for NFSe rows archived with TIPO 'NFSE'.
            string sqlString6 = @"delete from lordevio_nfse 
                                  where  exists (select id from lordevio_expxml where lordevio_nfse.id = id and tipo = 'NFSE')";
            SqlCommand cmdxf = new SqlCommand(sqlString6, sqlConn2);
            cmdxf.ExecuteNonQuery();
            sqlConn2.Close();

            sqlConn2.Open();
            // Same ID-based delete for CTe rows archived with TIPO 'CTE'.
            string sqlString7 = @"delete from lordevio_cte 
                                  where  exists (select id from lordevio_expxml where lordevio_cte.id = id and tipo = 'CTE')";
            SqlCommand cmdxg = new SqlCommand(sqlString7, sqlConn2);
            cmdxg.ExecuteNonQuery();
            sqlConn2.Close();

            sqlConn2.Open();
            // Deletes NFe item rows whose CHAVEACESSO appears anywhere in the archive, whatever
            // its type. It runs last, after the parent NFe rows are gone.
            string sqlString8 = @"delete from LORDEVIO_NFEITEM where exists (select chaveacesso from lordevio_expxml where chaveacesso = lordevio_nfeitem.chaveacesso)";
            SqlCommand cmdxh = new SqlCommand(sqlString8, sqlConn2);
            cmdxh.ExecuteNonQuery();
            sqlConn2.Close();
        }
        /// <summary>
        /// Sets the listed numeric columns of LORDEVIO_NFEITEM to DECIMAL(18, 4) in one batch of
        /// ALTER COLUMN statements. DECIMAL(18, 4) holds up to 14 digits before the point and 4
        /// after, so 1.23456 becomes 1.2346 and a value of 10^14 or more does not fit. There is no
        /// try, so an error such as a missing column reaches the caller.
        /// </summary>
        public static void Atualiza_MD(string constring)
        {
            SqlConnection sqlConn = new SqlConnection(constring);
            sqlConn.Open();
            // The columns cover product quantity and value fields plus the ICMS, IPI, PIS, COFINS,
            // II and ISSQN groups. ALTER COLUMN without NULL or NOT NULL applies the session's
            // default nullability, so under default settings a column declared NOT NULL becomes
            // nullable.
            string sqlString = @"
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN QCOM DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN VUNCOM DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN VPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN QTRIB DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN VUNTRIB DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN VFRETE DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN VSEG DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN VDESC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN VOUTRO DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN DI_VAFRMM DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN DI_ADI_VDESCDI DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN DETEXPORT_EXPORTIND_QEXPORT DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN RASTRO_QLOTE DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN MED_QLOTE DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN MED_VPMC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COMB_PMIXGN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COMB_QTEMP DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COMB_CIDE_QBCPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COMB_CIDE_VALIQPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COMB_CIDE_VCIDE DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS00_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS00_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS00_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS10_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS20_PREDBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS20_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS20_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS20_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS20_VICMSDESON DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS30_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS30_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS30_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS30_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS30_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS30_VICMSDESON DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS40_VICMSDESON DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS51_PREDBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS51_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS51_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS51_VICMSOP DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS51_PDIF DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS51_VICMSDIF DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS51_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS60_VBCSTRET DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS60_VICMSSTRET DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_PREDBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS70_VICMSDESON DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_PREDBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMS90_VICMSDESON DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_PREDBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSPART_PBCOP DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSST_VBCSTRET DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSST_VICMSSTRETBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSST_VBCSTDEST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSST_VICMSSTDEST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN101_PCREDSN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN101_VCREDICMSSN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN201_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN201_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN201_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN201_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN201_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN201_PCREDSN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN201_VCREDICMSSN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN202_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN202_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN202_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN202_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN202_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN500_VBCSTRET DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN500_VICMSSTRET DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_PREDBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_PICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_VICMS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_PMVAST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_PREDBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_VBCST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_PICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_VICMSST DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_PCREDSN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ICMSSN900_VCREDICMSSN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN IPITRIB_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN IPITRIB_PIPI DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN IPITRIB_QUNID DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN IPITRIB_VUNID DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN IPITRIB_VIPI DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISALIQ_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISALIQ_PPIS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISALIQ_VPIS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISQTDE_QBCPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISQTDE_VALIQPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISQTDE_VPIS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISOUTR_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISOUTR_PPIS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISOUTR_QBCPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISOUTR_VALIQPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PIS_PISOUTR_VPIS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PISST_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PISST_PPIS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PISST_QBCPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PISST_VALIQPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN PISST_VPIS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSALIQ_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSALIQ_PCOFINS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSALIQ_VCOFINS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSQTDE_QBCPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSQTDE_VALIQPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSQTDE_VCOFINS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSOUTR_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSOUTR_PCOFINS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSOUTR_QBCPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSOUTR_VALIQPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINS_COFINSOUTR_VCOFINS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINSST_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINSST_PCOFINS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINSST_QBCPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINSST_VALIQPROD DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN COFINSST_VCOFINS DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN II_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN II_VDESPADU DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN II_VII DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN II_VIOF DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VBC DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VALIQ DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VISSQN DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VDEDUCAO DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VOUTRO DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VDESCINCOND DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VDESCCOND DECIMAL(18, 4);
                                    ALTER TABLE LORDEVIO_NFEITEM ALTER COLUMN ISSQN_VISSRET DECIMAL(18, 4);

                                    ";
            // Changing a column's type can make the server read or rewrite every row, so the time
            // this batch takes grows with the number of rows in LORDEVIO_NFEITEM.
            SqlCommand command = new SqlCommand(sqlString, sqlConn);
            command.ExecuteNonQuery();
        }
    }
}
