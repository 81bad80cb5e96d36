/*
 * Gives each test its own database and a Qive API server that all tests share. The database is a
 * fresh file loaded from db/lordevio.sql and stubs/SqlServer/rm.sql and served over TDS on a free
 * port. The QiveServer is reached through the HTTPS_PROXY variable. Static fields are set up once
 * per process, so the Qive folder and proxy are shared, which is why the assembly turns off test
 * parallelization. Each constructor clears that folder and writes the ID and KEY config rows
 * again. Tests seed data with Executa and InsereXml, read it with Linhas and Valor, feed the API
 * with Serve and read what was posted with Recebidos.
 */
using System.Data.SqlClient;
using System.Reflection;
using QiveStub;
using SqlServerStub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Importacao_XML.Tests
{
    // Um banco novo por teste: o stand-in de SQL Server num arquivo temporário, com db/ e as tabelas do RM carregados.
    // A API Qive é o stand-in de stubs/Qive, um só para todos os testes (HTTPS_PROXY), com a pasta esvaziada a cada teste.
    public sealed class Ambiente : IDisposable
    {
        public static readonly string Raiz = AcharRaiz();
        public const string ApiId = "id-teste", ApiKey = "chave-teste";
        static readonly string PastaQive = Directory.CreateTempSubdirectory("qive").FullName;
        /// <summary>
        /// Static initializers run in text order, so PastaQive must stay above this line; otherwise
        /// IniciaQive would pass a null folder to QiveServer.
        /// </summary>
        static readonly QiveServer Qive = IniciaQive();
        public readonly string Pasta = Directory.CreateTempSubdirectory("lordevio").FullName;
        public readonly string ConnectionString;
        readonly TdsServer server;

        public Ambiente()
        {
            var engine = new Engine(Path.Combine(Pasta, "lordevio.db"));
            engine.LoadScript(File.ReadAllText(Path.Combine(Raiz, "db", "lordevio.sql")));
            engine.LoadScript(File.ReadAllText(Path.Combine(Raiz, "stubs", "SqlServer", "rm.sql")));
            // Port 0 lets the server pick a free port, which the connection string then reads back
            // from server.Port.
            server = new TdsServer(engine, 0);
            server.Start();
            ConnectionString = $"Server=127.0.0.1,{server.Port};Database=lordevio;User Id=sa;Password=x;MultipleActiveResultSets=True";
            // Deletes what earlier tests served and any received.jsonl, removing subfolders
            // recursively, so Recebidos only shows this test's requests.
            foreach (var d in new DirectoryInfo(PastaQive).GetFileSystemInfos()) if (d is DirectoryInfo dir) dir.Delete(true); else d.Delete();
            // This runs after the scripts have created LORDEVIO_CONFIG. The credentials match the
            // ones given to QiveServer, so tests that overwrite KEY get rejected calls.
            Config("ID", ApiId);
            Config("KEY", ApiKey);
        }

        static QiveServer IniciaQive()
        {
            var qive = new QiveServer(0, PastaQive, ApiId, ApiKey);
            qive.Start();
            // Sets the proxy for the whole process, so every HTTPS request the importer makes goes
            // to the local QiveServer.
            Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{qive.Port}");
            return qive;
        }

        // Um documento servido pela API em /v1/<caminho>
        public void Serve(string caminho, string arquivo, string conteudo)
        {
            Directory.CreateDirectory(Path.Combine(PastaQive, caminho));
            File.WriteAllText(Path.Combine(PastaQive, caminho, arquivo), conteudo);
        }

        // O que o código enviou à API (POSTs)
        public string[] Recebidos()
        {
            var arquivo = Path.Combine(PastaQive, "received.jsonl");
            // With no file, nothing has been posted yet, and the method returns an empty array
            // instead of throwing.
            return File.Exists(arquivo) ? File.ReadAllLines(arquivo) : new string[0];
        }

        /// <summary>
        /// Single throws unless exactly one AssemblyMetadata entry has the key "Raiz", which makes
        /// type initialization of Ambiente fail.
        /// </summary>
        static string AcharRaiz() => typeof(Ambiente).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>().Single(a => a.Key == "Raiz").Value;

        public int Executa(string sql, params (string, object)[] parametros)
        {
            using var conn = new SqlConnection(ConnectionString);
            conn.Open();
            using var cmd = new SqlCommand(sql, conn);
            // A null value becomes DBNull, so the parameter is sent as SQL NULL instead of making
            // the command fail.
            foreach (var (nome, valor) in parametros) cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            return cmd.ExecuteNonQuery();
        }

        public List<object[]> Linhas(string sql)
        {
            using var conn = new SqlConnection(ConnectionString);
            conn.Open();
            using var reader = new SqlCommand(sql, conn).ExecuteReader();
            var linhas = new List<object[]>();
            while (reader.Read())
            {
                var valores = new object[reader.FieldCount];
                reader.GetValues(valores);
                // DBNull is turned into null so that assertions can compare cells directly with
                // null or with plain values.
                linhas.Add(valores.Select(v => v is DBNull ? null : v).ToArray());
            }
            return linhas;
        }

        /// <summary>
        /// Returns the first column of the first row. It is null both when there are no rows and
        /// when that cell is NULL.
        /// </summary>
        public object Valor(string sql) => Linhas(sql).FirstOrDefault()?[0];

        // Antes de Importa_Docs: Cria_Chaves só cria as chaves que faltam.
        public void Config(string chave, string valor) =>
            Executa("DELETE FROM LORDEVIO_CONFIG WHERE CHAVE = @C; INSERT INTO LORDEVIO_CONFIG (CHAVE, VALOR) VALUES (@C, @V)", ("@V", valor), ("@C", chave));

        /// <summary>
        /// Rows always start with STATUS 0. After a run, the tests expect processed rows to be at
        /// 1.
        /// </summary>
        public void InsereXml(long id, string tipo, string texto) =>
            Executa(@"INSERT INTO LORDEVIO_XML (ID, TIPO, XML_TEXTO, STATUS, RECCREATEDBY, RECCREATEDON)
                      VALUES (@ID, @TIPO, @XML, 0, 'teste', '2025/03/01 00:00:00')", ("@ID", id), ("@TIPO", tipo), ("@XML", texto));

        public void Dispose()
        {
            // Clearing the pools keeps later tests from reusing pooled connections to this stopped
            // server's port.
            server.Stop();
            SqlConnection.ClearAllPools();
        }
    }
}
