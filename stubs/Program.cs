// Stand-ins for outside services ThreadWeaver talks to, served from one small web server on
// loopback: start it with `dotnet run --project stubs -- --urls http://127.0.0.1:10080`.
//   /v1/messages   Anthropic's Messages API (Claude), for summaries      (Claude.cs)
//   /v1.0/me/...   Microsoft Graph's mail API, for Microsoft 365 accounts (Graph.cs)
using ThreadWeaver.Stubs;

var app = WebApplication.CreateBuilder(args).Build();
Claude.Map(app);
Graph.Map(app);
app.Run();
