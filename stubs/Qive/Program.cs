// Stand-in for the Qive (Arquivei) API: console entry point; serves QiveServer on 127.0.0.1:<port> until killed.
//
// Usage:  dotnet run --project stubs/Qive -- <port> <folder> <api id> <api key>
// Client: HTTPS_PROXY=http://127.0.0.1:<port>  SSL_CERT_FILE=<abs path>/stubs/Qive/api.arquivei.com.br.pem
//
// The certificate and key (api.arquivei.com.br.pem / .key, compiled in as resources) were made once with
// OpenSSL 3.0 (which lacks `req -not_before`, hence `ca -selfsign` for the fixed validity):
//   mkdir ca && cd ca && touch index.txt && echo 01 > serial
//   printf '%s\n' '[ca]' 'default_ca=c' '[c]' 'database=index.txt' 'new_certs_dir=.' 'serial=serial' \
//     'default_md=sha256' 'policy=p' 'unique_subject=no' '[p]' 'commonName=supplied' '[ext]' \
//     'basicConstraints=critical,CA:true' 'keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign' \
//     'extendedKeyUsage=serverAuth' 'subjectAltName=DNS:api.arquivei.com.br' 'subjectKeyIdentifier=hash' > ca.cnf
//   openssl req -new -newkey rsa:2048 -nodes -keyout api.arquivei.com.br.key -subj "/CN=api.arquivei.com.br" -out req.csr
//   openssl ca -batch -config ca.cnf -selfsign -keyfile api.arquivei.com.br.key -in req.csr -extensions ext \
//     -startdate 20250101000000Z -enddate 21250101000000Z -notext -out api.arquivei.com.br.pem
namespace QiveStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: QiveStub <port> <folder> <api id> <api key>");
                return 2;
            }
            var server = new QiveServer(port, args[1], args[2], args[3]) { Log = Console.Error };
            server.Start();
            Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
