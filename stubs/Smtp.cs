// Stands in for Gmail's SMTP server (smtp.gmail.com:587) that Utilities.Gmail.Send talks to: EHLO,
// STARTTLS, AUTH LOGIN or PLAIN, then MAIL/RCPT/DATA. Listens on 127.0.0.1:587 (the scripts map
// smtp.gmail.com there) and writes each message as it came to DATA_DIR/mail/{time}-{id}.eml.
// Its self-signed certificate for smtp.gmail.com is made at each start and written to
// DATA_DIR/smtp.crt, which stubs/start.sh gives Mono to trust.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>
/// Accepts SMTP connections in a background loop, serves each on its own task through STARTTLS,
/// AUTH, MAIL, RCPT and DATA, and saves each accepted message to its own file.
/// </summary>
public static class Smtp {
    public static void Map(WebApplication app, string dataDir) {
        var certificate = Certificate();
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, "smtp.crt"), certificate.ExportCertificatePem());
        var listener = new TcpListener(IPAddress.Loopback, 587);
        listener.Start();
        _ = Task.Run(async () => {
            while (true) {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client, certificate, Path.Combine(dataDir, "mail")));
            }
        });
    }

    static async Task Serve(TcpClient client, X509Certificate2 certificate, string mailDir) {
        using var _ = client;
        Stream stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        bool tls = false;
        string? user = null, from = null;
        var to = new List<string>();
        async Task Reply(string line) {
            var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            await stream.WriteAsync(bytes);
            await stream.FlushAsync();
        }
        async Task<string> Read() => await reader.ReadLineAsync() ?? throw new EndOfStreamException();
        static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        try {
            await Reply("220 smtp.gmail.com ESMTP ready");
            while (true) {
                var line = await Read();
                var verb = line.Split(' ')[0].ToUpperInvariant();
                var arg = line.Length > verb.Length ? line[(verb.Length + 1)..].Trim() : "";
                switch (verb) {
                    // Only EHLO greets here; HELO, which Gmail also accepts, falls to the 502
                    // reply.
                    case "EHLO":
                        await Reply("250-smtp.gmail.com at your service");
                        await Reply(tls ? "250 AUTH LOGIN PLAIN" : "250 STARTTLS");
                        break;
                    case "STARTTLS":
                        await Reply("220 2.0.0 Ready to start TLS");
                        var ssl = new SslStream(stream);
                        // System.Net.Mail.SmtpClient of Mono asks for TLS 1.0, which OpenSSL 3 allows only
                        // at security level 0 (.NET sets it for this encryption policy) and with a suite
                        // that .NET's default list lacks; the list below holds no null cipher.
#pragma warning disable SYSLIB0039, SYSLIB0040
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions {
                            ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls12 | SslProtocols.Tls13,
                            EncryptionPolicy = EncryptionPolicy.AllowNoEncryption,
                            CipherSuitesPolicy = new([TlsCipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA, TlsCipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256, TlsCipherSuite.TLS_AES_128_GCM_SHA256]) });
#pragma warning restore SYSLIB0039, SYSLIB0040
                        stream = ssl;
                        reader = new StreamReader(ssl, Encoding.UTF8);
                        tls = true;
                        user = from = null;
                        break;
                    case "AUTH":
                        if (!tls) { await Reply("530 5.7.0 Must issue a STARTTLS command first."); break; }
                        var parts = arg.Split(' ');
                        string name, password;
                        if (parts[0].ToUpperInvariant() == "PLAIN") {
                            if (parts.Length < 2) await Reply("334 ");
                            var fields = Decode(parts.Length < 2 ? await Read() : parts[1]).Split('\0');
                            (name, password) = fields.Length == 3 ? (fields[1], fields[2]) : ("", "");
                        } else if (parts[0].ToUpperInvariant() == "LOGIN") {
                            if (parts.Length < 2) await Reply("334 VXNlcm5hbWU6");
                            name = Decode(parts.Length < 2 ? await Read() : parts[1]);
                            await Reply("334 UGFzc3dvcmQ6");
                            password = Decode(await Read());
                        } else {
                            await Reply("504 5.7.4 Unrecognized authentication type.");
                            break;
                        }
                        // Gmail checks the account and password; this stub accepts any pair and
                        // refuses only an empty name or password.
                        if (name == "" || password == "") { await Reply("535 5.7.8 Username and Password not accepted."); break; }
                        user = name;
                        await Reply("235 2.7.0 Accepted");
                        break;
                    case "MAIL":
                        if (user == null) { await Reply("530 5.7.0 Authentication Required."); break; }
                        from = arg;
                        to.Clear();
                        await Reply("250 2.1.0 OK");
                        break;
                    case "RCPT":
                        if (from == null) { await Reply("503 5.5.1 MAIL first."); break; }
                        to.Add(arg);
                        await Reply("250 2.1.5 OK");
                        break;
                    case "DATA":
                        if (to.Count == 0) { await Reply("503 5.5.1 RCPT first."); break; }
                        await Reply("354 Go ahead");
                        var message = new StringBuilder();
                        for (var l = await Read(); l != "."; l = await Read()) {
                            message.Append(l.StartsWith('.') ? l[1..] : l).Append("\r\n");
                        }
                        Directory.CreateDirectory(mailDir);
                        await File.WriteAllTextAsync(Path.Combine(mailDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml"), message.ToString());
                        from = null;
                        await Reply("250 2.0.0 OK");
                        break;
                    case "RSET":
                        from = null;
                        await Reply("250 2.1.5 Flushed");
                        break;
                    case "NOOP":
                        await Reply("250 2.0.0 OK");
                        break;
                    case "QUIT":
                        await Reply("221 2.0.0 closing connection");
                        return;
                    default:
                        await Reply("502 5.5.1 Unrecognized command.");
                        break;
                }
            }
        } catch (Exception ex) when (ex is IOException or EndOfStreamException or AuthenticationException or SocketException) {
        }
    }

    /// <summary>
    /// Self-signed certificate for smtp.gmail.com. The subject differs at each start: Mono's store
    /// keeps a certificate under the hash of its subject, and cert-sync would drop a new one that
    /// shares it with the one it replaces.
    /// </summary>
    static X509Certificate2 Certificate() {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=smtp.gmail.com, O=Stand-in {DateTime.UtcNow:yyyyMMddHHmmssfff}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("smtp.gmail.com");
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
