using Melteria.Shared.Example;

var builder = WebApplication.CreateBuilder(args);
// As ABP hosts run: without the container's build check, which trips over the validator's settings parameters.
builder.Host.UseDefaultServiceProvider(options => options.ValidateOnBuild = false);
await builder.Services.AddApplicationAsync<ExampleHostModule>();
var app = builder.Build();
await app.InitializeApplicationAsync();
await app.RunAsync();
