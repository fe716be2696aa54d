// Stand-ins for outside services ThreadWeaver talks to, served from one small web server on loopback:
//   dotnet run --project stubs -- --urls "http://127.0.0.1:10080;https://127.0.0.1:10443" --proxy 127.0.0.1:10081 --certificate stubs.pem
//   /v1/messages          Anthropic's Messages API (Claude), for summaries       (Claude.cs)
//   /v1.0/me/...          Microsoft Graph's mail API, for Microsoft 365 accounts  (Graph.cs)
//   /{tenant}/oauth2/...  Microsoft's sign-in for those accounts                  (SignIn.cs)
// --proxy starts the tunnel that takes the app's https requests for Microsoft to the https address, whose
// certificate is written to --certificate (Tunnel.cs); --user is who signs in when no one is named.
using System.Net;
using ThreadWeaver.Stubs;

var builder = WebApplication.CreateBuilder(args);
var certificate = Tunnel.Certificate(builder.Configuration["certificate"] ?? Path.Combine(Path.GetTempPath(), "threadweaver-stubs.pem"));
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
var app = builder.Build();
Claude.Map(app);
Graph.Map(app);
SignIn.Map(app, app.Configuration["user"] ?? "user@example.test");
await app.StartAsync();
if (app.Configuration["proxy"] is { } proxy)
{
    var https = app.Urls.Select(u => new Uri(u)).First(u => u.Scheme == "https");
    _ = Tunnel.Run(IPEndPoint.Parse(proxy), new IPEndPoint(IPAddress.Parse(https.Host), https.Port));
}
await app.WaitForShutdownAsync();
