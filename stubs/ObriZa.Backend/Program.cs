// Stand-in for the ObriZa backend HTTP API (see README). Start: dotnet run --project stubs/ObriZa.Backend -- --urls http://127.0.0.1:5080
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
GeoServices.Map(app);
app.Run();
