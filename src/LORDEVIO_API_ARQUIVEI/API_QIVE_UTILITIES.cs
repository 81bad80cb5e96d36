/*
 * Moves 'utilities' documents, which are staged as JSON in LORDEVIO_XML, into separate tables:
 * electricity bills and their items, telecom bills and their items, generic documents and latam
 * documents. It then marks the staged rows as processed. A reader walks the pending staged rows,
 * and for each row read it sends one T-SQL batch over the same connection. That batch selects
 * every pending utilities row by itself, so its work is not limited to the row just read. NOT
 * EXISTS checks on the document id keep duplicates out, and any exception from the batch is
 * written to LORDEVIO_LOG over a second connection before the loop continues.
 */
using System;
using System.Data.SqlClient;

namespace Importacao_XML.LORDEVIO_API_ARQUIVEI
{
    /// <summary>
    /// Has no fields or instance state; all the work is in the single static method below.
    /// </summary>
    internal class API_QIVE_UTILITIES
    {
        /// <summary>
        /// constring is a SQL Server connection string, used both for the main connection and for
        /// the separate logging connection. Nothing is returned, so the outcome shows only in the
        /// target tables, the status of the LORDEVIO_XML rows and LORDEVIO_LOG.
        /// </summary>
        public static void Importa_LORDEVIO_Utilities(string constring)
        {
            // Picks the staged rows still pending (status 0) of type 'utilities', reading with
            // NOLOCK so no shared locks are taken. DATAINICIO comes from LORDEVIO_CONFIG, and
            // ISNULL supplies '01/01/1900' when no row has that key.
            string QRY_SELECT = @"select xml_texto,id,
                                ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                                from lordevio_xml  with (nolock) where status = 0 and tipo = 'utilities'";

            // This connection is shared by the reader and by each batch command created inside the
            // loop.
            SqlConnection cnn = new SqlConnection(constring);
            SqlCommand cmd = new SqlCommand(QRY_SELECT, cnn);

            // Must be open before ExecuteReader, and it stays open for the whole loop.
            cnn.Open();
            // The reader stays open while cmd2 runs on the same connection in each iteration.
            SqlDataReader dr = cmd.ExecuteReader();
            // Runs once per pending row. After the first successful pass, the batch's final UPDATE
            // has set all pending utilities rows to STATUS 1, so later passes find nothing with
            // STATUS = 0 unless new staged rows have arrived since.
            while (dr.Read())
            {
                // Only the batch execution is guarded, so a failure in one iteration is logged and
                // the reader moves on to the next row.
                try
                {

                    // The statements run in this order: electricity, electricity items, telecom,
                    // telecom items, generic, latam, then the two UPDATEs. The STATUS = 1 update
                    // has to stay last, because every INSERT filters on r.STATUS = 0 and would
                    // find no rows after it. New IDs are MAX(ID), read once before each INSERT,
                    // plus ROW_NUMBER. For example, with MAX(ID) 40 and three new rows the IDs are
                    // 41, 42 and 43, and an empty table gives 1, 2 and 3. Telecom instead stores
                    // the document's '$.id' as ID and checks duplicates on it, and latam supplies
                    // no ID column at all.
                    string QRY_INSERT = @"
                                        DECLARE @UltimoID_ELETRO INT = ISNULL((SELECT MAX(ID) FROM LORDEVIO_ELETRO), 0);
                                            INSERT INTO LORDEVIO_ELETRO (ID,
                                                ID_DOCUMENTO,
                                                CHAVEACESSO,
                                                UNID_CONSUMO,
                                                TOTAL,
                                                VENCIMENTO,
                                                EMISSAO,
                                                MOEDA,
		                                        CNPJ_EMISSOR,
		                                        NOME_EMISSOR,
		                                        CNPJ_TOMADOR,
		                                        NOME_TOMADOR,
		                                        ICMS_BASE,
		                                        ICMS_ALIQUOTA,
		                                        ICMS_VALOR,
		                                        LINHADIGITAVEL,
		                                        NUMERO,
                                                STATUS_IMPORTACAO,
		                                        RECCREATEDBY,
		                                        RECCREATEDON
		
                                            )
                                            SELECT 
	                                        @UltimoID_ELETRO + ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS NovoID,
                                                JSON_VALUE(d.value, '$.id'),
                                                JSON_VALUE(d.value, '$.electricity.access_key'),
                                                JSON_VALUE(d.value, '$.electricity.consumer_unit'),
                                                TRY_CAST(JSON_VALUE(d.value, '$.electricity.total_amount') AS DECIMAL(18,4)),
                                                TRY_CAST(JSON_VALUE(d.value, '$.electricity.due_date') AS DATETIME),
                                                TRY_CAST(JSON_VALUE(d.value, '$.electricity.emission_date') AS DATETIME),
                                                JSON_VALUE(d.value, '$.electricity.currency'),
		                                        JSON_VALUE(d.value, '$.electricity.emitter.tax_id'),
		                                        JSON_VALUE(d.value, '$.electricity.emitter.name'),
		                                        JSON_VALUE(d.value, '$.electricity.taker.tax_id'),
		                                        JSON_VALUE(d.value, '$.electricity.taker.name'),
		                                        CONVERT(MONEY,JSON_VALUE(d.value, '$.electricity.taxes.icms.base')),
		                                        CONVERT(MONEY,JSON_VALUE(d.value, '$.electricity.taxes.icms.tax_rate')),
		                                        CONVERT(MONEY,JSON_VALUE(d.value, '$.electricity.taxes.icms.amount')),
		                                        JSON_VALUE(d.value, '$.electricity.boleto.digitable_line'),
		                                        JSON_VALUE(d.value, '$.electricity.nf_number'),
                                                'Pendente',
		                                        'QIVE',
		                                        GETDATE()
                                            FROM LORDEVIO_XML r
                                            CROSS APPLY OPENJSON(r.xml_texto, '$.data') d
                                            WHERE r.STATUS = 0 and r.tipo = 'utilities'
                                              AND JSON_VALUE(d.value, '$.document_type') = 'electricity'
                                              AND JSON_VALUE(d.value, '$.electricity.access_key') IS NOT NULL
                                              AND NOT EXISTS (SELECT 1 FROM LORDEVIO_ELETRO WHERE ID_DOCUMENTO = JSON_VALUE(d.value, '$.id'))
                                              ;

    /*-----------------------------------------*/
    /*-- ELECTRICITY ITEMS*/
    /*-----------------------------------------*/
                                            DECLARE @UltimoID_E INT = ISNULL((SELECT MAX(ID) FROM LORDEVIO_ELETRO_ITEM), 0);

                                                INSERT INTO LORDEVIO_ELETRO_ITEM (ID,
                                                    ID_DOCUMENTO,
                                                    DESCRICAO,
                                                    QUANTIDADE,
		                                            VALOR,
		                                            RECCREATEDBY,
		                                            RECCREATEDON
                                                )
                                                SELECT 
		                                            @UltimoID_E + ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS NovoID,
                                                    JSON_VALUE(d.value, '$.id'),
                                                    JSON_VALUE(i.value, '$.description'),
		                                            1,
                                                    TRY_CAST(JSON_VALUE(i.value, '$.amount') AS DECIMAL(18,4)),
		                                            'QIVE',
		                                            GETDATE()
                                                FROM LORDEVIO_XML r
                                                CROSS APPLY OPENJSON(r.xml_texto, '$.data') d
                                                OUTER APPLY OPENJSON(d.value, '$.electricity.items') i
                                                WHERE r.STATUS = 0 and r.tipo = 'utilities'
                                                  AND JSON_VALUE(d.value, '$.document_type') = 'electricity'
                                                  AND i.value IS NOT NULL
                                                  AND NOT EXISTS (SELECT 1 FROM LORDEVIO_ELETRO_ITEM WHERE ID_DOCUMENTO = JSON_VALUE(d.value, '$.id'));

    /*-----------------------------------------*/
    /*-- TELECOM*/
    /*-----------------------------------------*/
                                            INSERT INTO LORDEVIO_TELECOM (
                                                ID ,
		                                        CHAVEACESSO ,
		                                        VALOR ,
		                                        MOEDA ,
		                                        VENCIMENTO,
		                                        EMISSAO,
		                                        NUMERONF,
		                                        SERIE,
		                                        CNPJ_TOMADOR,
		                                        NOME_TOMADOR,
		                                        CNPJ_EMISSOR,
		                                        NOME_EMISSOR,
		                                        INFADICIONAL,
		                                        LINHADIGITAVEL,
		                                        ICMS_BASE,
		                                        ICMS_ALIQUOTA,
		                                        ICMS_VALOR,
                                                STATUS_IMPORTACAO,
		                                        RECCREATEDBY,
		                                        RECCREATEDON
                                            )
                                            SELECT 
                                                JSON_VALUE(d.value, '$.id'),
                                                JSON_VALUE(d.value, '$.telecom.access_key'),
                                                TRY_CAST(JSON_VALUE(d.value, '$.telecom.total_amount') AS DECIMAL(18,4)),
                                                JSON_VALUE(d.value, '$.telecom.currency'),
                                                TRY_CAST(JSON_VALUE(d.value, '$.telecom.due_date') AS DATETIME),
                                                TRY_CAST(JSON_VALUE(d.value, '$.telecom.emission_date') AS DATETIME),
                                                JSON_VALUE(d.value, '$.telecom.nf_number'),
                                                JSON_VALUE(d.value, '$.telecom.serie'),
                                                JSON_VALUE(d.value, '$.telecom.taker.tax_id'),
		                                        JSON_VALUE(d.value, '$.telecom.taker.name'),
                                                JSON_VALUE(d.value, '$.telecom.emitter.tax_id'), 
		                                        JSON_VALUE(d.value, '$.telecom.emitter.name'),
		                                        JSON_VALUE(d.value, '$.telecom.additional_information'),
		                                        JSON_VALUE(d.value, '$.telecom.boleto.digitable_line'),
		                                        JSON_VALUE(d.value, '$.telecom.taxes.icms.base'),
		                                        JSON_VALUE(d.value, '$.telecom.taxes.icms.tax_rate'),
		                                        JSON_VALUE(d.value, '$.telecom.taxes.icms.amount'),
                                                'Pendente',
		                                        'QIVE',
		                                        GETDATE()
                                            FROM LORDEVIO_XML r
                                            CROSS APPLY OPENJSON(r.XML_TEXTO, '$.data') d
                                            WHERE r.STATUS = 0 and r.tipo = 'utilities'
                                              AND JSON_VALUE(d.value, '$.document_type') = 'telecom'
                                              AND NOT EXISTS (SELECT 1 FROM LORDEVIO_TELECOM WHERE ID = JSON_VALUE(d.value, '$.id'));

    /*-----------------------------------------*/
    /*-- TELECOM ITEMS*/
    /*-----------------------------------------*/
                                          /*-- 1. Capturamos o valor máximo atual em uma variável*/
                                        DECLARE @UltimoID INT = ISNULL((SELECT MAX(ID) FROM LORDEVIO_TELECOM_ITEM), 0);

                                        /*-- 2. Realizamos o INSERT somando o ROW_NUMBER() ao valor da variável*/
                                        INSERT INTO LORDEVIO_TELECOM_ITEM (
                                            ID,
                                            ID_DOCUMENTO,
                                            DESCRICAO,
                                            VALOR,
	                                        RECCREATEDBY,
	                                        RECCREATEDON
                                        )
                                        SELECT 
                                            @UltimoID + ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS NovoID,
                                            JSON_VALUE(d.value, '$.id'),
                                            JSON_VALUE(i.value, '$.description'),
                                            TRY_CAST(JSON_VALUE(i.value, '$.amount') AS DECIMAL(18,4)),
	                                        'QIVE',
	                                        GETDATE()
                                        FROM LORDEVIO_XML r
                                        CROSS APPLY OPENJSON(r.XML_TEXTO, '$.data') d
                                        OUTER APPLY OPENJSON(d.value, '$.telecom.items') i
                                        WHERE r.STATUS = 0 and r.tipo = 'utilities'
                                          AND JSON_VALUE(d.value, '$.document_type') = 'telecom'
                                          AND i.value IS NOT NULL
                                          AND NOT EXISTS (SELECT 1 FROM LORDEVIO_TELECOM_ITEM WHERE ID_DOCUMENTO = JSON_VALUE(d.value, '$.id'));

    /*-----------------------------------------*/
    /*-- GENERIC (BÁSICO)*/
    /*-----------------------------------------*/
                                    DECLARE @UltimoID_G INT = ISNULL((SELECT MAX(ID) FROM LORDEVIO_GENERIC), 0);
                                        INSERT INTO LORDEVIO_GENERIC (ID,
                                            ID_DOCUMENTO,
                                            SUBTIPO,
                                            EMISSAO,
                                            ID_DOC,
                                            TOTAL,
                                            STATUS_IMPORTACAO,
		                                    RECCREATEDBY,
		                                    RECCREATEDON
                                        )
                                        SELECT 
	                                        @UltimoID_G + ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS NovoID_G,
                                            JSON_VALUE(d.value, '$.id'),
                                            JSON_VALUE(d.value, '$.generic.parsed_document.sub_type'),
                                            TRY_CAST(JSON_VALUE(d.value, '$.generic.parsed_document.emission_date') AS DATETIME),
                                            JSON_VALUE(d.value, '$.generic.parsed_document.document_id'),
                                            TRY_CAST(JSON_VALUE(d.value, '$.generic.parsed_document.total_amount') AS DECIMAL(18,4)),
                                            'Pendente',
		                                    'QIVE',
		                                    GETDATE()
                                        FROM LORDEVIO_XML r
                                        CROSS APPLY OPENJSON(r.XML_TEXTO, '$.data') d
                                        WHERE r.STATUS = 0 and r.tipo = 'utilities'
                                          AND JSON_VALUE(d.value, '$.document_type') = 'generic'
                                          AND NOT EXISTS (SELECT 1 FROM LORDEVIO_GENERIC WHERE ID_DOCUMENTO = JSON_VALUE(d.value, '$.id'));

    /*-----------------------------------------*/
    /*-- LATAM (MÍNIMO)*/
    /*-----------------------------------------*/
                                        INSERT INTO LORDEVIO_LATAM (
                                            ID_DOCUMENTO,
                                            PAIS,
                                            TOTAL,
                                            EMISSAO,
                                            Status,
                                            STATUS_IMPORTACAO,
		                                    RECCREATEDBY,
		                                    RECCREATEDON
                                        )
                                        SELECT 
                                            JSON_VALUE(d.value, '$.id'),
                                            JSON_VALUE(d.value, '$.latam.parsed_document.country'),
                                            TRY_CAST(JSON_VALUE(d.value, '$.latam.parsed_document.total') AS DECIMAL(18,2)),
                                            TRY_CAST(JSON_VALUE(d.value, '$.latam.parsed_document.emission_date') AS DATETIME),
                                            JSON_VALUE(d.value, '$.latam.parsed_document.status'),
                                            'Pendente',
		                                    'QIVE',
		                                    GETDATE()
                                        FROM LORDEVIO_XML r
                                        CROSS APPLY OPENJSON(r.XML_TEXTO, '$.data') d
                                        WHERE r.STATUS = 0 and r.tipo = 'utilities'
                                          AND JSON_VALUE(d.value, '$.document_type') = 'latam'
                                          AND NOT EXISTS (SELECT 1 FROM LORDEVIO_LATAM WHERE ID_DOCUMENTO = JSON_VALUE(d.value, '$.id'));

    /*-----------------------------------------*/
    /*-- MARCAR COMO PROCESSADO*/
    -----------------------------------------
                                        UPDATE LORDEVIO_XML
                                        SET STATUS = 1,RECMODIFIEDBY = 'QIVE',RECMODIFIEDON = GETDATE()
                                        WHERE STATUS = 0 AND tipo = 'utilities'

                                        UPDATE LORDEVIO_CONFIG SET VALOR = (SELECT CONVERT(VARCHAR(4), YEAR(GETDATE())) + RIGHT('0' + CONVERT(VARCHAR(2), MONTH(GETDATE())), 2)) WHERE CHAVE = 'UTILITIES_ANO_MES'

                                        ;
                                        ";
                    // Each JSON element of '$.data' is routed by '$.document_type'. Electricity
                    // rows also need a non-null access_key, which the other kinds do not. The
                    // items inserts use OUTER APPLY together with i.value IS NOT NULL, so a
                    // document with an empty or missing items array adds no item rows. Once any
                    // item with a given ID_DOCUMENTO exists, none of that document's items are
                    // inserted again. Electricity items always get QUANTIDADE 1.
                    SqlCommand cmd2 = new SqlCommand(QRY_INSERT, cnn);
                    // The batch runs without an explicit transaction, so statements that completed
                    // before an error keep their rows. On a later run, the NOT EXISTS checks let
                    // those documents be skipped while the rest are retried.
                    using (cmd2)
                    {
                        // Fields read with TRY_CAST become NULL when the text does not convert.
                        // The electricity ICMS fields use CONVERT(MONEY, ...), which raises an
                        // error on non-numeric text; that error reaches the catch below as an
                        // exception. The last UPDATE writes year and month as six characters,
                        // padding the month with RIGHT('0' + month, 2), so month 7 becomes '07'
                        // and month 11 stays '11'.
                        cmd2.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    using SqlConnection connection_log = new SqlConnection(constring);
                    // The log entry uses its own connection, opened here and disposed by the using
                    // declaration when the catch block ends. It does not touch cnn, which still
                    // has the reader open on it.
                    connection_log.Open();
                    // The log ID is MAX(ID) + 1 taken inside the INSERT, so an empty log gets ID 1
                    // and a log whose highest ID is 7 gets 8. All four audit columns are filled
                    // with 'importador' and the current time.
                    SqlCommand command_log = new SqlCommand(@"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                              SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, 'importador', GETDATE(), 'importador', GETDATE()", connection_log);
                    // The message goes in as a parameter and not as part of the SQL text, so
                    // quotes in ex.Message cannot break the statement. It is a fixed prefix
                    // followed by the exception text only, with no staged row id.
                    command_log.Parameters.AddWithValue("@MENSAGEM", "Erro ao importar utilities de LORDEVIO_XML: " + ex.Message);
                    // Writes one log row for each exception caught in an iteration.
                    command_log.ExecuteNonQuery();
                }

            }
            // Reached once dr.Read() returns false; closing the main connection also ends the
            // reader that was using it.
            cnn.Close();
        }
    }
}
