using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using QiveStub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Importacao_XML.OracleTests
{
    // Um banco novo por teste: um arquivo SQLite aberto pelo stand-in de Oracle (stubs/Oracle), com db/lordevio_oracle.sql
    // e as tabelas do RM carregados comando a comando. A API Qive é o stand-in de stubs/Qive, um só para todos os testes
    // (HTTPS_PROXY), com a pasta esvaziada a cada teste.
    public sealed class Ambiente
    {
        public static readonly string Raiz = typeof(Ambiente).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Raiz").Value;
        public const string ApiId = "id-teste", ApiKey = "chave-teste";
        /// <summary>
        /// Static field initializers run in textual order, so this folder exists before IniciaQive
        /// on the next line uses it.
        /// </summary>
        static readonly string PastaQive = Directory.CreateTempSubdirectory("qive-ora").FullName;
        /// <summary>
        /// Started once per test run and shared by every test; this is why test parallelization is
        /// disabled for the assembly.
        /// </summary>
        static readonly QiveServer Qive = IniciaQive();
        /// <summary>
        /// A new temporary folder for each Ambiente, so each test opens a database file of its own.
        /// </summary>
        public readonly string ConnectionString = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory("lordevio-ora").FullName, "lordevio.db");

        public Ambiente()
        {
            foreach (var script in new[] { "db/lordevio_oracle.sql", "stubs/Oracle/rm_oracle.sql" })
                foreach (var comando in File.ReadAllText(Path.Combine(Raiz, script)).Split(';'))
                    if (comando.Split('\n').Any(l => l.Trim().Length > 0 && !l.Trim().StartsWith("--"))) Executa(comando);
            // The served documents and received.jsonl from earlier tests are removed, so Serve and
            // Recebidos only see this test.
            foreach (var d in new DirectoryInfo(PastaQive).GetFileSystemInfos()) if (d is DirectoryInfo dir) dir.Delete(true); else d.Delete();
            // As chaves dos passos só de SQL Server (CADFOR_AUTO, ITEM_NFE) ficam de fora; as demais valem o padrão do código.
            Config("AMBIENTE", "QIVE");
            Config("ID", ApiId);
            Config("KEY", ApiKey);
            // ImportaDocsTests.CnpjFilial is this same CNPJ written without punctuation.
            Executa("INSERT INTO GFILIAL (CODCOLIGADA, CODFILIAL, CGC) VALUES (1, 1, :CGC)", ("CGC", "22.222.222/0001-22"));   // a filial destinatária dos documentos
        }

        static QiveServer IniciaQive()
        {
            var qive = new QiveServer(0, PastaQive, ApiId, ApiKey);
            qive.Start();
            Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{qive.Port}");
            return qive;
        }

        // Um documento servido pela API em /v1/<caminho>, com o nome da chave de acesso
        public void Serve(string caminho, string chave, string conteudo)
        {
            Directory.CreateDirectory(Path.Combine(PastaQive, caminho));
            File.WriteAllText(Path.Combine(PastaQive, caminho, chave + ".xml"), conteudo);
        }

        // O que o código enviou à API (POSTs)
        public string[] Recebidos()
        {
            var arquivo = Path.Combine(PastaQive, "received.jsonl");
            // Empty array when nothing has been posted yet.
            return File.Exists(arquivo) ? File.ReadAllLines(arquivo) : new string[0];
        }

        public int Executa(string sql, params (string, object)[] parametros)
        {
            using var conn = new OracleConnection(ConnectionString);
            conn.Open();
            // Without BindByName, Oracle parameters bind by position rather than by their ":name".
            using var cmd = new OracleCommand(sql, conn) { BindByName = true };
            foreach (var (nome, valor) in parametros) cmd.Parameters.Add(new OracleParameter(nome, valor));
            return cmd.ExecuteNonQuery();
        }

        public List<object[]> Linhas(string sql)
        {
            using var conn = new OracleConnection(ConnectionString);
            conn.Open();
            using var reader = new OracleCommand(sql, conn).ExecuteReader();
            var linhas = new List<object[]>();
            while (reader.Read())
                linhas.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
            return linhas;
        }

        public void Config(string chave, string valor)
        {
            // Delete then insert, so a key never holds two values and a second call replaces the
            // first.
            Executa("DELETE FROM LORDEVIO_CONFIG WHERE CHAVE = :C", ("C", chave));
            Executa("INSERT INTO LORDEVIO_CONFIG (CHAVE, VALOR) VALUES (:C, :V)", ("C", chave), ("V", valor));
        }
    }
}
