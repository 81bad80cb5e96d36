/*
 * Checks LogHelper against the database that Ambiente sets up for each test. Each test opens its
 * own SqlConnection and passes it to InserirLog and DeletarLog, then reads LORDEVIO_LOG back
 * through Ambiente to verify the stored columns.
 */
using System.Data.SqlClient;

namespace Importacao_XML.Tests
{
    public class LogHelperTests
    {
        [Fact]
        public void InserirLog_grava_e_DeletarLog_apaga_pelo_codigo()
        {
            using var amb = new Ambiente();
            using var conn = new SqlConnection(amb.ConnectionString);
            conn.Open();

            LogHelper.InserirLog(conn, 901, new DateTime(2025, 3, 1, 10, 0, 0), "erro 901");
            LogHelper.InserirLog(conn, 902, new DateTime(2025, 3, 1, 11, 0, 0), "erro 902");
            // Deleting code 901 must leave row 902 untouched, so exactly one row should remain.
            LogHelper.DeletarLog(conn, 901);

            // RECCREATEDBY is not passed in by the caller, so LogHelper itself must fill it with
            // "importador".
            Assert.Equal(new object[] { 902, new DateTime(2025, 3, 1, 11, 0, 0), "erro 902", "importador" },
                         amb.Linhas("SELECT ID, DATAHORA, MENSAGEM, RECCREATEDBY FROM LORDEVIO_LOG").Single());
        }

        // As colunas de auditoria levam a hora da gravação, não a do primeiro uso da classe (o processo pode durar dias).
        [Fact]
        public void Cada_log_leva_a_hora_em_que_foi_gravado()
        {
            using var amb = new Ambiente();
            using var conn = new SqlConnection(amb.ConnectionString);
            conn.Open();
            LogHelper.InserirLog(conn, 901, DateTime.Now, "primeiro");
            // Sleeping a little over one second makes the second row's audit times strictly later,
            // even if they are stored only to the second.
            Thread.Sleep(1100);
            LogHelper.InserirLog(conn, 902, DateTime.Now, "segundo");

            var log = amb.Linhas("SELECT RECCREATEDON, RECMODIFIEDON FROM LORDEVIO_LOG ORDER BY ID");
            // Because of ORDER BY ID, log[0] is row 901 and log[1] is row 902.
            Assert.True((DateTime)log[1][0] > (DateTime)log[0][0]);
            Assert.True((DateTime)log[1][1] > (DateTime)log[0][1]);
        }
    }
}
