/*
 * Reads the integration id stored under CONEXAONFE_ID in LORDEVIO_CONFIG, sends it in the
 * id-integracao header to the authentication endpoint, and returns the token field of the JSON
 * reply, or an empty string when the response status is not a success.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Data.SqlClient;

namespace Importacao_XML
{
    class Autenticacao_ConexaoNFe
    {
        public string autenticacao_conexaoNFe(string constring)
        {
            string sql = "SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_ID'";
            using SqlConnection conn = new SqlConnection(constring);
            conn.Open();
            SqlCommand cmd = new SqlCommand(sql, conn);
            using SqlDataReader dr = cmd.ExecuteReader();
            // Read is not checked: if no CONEXAONFE_ID row exists, Read returns false and
            // GetString throws InvalidOperationException.
            dr.Read();
            string id_conexaonfe = dr.GetString(0);

            string token = String.Empty;
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("id-integracao", id_conexaonfe);

            HttpResponseMessage response = httpClient.GetAsync("https://api.conexaonfe.com.br/v1/autenticacao").Result;

            if (response.IsSuccessStatusCode)
            {
                var resultado = response.Content.ReadAsStringAsync().Result;
                JObject dados = JObject.Parse(resultado);
                token = (string)dados["token"];
            }
            return token;
        }
    }
}
