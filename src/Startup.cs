/*
 * Configures the web portal. The constructor copies startup flags into the shared Config, and
 * ConfigureServices registers forwarded-header handling, sign-in through the Microsoft identity
 * platform with Graph token acquisition, controllers, web sockets, CORS and session state.
 * Configure builds the request pipeline, then initialises the shared engines with blocking calls
 * in a fixed order. That order is the logger and configuration, then the database and Log
 * Analytics, then the authentication engine, the crypto keys and finally the scenes. Session state
 * links the parts: the sign-in and sign-out events clear it, which is why UseSession runs before
 * UseAuthentication.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Identity.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Portal.Controllers;
using Portal.Models;
using Websockets;
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Security.Claims;

namespace Portal
{
    public class Startup
    {
        /// <summary>
        /// Long-form claim type for the tenant id; OnTokenValidated accepts it as well as the short
        /// "tid" form.
        /// </summary>
        public const string ObjectIdentifierType = @"http://schemas.microsoft.com/identity/claims/objectidentifier";
        public const string TenantIdType = @"http://schemas.microsoft.com/identity/claims/tenantid";

        public Startup(IConfiguration configuration)
        {
            Console.WriteLine("Starting portal in " + Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") + " - version: " + this.GetType()?.Assembly?.GetName()?.Version);
            Repository.RunningFromPortal();
            Configuration = configuration;

            // Only the exact string "1" turns on local user session storage; any other value, or
            // none, leaves Config.UseLocalDbUserSessions unchanged.
            var useLocalUserSessions = configuration.GetValue<string>("config:UseLocalUserDb");
            if (!String.IsNullOrEmpty(useLocalUserSessions))
            {
                if (useLocalUserSessions == "1")
                {
                    Config.UseLocalDbUserSessions = true;
                }
            }

            // Falls back to "0" when the Hydra-Index setting is absent.
            Config.HydraIndex = configuration.GetValue<string>("Hydra-Index") ?? "0";
        }

        public IConfiguration Configuration { get; }


        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            // setup forwarded header options
            services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders =
                    ForwardedHeaders.XForwardedFor |
                    ForwardedHeaders.XForwardedHost |
                    ForwardedHeaders.XForwardedProto;
                // We have to set the following lines otherwise the forwarded headers will not be processed.
                // This is neccessary especially when using Forefront Edge Protection!
                options.ForwardedHostHeaderName = "X-Original-Host";
                // Emptying both lists lifts the default restriction to loopback proxies, so the
                // forwarded headers are applied whichever address sends them.
                options.KnownNetworks.Clear();
                options.KnownProxies.Clear();
            });

            // Scopes are space separated, so "a b" yields two scopes; a missing setting leaves the
            // array null.
            var initialScopes = Configuration.GetValue<string>("DownstreamApi:Scopes")?.Split(' ');

            // In-memory distributed cache that backs the session state added further down.
            services.AddDistributedMemoryCache();

            // Sign-in users with the Microsoft identity platform
            services.AddAuthentication("OpenIdConnect")
                .AddMicrosoftIdentityWebApp(options =>
                {
                    options.TokenValidationParameters.ValidateIssuer = false;

                    Configuration.Bind("AzureAd", options);


                    options.Events.OnTokenValidated = async context =>
                    {
                        // The tenant may arrive as "tid" or under the long claim type; a token
                        // with neither is rejected by throwing, which fails the sign-in.
                        var tenantId = context.SecurityToken.Claims.FirstOrDefault(x => (x.Type == "tid" || x.Type == TenantIdType))?.Value;

                        if (string.IsNullOrWhiteSpace(tenantId))
                        {
                            throw new UnauthorizedAccessException("Unable to get tenantId from token.");
                        }

                        var principal = context.Principal;
                        var identity = principal.Identity as System.Security.Claims.ClaimsIdentity;

                        if (identity != null)
                        {
                            // Copied with ToList before removal so the identity's claims are not
                            // changed while FindAll is still enumerating them.
                            var claimsToRemove = identity.FindAll(GroupsToRemove).ToList();

                            claimsToRemove.ForEach(c =>
                            {
                                identity.TryRemoveClaim(c);
                            });
                        }

                        context.Principal = principal;

                        // clear the session here to not have to ask for the scene value over and over
                        if (context.HttpContext.Session.IsAvailable)
                        {
                            context.HttpContext.Session.Clear();
                        }
                    };
                    options.Events.OnAuthenticationFailed = context =>
                    {
                        // HandleResponse stops the default failure handling, so the caller
                        // receives the exception message as ASCII text in the response body.
                        context.HandleResponse();
                        context.Response.BodyWriter.WriteAsync(Encoding.ASCII.GetBytes(context.Exception.Message));
                        return Task.FromResult(0);
                    };

                    options.Events.OnRedirectToIdentityProviderForSignOut = async context =>
                    {
                        // Clearing on sign-out means the next sign-in starts with no cached
                        // session values.
                        if (context.HttpContext.Session.IsAvailable)
                        {
                            context.HttpContext.Session.Clear();
                        }
                    };
                })
                .EnableTokenAcquisitionToCallDownstreamApi(initialScopes)
                .AddMicrosoftGraph(Configuration.GetSection("DownstreamApi"))
                .AddInMemoryTokenCaches();

            services
               .AddControllers();

            services.AddWebSocketManager();

            //setup the CORS policy for the angular app to connect during development.
            services.AddCors(o => o.AddPolicy("MyPolicy", builder =>
            {
                // Only the Angular dev server on port 4200 is allowed, over both HTTP and HTTPS.
                builder.WithOrigins("http://localhost:4200", "https://localhost:4200")
                       .AllowAnyHeader()
                       .AllowAnyMethod();
            }));

            services.AddMvc().AddJsonOptions(options =>
             {
                 // Use property names as defined on the backend
                 options.JsonSerializerOptions.PropertyNamingPolicy = null;
             });
            // Add framework services.

            services.AddHttpContextAccessor();

            // Stores TempData in the session, which relies on AddSession and UseSession.
            services.AddMvc().AddSessionStateTempDataProvider();

            services.AddSession();

            services.AddMvc().SetCompatibilityVersion(CompatibilityVersion.Latest);
        }

        /// <summary>
        /// Predicate for OnTokenValidated: true for a "groups" claim whose value is not in the keep
        /// list. With the list empty, every groups claim matches, so a token carrying groups a and
        /// b loses both.
        /// </summary>
        private static bool GroupsToRemove(Claim claim)
        {
            // for now we do not cut down tokens
            var groups = new List<string> {};

            return claim.Type == "groups" && !groups.Contains(claim.Value);
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Runs first outside development, so scheme, host and client address are rewritten
                // before later middleware reads them.
                app.UseForwardedHeaders();
                app.UseExceptionHandler("/Account/Error");
            }

            var scopeFactory = app.ApplicationServices.GetRequiredService<IServiceScopeFactory>();
            // The handlers for both socket paths are resolved from this one scope.
            var serviceProvider = scopeFactory.CreateScope().ServiceProvider;

            app.UseWebSockets();

            //setup the websockets for general notifications
            app.MapWebSocketManager("/ws", handler: serviceProvider.GetService<NotificationsMessageHandler>());
            // Gives WebSocketDataHandler the one-shot ScriptSockets.GetScript lookup before /wsx
            // is mapped, so ids returned by SetScript can be resolved there.
            WebSocketDataHandler.ScriptLookup = ScriptSockets.GetScript;
            app.MapWebSocketManager("/wsx", handler: serviceProvider.GetService<WebSocketDataHandler>());

            // Must come before UseAuthentication, because the OpenID Connect events clear the
            // session and only do so when it is available.
            app.UseSession();

            app.UseAuthentication();

            app.UseHttpsRedirection();

            app.UseCors("MyPolicy");

            // Routing, authorization and endpoints have to stay in this order for authorization to
            // apply to the mapped controllers.
            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            // configure automapper
            var config = new MapperConfiguration(cfg =>
            {
                // Maps both directions between the entity Scene and AuthenticationScene; the
                // mapper is passed to AuthenticationEngine.Initialize below.
                cfg.CreateMap<Scene, HydraShared.AuthenticationEngine.AuthenticationScene>();
                cfg.CreateMap<HydraShared.AuthenticationEngine.AuthenticationScene, HydraShared.Entities.Scene>();
            });

            var mapper = new Mapper(config);


            // we need to inject a logger in the webAuthenticationHelper
            WebAuthenticationHelper.Initialize(logger, Configuration);
            HydraShared.HydraLicense.ProductInteractionHydra.IsLicensed = true;
            HydraShared.HydraLicense.ProductInteractionHydra.ValidTo = DateTime.MaxValue;
            // Each call below blocks with GetResult, so the portal does not finish starting until
            // all of them complete, and an exception here aborts startup.
            Hydra.HydraClassInit(logger, null, Configuration);
            Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync().GetAwaiter().GetResult();
            AuthenticationEngine.Initialize(logger, mapper, Configuration);

            // Only the key's length is logged, never its value.
            Program.RestKey = Configuration["Hydra-RESTAccess"];

            // sign an information out with key if set
            if (!string.IsNullOrEmpty(Program.RestKey))
            {
                logger.LogInformation($"REST key to access hydra is set. Length: {Program.RestKey.Length} ");
            }

            var cryptoKey = Configuration["Hydra-CryptoKey"];
            // Without Hydra-CryptoKey the process exits with code -1 before the crypto keys and
            // scenes are loaded.
            if (string.IsNullOrEmpty(cryptoKey))
            {
                logger.LogCritical("Crypto-Key is not set. Set a base64 string in the KeyVault. Exiting...");

                Environment.Exit(-1);
                return;
            }

            AuthenticationEngine.RunningFromPortal();
            AuthenticationEngine.SetAllCryptoKeys().GetAwaiter().GetResult();

            // Scenes are loaded only after the crypto keys have been set.
            AuthenticationEngine.SceneLoadAsync(false).GetAwaiter().GetResult();
        }
    }
}
