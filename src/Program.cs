using CollectDiagnostic.Common;
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Builder;
using System;

class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Add Razor Pages
        builder.Services.AddRazorPages();
       
        // Backs both session and the IDistributedCache given to pages, so their data is per
        // process and lost on restart.
        builder.Services.AddDistributedMemoryCache();

        // Add session
        builder.Services.AddSession(options =>
        {
            // Sessions end after 60 idle minutes, and the OTP, username and analysis results go
            // with them.
            options.IdleTimeout = TimeSpan.FromMinutes(60);
        });

        builder.Services.AddTransient<AppCacheManager>();

        var app = builder.Build();

        // Create the database with its seed if it is missing
        using (var context = new CollectDiagnosticContext())
        {
            // Creates the schema only when the database is absent; an existing database is left as
            // is.
            context.Database.EnsureCreated();
        }

        // Configure the HTTP request pipeline.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        // use session
        app.UseSession();

        app.UseHttpsRedirection();
        app.UseStaticFiles();

        // Add the custom middleware here
        app.UseMiddleware<EncryptDecryptQueryString>();


        app.UseRouting();

        app.UseAuthorization();

        app.MapRazorPages();

      

        app.Run();
    }
   
}
