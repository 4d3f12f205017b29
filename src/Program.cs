/*
 * Starts the portal host and retries a failed start. Main runs the host built by CreateHostBuilder
 * and, on an exception, waits 15 seconds and tries again, rethrowing once the retries are used up.
 * CreateHostBuilder layers JSON and environment-variable settings. It then reads
 * config:KeyVaultUri to choose cloud-specific sign-in and Graph endpoints and to add Azure Key
 * Vault as a configuration source, and hands the web pipeline to Startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Azure.Identity;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Portal
{
    public class Program
    {
        /// <summary>
        /// Set by Startup.Configure from the Hydra-RESTAccess setting; it is null before that runs
        /// or when the setting is absent.
        /// </summary>
        public static string RestKey;

        public static void Main(string[] args)
        {
            // The first attempt is not a retry, so up to six attempts run: failures at retryNum 0
            // through 4 each lead to a wait, and a failure with retryNum at 5 rethrows.
            int retryCount = 5;
            int retryNum = 0;

            bool success = false;

            while (!success)
            {
                try
                {
                    // Start the application itself
                    CreateHostBuilder(args).Build().Run();
                    // Run blocks until the host shuts down, so reaching this line means a normal
                    // stop, which ends the loop.
                    success = true;
                }
                catch (Exception ex)
                {
                    if (retryNum >= retryCount)
                    {
                        // Tired of retrying, total failure
                        Console.WriteLine("We run into an issue and will exit the application:");
                        Console.WriteLine(ex);
                        throw;
                    }
                    else
                    {
                        // Wait and retry
                        Console.WriteLine("We run into an issue and will wait and retry the operation ({0}):", retryNum);
                        Console.WriteLine(ex);
                        retryNum++;
                        // The pause blocks the main thread; five retries add up to 75 seconds of
                        // waiting.
                        System.Threading.Tasks.Task.Delay(15000).Wait();
                    }
                }
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureLogging((ctx, logging) =>
                {
                })
                .ConfigureHostConfiguration(config =>
                {
                    config.SetBasePath(Directory.GetCurrentDirectory());
                    // appsettings.json is required, so a missing file throws and goes through the
                    // retry loop in Main. Both JSON files reload on change, and environment
                    // variables, added last, override them.
                    config.AddJsonFile("appsettings.json", false, true);
                    var envName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
                    config.AddJsonFile($"appsettings.{envName}.json", true, true);
                    config.AddEnvironmentVariables();
                })
                .ConfigureAppConfiguration((ctx, builder) =>
                {
                    // Builds the sources added so far only to read the vault address; no Key Vault
                    // source exists at this point.
                    var keyVaultUri = builder.Build()["config:KeyVaultUri"];
                    if (!string.IsNullOrEmpty(keyVaultUri))
                    {
                        // The vault suffix selects a sovereign cloud and sets its login and Graph
                        // endpoints; any other suffix adds nothing here, so those values come from
                        // the other settings.
                        if (keyVaultUri.EndsWith(".vault.azure.cn"))
                        {
                            builder.AddInMemoryCollection(new[]
                            {
                                // handle more complex instance setup
                                new KeyValuePair<string, string>("AzureAd:Instance", "https://login.chinacloudapi.cn/"),
                                new KeyValuePair<string, string>("DownstreamApi:BaseUrl", "https://microsoftgraph.chinacloudapi.cn/v1.0")
                            });
                        }
                        else if (keyVaultUri.EndsWith(".vault.usgovcloudapi.net"))
                        {
                            builder.AddInMemoryCollection(new[]
                            {
                                // handle more complex instance setup
                                new KeyValuePair<string, string>("AzureAd:Instance", "https://login.microsoftonline.us/"),
                                new KeyValuePair<string, string>("DownstreamApi:BaseUrl", "https://graph.microsoft.us/v1.0")
                            });
                        }
                        else if (keyVaultUri.EndsWith(".vault.microsoftazure.de"))
                        {
                            builder.AddInMemoryCollection(new[]
                            {
                                // handle more complex instance setup
                                new KeyValuePair<string, string>("AzureAd:Instance", "https://login.microsoftonline.de/"),
                                new KeyValuePair<string, string>("DownstreamApi:BaseUrl", "https://graph.microsoft.de/v1.0")
                            });
                        }

                        // Added after the in-memory values, so a Key Vault secret with the same
                        // key takes precedence; interactive credentials are excluded from the
                        // credential chain.
                        builder.AddAzureKeyVault(new Uri(keyVaultUri), new DefaultAzureCredential(false));
                    }
                })
                .ConfigureWebHostDefaults(webBuilder => { webBuilder.UseStartup<Startup>(); });
        }
    }
}
