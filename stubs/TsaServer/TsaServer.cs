// A small RFC 3161 time-stamp server for tests, standing in for a public TSA (none is reachable
// here). At start it makes an RSA 2048 key and a self-signed certificate with the critical
// id-kp-timeStamping extended key usage, then answers POSTed application/timestamp-query requests
// on http://127.0.0.1:PORT/ with DER application/timestamp-reply responses (SHA256withRSA
// signature, policy 1.2.3.4.1, increasing serial numbers, SHA-1/SHA-256/... imprints as BouncyCastle
// allows). Bad requests get a rejection response; anything but POST gets HTTP 405. No persistence,
// no CRLs, no TLS, no accuracy field.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

public static class TsaServer
{
    public const string PolicyOid = "1.2.3.4.1";

    public static HttpListener Start(int port)
    {
        var random = new SecureRandom();
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new KeyGenerationParameters(random, 2048));
        AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();

        var name = new X509Name("CN=Test TSA, O=Test, C=DE");
        var certGen = new X509V3CertificateGenerator();
        certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        certGen.SetIssuerDN(name);
        certGen.SetSubjectDN(name);
        certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGen.SetNotAfter(DateTime.UtcNow.AddDays(-1).AddYears(1));
        certGen.SetPublicKey(keys.Public);
        certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
        X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private, random));

        var tokenGen = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, PolicyOid);
        tokenGen.SetCertificates(X509StoreFactory.Create("Certificate/Collection",
            new X509CollectionStoreParameters(new ArrayList { cert })));

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        long serial = 0;
        var thread = new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { break; } // listener stopped
                try
                {
                    Answer(context, tokenGen, ++serial); // one request at a time, on this thread
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("tsa: " + e.Message);
                    try { context.Response.Abort(); } catch (Exception) { }
                }
            }
        });
        thread.IsBackground = true;
        thread.Start();
        return listener;
    }

    private static void Answer(HttpListenerContext context, TimeStampTokenGenerator tokenGen, long serial)
    {
        // a new response generator each time: BouncyCastle 1.9's keeps the status strings of earlier responses
        var accepted = new ArrayList { TspAlgorithms.Sha1, TspAlgorithms.Sha256, TspAlgorithms.Sha384, TspAlgorithms.Sha512 };
        var responseGen = new TimeStampResponseGenerator(tokenGen, accepted);
        var response = context.Response;
        if (context.Request.HttpMethod != "POST")
        {
            response.StatusCode = 405;
            response.Close();
            return;
        }
        byte[] body;
        using (var ms = new MemoryStream())
        {
            context.Request.InputStream.CopyTo(ms);
            body = ms.ToArray();
        }

        TimeStampResponse tsResponse;
        try
        {
            if (body.Length == 0) throw new IOException("empty body");
            var request = new TimeStampRequest(body);
            tsResponse = responseGen.Generate(request, BigInteger.ValueOf(serial), DateTime.UtcNow);
        }
        catch (Exception e) // not DER, not a TimeStampReq, ...
        {
            tsResponse = responseGen.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, "bad request: " + e.Message);
        }

        byte[] reply = tsResponse.GetEncoded();
        response.StatusCode = 200;
        response.ContentType = "application/timestamp-reply";
        response.ContentLength64 = reply.Length;
        response.OutputStream.Write(reply, 0, reply.Length);
        response.Close();
    }

    static int Main(string[] args)
    {
        int port = 8318;
        if (args.Length > 0 && !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: TsaServer [port]");
            return 2;
        }
        HttpListener listener = Start(port);
        Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
        GC.KeepAlive(listener);
        return 0;
    }
}
