// Registers the configured health checks, maps their endpoints, then runs the web app.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHealthChecks().AddMivolinHealthCheck(builder.Configuration);

var app = builder.Build();
app.MapMivolinHealthChecks();
app.Run();
