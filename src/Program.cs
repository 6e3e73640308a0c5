/*
 * Builds the web app with controllers and the HTTP context accessor, then runs the billing schema
 * script and the configured ManagementServerScript against the billing database. After that it
 * maps controllers behind middleware that turns a HandlerException into its status code and a JSON
 * error body.
 */
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
var app = builder.Build();

// The billing tables first, then the management server stand-in's tables and rows.
var dbCtx = new CVCloudDBContext(app.Services);
foreach (string script in new[] { "cvcloud.sql", app.Configuration["ManagementServerScript"] })
{
    // A missing ManagementServerScript setting makes Path.Combine throw, which stops startup.
    dbCtx.Query(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, script)));
}

// Registered before MapControllers so that it wraps controller execution; exceptions of any other
// type pass through unchanged.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (HandlerException e)
    {
        context.Response.StatusCode = (int)e.Status;
        await context.Response.WriteAsJsonAsync(new { errorCode = e.ErrorCode, errorMessage = e.Message });
    }
});
app.MapControllers();
app.Run();
