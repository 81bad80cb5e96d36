/*
 * Creates the given directory, with any missing parents, when it does not exist.
 */
using System.IO;


namespace Importacao_XML
{
    class Cria_Pasta
    {
        public static void CriarPasta(string caminho)
        {
            if (!Directory.Exists(caminho))
            {
                Directory.CreateDirectory(caminho);
            }
        }
    }
}
