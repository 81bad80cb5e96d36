using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Importacao_XML
{
    // Importa as NFS-e baixadas da Qive/Arquivei (LORDEVIO_XML, TIPO = 'NFSe') para LORDEVIO_NFSE.
    // A Qive entrega CompNfse no namespace ABRASF (http://www.abrasf.org.br/nfse.xsd); o documento é
    // convertido num Nfse sem namespace e passado ao parse/insert de API_CONEXAO_NFSE_SQLSERVER.Insere_NFSe.
    // O ID de LORDEVIO_XML só é único dentro do TIPO, por isso a leitura e a marcação de STATUS
    // filtram TIPO = 'NFSe' (mesma regra de Oracle_Qive_NFSe).
    class API_ARQUIVEI_NFSE_SQLSERVER
    {
        /// <summary>
        /// This follows the CTe flow. Each pending NFSe row is converted to a namespace-free Nfse
        /// and inserted. One bad row does not stop the loop, and it stays at STATUS = 0.
        /// </summary>
        public static void Importa_LordeVio_NFse(string constring)
        {
            // SERIERPS falls back to the text 'null', not SQL NULL, so GetString(3) does not
            // throw. NUMERO_NFSE falls back to 20. A non-numeric NUMERO_NFSE value makes CONVERT
            // fail, and the whole read fails with it.
            string querydados = @"
                            select xml_texto,id,
                                ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WITH (NOLOCK) WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO
                               ,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WITH (NOLOCK) WHERE CHAVE = 'SERIERPS'), 'null') AS SERIERPS
                               ,ISNULL((SELECT CONVERT(INT,VALOR) AS VALOR FROM LORDEVIO_CONFIG WITH (NOLOCK) WHERE CHAVE = 'NUMERO_NFSE'), 20) AS NUMERO_NFSE
                             from lordevio_xml with (nolock) where tipo = 'NFSe' and status = 0 order by RECCREATEDON
                            ";

            // Lê todos os registros pendentes e fecha o reader antes dos inserts
            List<object[]> registros = new List<object[]>();
            using SqlConnection condados = new SqlConnection(constring);
            SqlCommand comandodados = new SqlCommand(querydados, condados);
            condados.Open();
            using SqlDataReader dados = comandodados.ExecuteReader();
            while (dados.Read())
            {
                string Xml_NFSe = dados.GetString(0);
                string Id = dados.GetSqlInt64(1).ToString();
                string DataInicio = DateTime.Parse(dados.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                string SerieRPS = dados.GetString(3);
                int TamanhoNumeroNFSe = dados.GetInt32(4);
                registros.Add(new object[] { Xml_NFSe, Id, DataInicio, SerieRPS, TamanhoNumeroNFSe });
            }
            dados.Close();
            condados.Close();

            foreach (object[] registro in registros)
            {
                try
                {
                    XmlDocument Xml = NfseSemNamespace((string)registro[0]);
                    // null means no Nfse element was found. The row is skipped without a log entry
                    // and stays pending.
                    if (Xml != null)
                    {
                        API_CONEXAO_NFSE_SQLSERVER.Insere_NFSe(constring, Xml, (string)registro[1], (string)registro[2], (string)registro[3], (int)registro[4]);
                    }
                }
                catch (Exception)
                {
                    // XML inválido: o registro fica com STATUS = 0, como nos demais importadores
                }
            }

            // Marca como processados somente os registros de NFSe que chegaram em LORDEVIO_NFSE
            using SqlConnection con2 = new SqlConnection(constring);
            con2.Open();
            string query = @"UPDATE X SET X.STATUS = 1
                             FROM LORDEVIO_XML X
                             WHERE X.STATUS = 0
                               AND X.TIPO = 'NFSe'
                               AND EXISTS (SELECT 1 FROM LORDEVIO_NFSE N WITH (NOLOCK) WHERE N.ID = X.ID)";
            SqlCommand cmd = new SqlCommand(query, con2);
            cmd.ExecuteNonQuery();
            con2.Close();
        }

        // Converte o XML da Qive (CompNfse/Nfse ou Nfse, com ou sem namespace) num documento
        // cuja raiz é um Nfse sem namespace, que é o formato lido por Insere_NFSe.
        // Retorna null se o documento não tiver um Nfse na raiz ou logo abaixo de CompNfse.
        internal static XmlDocument NfseSemNamespace(string textoXml)
        {
            if (!string.IsNullOrEmpty(textoXml) && textoXml[0] == '\uFEFF')
            {
                textoXml = textoXml.Substring(1);
            }
            // Malformed text throws here. The exception reaches the caller's catch.
            XDocument origem = XDocument.Parse(textoXml);
            XElement nfse = null;
            if (origem.Root.Name.LocalName == "Nfse")
            {
                nfse = origem.Root;
            }
            else if (origem.Root.Name.LocalName == "CompNfse")
            {
                // Only direct children of CompNfse are searched, and the first Nfse found is used.
                nfse = origem.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "Nfse");
            }
            if (nfse == null)
            {
                return null;
            }

            XmlDocument Xml = new XmlDocument();
            // The element is serialized without indentation and loaded again, because Insere_NFSe
            // receives an XmlDocument.
            Xml.LoadXml(RemoveNamespace(nfse).ToString(SaveOptions.DisableFormatting));
            return Xml;
        }

        private static XElement RemoveNamespace(XElement elemento)
        {
            XElement novo = new XElement(elemento.Name.LocalName);
            foreach (XAttribute atributo in elemento.Attributes())
            {
                // Descarta xmlns/xmlns:x e não repete atributos que só diferiam no namespace
                if (!atributo.IsNamespaceDeclaration && novo.Attribute(atributo.Name.LocalName) == null)
                {
                    novo.Add(new XAttribute(atributo.Name.LocalName, atributo.Value));
                }
            }
            foreach (XNode no in elemento.Nodes())
            {
                XElement filho = no as XElement;
                // Text, comment and CDATA nodes are copied as they are. Adding a node that already
                // has a parent clones it, so the source document is left unchanged.
                novo.Add(filho != null ? RemoveNamespace(filho) : no);
            }
            return novo;
        }
    }
}
