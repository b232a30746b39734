// Stand-ins for the outside servers the tools talk to. One WebApplication; each service file maps
// its routes on its own address(es) through app.Listen, so a new service is one more line below.
//   dotnet run --project stubs -- --facebook-data stubs/sample-facebook.json --data stubs/data
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Routing.Matching;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<MatcherPolicy, PortPolicy>();
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(o => o.ServerCertificate = Stub.Certificate()));
var app = builder.Build();

Facebook.Map(app, app.Configuration["facebook-data"]);
Facebook.MapBasic(app);
Facebook.MapMobile(app);
Facebook.MapDesktop(app);
GoogleSheets.Map(app, app.Configuration["data"] ?? "stubs/data");
License.Map(app);
Smtp.Map(app, app.Configuration["data"] ?? "stubs/data");

app.Run();

public static class Stub {
    /// <summary>Listens on the given addresses and returns a route group answering only on their ports.</summary>
    public static RouteGroupBuilder Listen(this WebApplication app, params string[] urls) {
        foreach (var url in urls) app.Urls.Add(url);
        return app.MapGroup("").WithMetadata(new Ports(urls.Select(u => new Uri(u).Port).ToArray()));
    }

    /// <summary>Self-signed certificate for *.facebook.com, made at each start.</summary>
    public static X509Certificate2 Certificate() {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=*.facebook.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("*.facebook.com");
        names.AddDnsName("facebook.com");
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>The local ports a route answers on (the Host header may name another port).</summary>
public record Ports(int[] List);

class PortPolicy : MatcherPolicy, IEndpointSelectorPolicy {
    public override int Order => 0;
    public bool AppliesToEndpoints(IReadOnlyList<Endpoint> endpoints) => endpoints.Any(e => e.Metadata.GetMetadata<Ports>() != null);
    public Task ApplyAsync(HttpContext context, CandidateSet candidates) {
        for (int i = 0; i < candidates.Count; i++) {
            var ports = candidates[i].Endpoint.Metadata.GetMetadata<Ports>();
            if (ports != null && !ports.List.Contains(context.Connection.LocalPort)) candidates.SetValidity(i, false);
        }
        return Task.CompletedTask;
    }
}
