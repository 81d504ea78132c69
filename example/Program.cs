using MassTransit;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddMassTransitDashboard();

var app = builder.Build();

app.UseMassTransitDashboard();

app.Run();


public partial class Program;
