/*
 * Configures the web host in two phases that the runtime calls in order. ConfigureServices first
 * binds and validates AppConfig and ends the process if it is missing or invalid. It then
 * registers the HTTP clients, the pooled database context, authentication and authorization, MVC,
 * Swagger, CORS, data protection, the application services and the cron jobs. Configure builds the
 * request pipeline from those registrations and reads the same AppConfig back through IOptions.
 * The configured path prefix is state shared across both phases: it shapes the auth cookie path,
 * the pipeline's PathBase, the Swagger server URL and the index.html rewriting step.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using BrameRix.Infrastructure;
using System;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using Microsoft.OpenApi.Models;
using MySqlConnector;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Cors.Infrastructure;
using NWebsec.Core.Common.Middleware.Options;
using Microsoft.AspNetCore.SpaServices;
using BrameRix.Helpers;
using BrameRix.Services.Interfaces;
using BrameRix.Services;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using BrameRix.Security.RBAC;
using BrameRix.Services.ClusterService;
using BrameRix.Services.ScheduledTasks;
using System.Linq;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.SettingsService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfSetService;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.FeedService;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using BrameRix.Infrastructure.Middlewares.IndexHtmlModifier;
using BrameRix.Helpers.WebRootPathProvider;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Serilog;
using BrameRix.Infrastructure.ResponseHandler;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrameRix.Infrastructure.JsonConverters;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.Filters;

namespace BrameRix
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        private readonly IWebHostEnvironment _env;

        public Startup(IConfiguration configuration, IWebHostEnvironment env)
        {
            Configuration = configuration;
            _env = env;
        }

        public void ConfigureServices(IServiceCollection services) // called by runtime, Use this method to add services to the container
        {
            // Binds the whole configuration root, not one section, to AppConfig. The binder yields
            // null when nothing could be bound, and that is treated as fatal before any service is
            // registered.
            var appConfig = Configuration.Get<AppConfig>();
            if (appConfig == null)
            {
                Console.WriteLine("Could not load the configuration settings, make sure you have passed required configurations either via json file or environment variables, please contact support@vendor.example for help.");
                Environment.Exit(1);
                return;
            }
            try
            {
                // Validate reports failure by throwing. Any exception is printed, with its inner
                // message when there is one, and the process exits with code 1, so the host never
                // starts with invalid settings.
                appConfig.Validate();
            }
            catch (Exception e)
            {
                Console.WriteLine($"[BrameRix][Error] configuration settings validation failed, {e.Message}");
                if (e.InnerException is not null)
                    Console.WriteLine($"inner exception: {e.InnerException.Message}");
                Environment.Exit(1);
                return;
            }
            // Registers the same root configuration as IOptions<AppConfig>, and Configure reads it
            // back from there instead of reusing the local appConfig instance.
            services.Configure<AppConfig>(Configuration);
            services.AddHttpContextAccessor();
            services.AddMemoryCache();
            var version = BrameRix.Helpers.Utils.GetAppVersion();
            // Built once and shared by both named clients, so every outgoing request made through
            // either client identifies the application and its running version.
            var BrameRixUserAgent =  $"BrameRix/{version}";
            // Named client that consumers resolve through IHttpClientFactory by the name
            // StandardClient. Its primary handler transparently decompresses gzip, deflate and
            // Brotli responses.
            services
            .AddHttpClient("StandardClient", c =>
            {
                c.DefaultRequestHeaders.Add("User-Agent", BrameRixUserAgent);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli
            });
            services
            .AddHttpClient("ClientIgnoringTlsErrors", c =>
            {
                c.DefaultRequestHeaders.Add("User-Agent", BrameRixUserAgent);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) =>
                {
                    return true;
                },
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli
            });
            // Add DbContextPool to services, this allow us to reuse data contexts using pooling for performance.
            services.AddDbContextPool<BrameRixContext>(
                options => {
                    // The options callback reads the Database section directly instead of using
                    // appConfig, so the connection settings come straight from configuration
                    // whenever context options are built.
                    var dbConfig = Configuration.GetSection("Database").Get<DatabaseSettings>();
                    var connectionString = Utils.GetMariaDbDatabaseConnectionString(dbConfig);
                    // Pooled contexts are reset and reused across requests instead of being
                    // constructed each time, and the pool retains at most 1024 instances.
                    options.UseMySql(connectionString,
                        ServerVersion.AutoDetect(connectionString),
                        mySqlOptions =>
                        {
                            // Applies the configured per-command timeout to every query issued
                            // through the context.
                            mySqlOptions.CommandTimeout(dbConfig.CommandTimeout);
                        });
                },
                poolSize: 1024
            );
            // Used by both cookie redirect handlers below, so their JSON error bodies omit null
            // properties, matching the controllers' JSON settings.
            var jsonSerializerOptions = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            services.AddScoped<IUserService, UserService>();
            // The always-allow handlers are swapped in only when authentication is disabled in the
            // advanced settings and the license check also passes. If either condition is false,
            // the cookie scheme and permission policies in the else branch are used.
            if (appConfig.AdvancedSettings.DisableAuthentication && appConfig.IsLicenseProfissionalOrEnterprise())
            {
                services.AddAuthentication(options =>
                {
                    // Both default schemes point at the always-allow handler, so authentication
                    // and challenges never fall through to another scheme.
                    options.DefaultAuthenticateScheme = "AlwaysAllowScheme";
                    options.DefaultChallengeScheme = "AlwaysAllowScheme";
                }).AddScheme<AuthenticationSchemeOptions, Security.Authentication.AlwaysAllowAuthenticationHandler>("AlwaysAllowScheme", _ => { });
                services.AddAuthorization();
                // Replaces the policy provider and handler, so any policy name requested by an
                // attribute resolves to an always-allow policy in this mode.
                services.AddSingleton<IAuthorizationPolicyProvider, AlwaysAllowPolicyProvider>();
                services.AddScoped<IAuthorizationHandler, AlwaysAllowAuthorizationHandler>();
            }
            else
            {
                // configure authentication
                services.AddAuthentication("Cookies")
                    .AddCookie("Cookies", options =>
                    {
                        // Fixed cookie name, so the browser keeps a single auth cookie for the app
                        // regardless of which scheme name is in use.
                        options.Cookie.Name = "BrameRixAuth";
                        // With a prefix such as /rix, the browser only sends the cookie for paths
                        // under /rix. With no prefix, the framework's default cookie path applies.
                        if (!string.IsNullOrEmpty(appConfig.Hosting.PathPrefix))
                            options.Cookie.Path = appConfig.Hosting.PathPrefix;
                        options.Cookie.SameSite = SameSiteMode.Strict;
                        options.Cookie.HttpOnly = true;
                        // SameAsRequest sets the Secure flag only when the sign-in request itself
                        // arrived over HTTPS, so plain-HTTP deployments still receive a usable
                        // cookie.
                        options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                        options.LoginPath = "/login";
                        // StartsWithSegments matches whole segments: /api and /api/hosts match,
                        // but /apix does not.
                        var apiPath = new PathString("/api");
                        options.Events = new CookieAuthenticationEvents
                        {
                            OnRedirectToLogin = context =>
                            {
                                // API callers get a JSON 401 instead of a redirect to the login
                                // page, so client code can detect an expired session. Every other
                                // path is redirected, as the default handler would do.
                                if (context.Request.Path.StartsWithSegments(apiPath))
                                {
                                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                                    context.Response.ContentType = "application/json";
                                    var errorResponse = new { success = false, status = StatusCodes.Status401Unauthorized, message = "Authentication required" };
                                    return context.Response.WriteAsJsonAsync(errorResponse, jsonSerializerOptions);
                                }
                                else
                                {
                                    context.Response.Redirect(context.RedirectUri);
                                }
                                return Task.CompletedTask;
                            },
                            OnRedirectToAccessDenied = context =>
                            {
                                // The same split applies to authorization failures. API paths get
                                // status 403 with an ApiResponse body carrying
                                // ResponseStatus.Unauthorized, and other paths are redirected.
                                if (context.Request.Path.StartsWithSegments(apiPath))
                                {
                                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                                    context.Response.ContentType = "application/json";
                                    var errorResponse = new ApiResponse<string>(false, ResponseStatus.Unauthorized, "Insufficient permissions");
                                    return context.Response.WriteAsJsonAsync<ApiResponse<string>>(errorResponse, jsonSerializerOptions);
                                }
                                else
                                {
                                    context.Response.Redirect(context.RedirectUri);
                                }
                                return Task.CompletedTask;
                            }
                        };
                    });
                services.AddAuthorization();
                // Builds permission-based policies on demand from policy names. The provider is a
                // singleton, while the handler that evaluates them is resolved per request scope.
                services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
                services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();

            }
            services.AddMvcCore()
                .ConfigureApiBehaviorOptions(options =>
                {
                    // Replaces the automatic 400 response that MVC produces for invalid model
                    // state, so the body follows the app's own response envelopes.
                    options.InvalidModelStateResponseFactory = actionContext =>
                    {
                        var controllerActionDesc = actionContext.ActionDescriptor as Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor;
                        // Null when the action is not a controller action, which sends the request
                        // to the internal ApiResponse envelope below.
                        var controllerNamespace = controllerActionDesc?.ControllerTypeInfo.Namespace;
                        ILogger<Startup> logger = actionContext.HttpContext.RequestServices.GetRequiredService<ILogger<Startup>>();
                        // Only the first error of the first invalid model-state entry is reported.
                        // If that yields no message, the final text is just "Error: ".
                        string modelstateErrorMessage = actionContext.ModelState.Values
                        .Where(x => x.ValidationState == Microsoft.AspNetCore.Mvc.ModelBinding.ModelValidationState.Invalid)
                        .FirstOrDefault()
                        ?.Errors.FirstOrDefault()?.ErrorMessage;
                        // Shortens the action display name for the log. For example,
                        // "BrameRix.Controllers.HostsController.Get (BrameRix)" splits on dots to
                        // "Get (BrameRix)", then on spaces to "Get".
                        logger.LogDebug("Bad Request to: {Name} ,Error: {Msg}", actionContext.ActionDescriptor.DisplayName?.Split(".").Last().Split(" ").First(), modelstateErrorMessage);
                        object errorMessage;
                        // Public API controllers get the PublicApiResponse shape with numeric
                        // status 400. All other controllers get the ApiResponse shape with
                        // ResponseStatus.BadRequest.
                        if (controllerNamespace != null && controllerNamespace.Contains("BrameRix.Controllers.PublicAPI"))
                        {
                            errorMessage = new PublicApiResponse<string>(false, (int)System.Net.HttpStatusCode.BadRequest, $"Error: {modelstateErrorMessage}");
                        }
                        else
                        {
                            errorMessage = new ApiResponse<bool>(false, ResponseStatus.BadRequest, $"Error: {modelstateErrorMessage}");
                        }
                        // The constructor argument becomes the initial Value, which the
                        // initializer immediately replaces with the chosen envelope, so only
                        // errorMessage is serialized.
                        return new Microsoft.AspNetCore.Mvc.BadRequestObjectResult(actionContext)
                        {
                            Value = errorMessage
                        };
                    };

                });
            // Controller JSON output omits null properties and formats dates through
            // BrameRixDateTimeConverter.
            services.AddControllers()
                .AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
                    options.JsonSerializerOptions.Converters.Add(new BrameRixDateTimeConverter());
                }); // Enables attribute routing

            services.AddSwaggerGen(c =>
            {
                // The single document name "v1" must match the JSON path registered with the
                // Swagger UI in Configure.
                c.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "BrameRix API",
                    Version = "v1",
                    Description = "BrameRix API Documentation",
                    TermsOfService = new Uri("https://vendor.example/eula.html?utm_source=app&utm_medium=app&utm_campaign=in_app_links&utm_content=api-docs"),
                    Contact = new OpenApiContact
                    {
                        Name = "BrameRix Support",
                        Email = "support@vendor.example",
                    },
                    License = new OpenApiLicense
                    {
                        Name = "Use under BrameRix License",
                        Url = new Uri("https://vendor.example/docs/license.html?utm_source=app&utm_medium=app&utm_campaign=in_app_links&utm_content=api-docs"),
                    }
                });
                  // Define the ApiKey security scheme
                c.AddSecurityDefinition("ApiKey", new OpenApiSecurityScheme
                {
                    Description = @"API Key Authentication. Add 'ApiKey' to the value field. Example: 'ApiKey {your_api_key_here}'.",
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey,
                    Scheme = "ApiKey"
                });
                // Marks every documented operation as requiring the ApiKey scheme, so the UI sends
                // the Authorization header on each try-out call.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "ApiKey"
                            },
                            Scheme = "ApiKey",
                            Name = "ApiKey",
                            In = ParameterLocation.Header,
                        },
                        new List<string>()
                    }
                });
                // Only actions declared in namespaces starting with PublicAPI.v1 appear in the
                // document, and descriptions without a MethodInfo are dropped. The ordinal
                // comparison is case-sensitive.
                c.DocInclusionPredicate((docName, apiDesc) =>
                {
                    if (!apiDesc.TryGetMethodInfo(out MethodInfo methodInfo)) return false;
                    var publicApiV1Namespace = "BrameRix.Controllers.PublicAPI.v1";
                    return methodInfo.DeclaringType.Namespace.StartsWith(publicApiV1Namespace, StringComparison.Ordinal);
                });
                // Schema ids come from CustomSchemaName, which keeps generic response wrappers
                // from producing long or colliding names.
                c.CustomSchemaIds(type => CustomSchemaName(type));
                c.EnableAnnotations();
                c.ExampleFilters();
            });
            // Registers the example providers found in this assembly, which ExampleFilters above
            // attaches to operations.
            services.AddSwaggerExamplesFromAssemblyOf<Startup>();
            // Define CORS policy
            services.AddCors(options =>
            {
                // Allows credentialed requests with any header and method from a fixed list of
                // local front-end origins. Configure applies this policy only in the Development
                // environment.
                options.AddPolicy("devlopment_mode_cors_policy", policy =>
                {
                    policy.AllowAnyHeader()
                        .AllowAnyMethod()
                        .AllowCredentials()
                        .WithOrigins("http://localhost:4200", "https://localhost:4200", "http://192.168.5.21:4200");
                });
                // Allows cross-origin requests from two fixed origins without permitting extra
                // headers, methods or credentials. Configure applies it only in demo mode.
                options.AddPolicy("demo_mode_cors_policy", policy =>
                {
                    policy.WithOrigins("https://demo.vendor.example", "https://m.vendor.example");
                });
            });
            services.AddAntiforgery(); // Adds antiforgery services
            // Computes an absolute path under the content root once, for the singleton's lifetime.
            // The index.html middleware in Configure reads files from this path.
            services.AddSingleton<WebRootPathProvider>(provider =>
            {
                var env = provider.GetRequiredService<IWebHostEnvironment>();
                var webRootPath = Path.Combine(
                    env.ContentRootPath, // Use ContentRootPath
                    "resources",
                    "ClientApp",
                    "dist"
                );
                // CreateDirectory does nothing when the folder already exists, so startup succeeds
                // even before the front end has been built.
                Directory.CreateDirectory(webRootPath); // Ensure dist exists
                return new WebRootPathProvider(webRootPath);
            });

            // In production, the Angular files will be served from this directory
            services.AddSpaStaticFiles(configuration =>
            {
                // This relative path is resolved against the content root, so it names the same
                // dist folder as WebRootPathProvider.
                configuration.RootPath = Path.Combine("resources", "ClientApp", "dist");
            });
            // A single encryption service instance is shared by the application and by data
            // protection's key encryption below.
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddOptions<KeyManagementOptions>()
            .Configure<IEncryptionService>((options, encryptionService) =>
            {
                // Data protection encrypts its key XML through the same encryption service. The
                // cast throws when the options are created if the registered service does not
                // implement IXmlEncryptor.
                options.XmlEncryptor = (Microsoft.AspNetCore.DataProtection.XmlEncryption.IXmlEncryptor)encryptionService;
            });
            // Keys are stored through BrameRixContext and shared by every instance that uses the
            // same database and application name, with each new key valid for 30 days. Auth
            // cookies and antiforgery tokens depend on these keys.
            services.AddDataProtection()
                .PersistKeysToDbContext<BrameRixContext>()
                .SetApplicationName("BrameRix")
                .SetDefaultKeyLifetime(TimeSpan.FromDays(30));
            // Domain services are scoped, so each request gets its own instances sharing that
            // request's pooled BrameRixContext.
            services.AddScoped<IAnsiblePlaybookService, AnsiblePlaybookService>();
            services.AddScoped<IClusterService, ClusterService>();
            services.AddScoped<IHostService, HostService>();
            services.AddScoped<IConfGroupService, ConfGroupService>();
            services.AddScoped<IConfAttributeService, ConfAttributeService>();
            services.AddScoped<IConfSetService, ConfSetService>();
            services.AddScoped<IIDSRuleService, IDSRuleService>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<ISettingsService, SettingsService>();
            services.AddScoped<IFeedService, FeedService>();
            services.AddScoped<IIndicatorService, IndicatorService>();
            services.AddScoped<IAWSConnectorService, AWSConnectorService>();
            services.AddScoped<IExportsService, ExportsService>();
            services.AddScoped<IDateTimeProvider, DateTimeProvider>();
            services.AddScoped<IGuidGenerator, GuidGenerator>();
            // The index.html modifier and the resource manager are singletons, because Configure
            // receives the modifier once and uses it for every request.
            services.AddSingleton<IIndexHtmlModifier, IndexHtmlModifier>();
            services.AddSingleton<IResourceManager, ResourceManager>();
            // start scheduled tasks.
            services.AddCronJob<FeedsUpdateScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                // Fires every minute, local time.
                c.CronExpression = "* * * * *";
            });
            services.AddCronJob<IndicatorsExpiryScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                // Fires at minute 30 of every hour.
                c.CronExpression = "30 * * * *"; // Execute every hour at 30 minutes
            });
            services.AddCronJob<DeleteExpiredIndicatorsScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                // Fires at minute 10 of hour 0 local time, which is ten minutes past midnight.
                c.CronExpression = @"10 0 * * *"; // every day  at 12:10
            });
            services.AddCronJob<CheckForAppUpdatesScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                // Fires at minute 0 of hour 0, which is midnight local time.
                c.CronExpression = @"0 0 * * *"; // every day at 12am
            });
            // The AWS sync job is registered only for an Enterprise license with at least one
            // licensed region, and never in demo mode.
            if (appConfig.GetLicenseType() == LicenseType.Enterprise && appConfig.GetLicensedAwsRegionsCount() >= 1 && !appConfig.DemoModeEnabled)
            {
                services.AddCronJob<AWSConnectorScheduledTask>(c =>
                {
                    c.TimeZoneInfo = TimeZoneInfo.Local;
                    // Fires at minutes 0, 15, 30 and 45 of every hour.
                    c.CronExpression = @"*/15 * * * *"; // every 15 minutes
                });
            }

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, Microsoft.AspNetCore.Hosting.Server.IServer server, IAntiforgery antiforgery, IIndexHtmlModifier indexHtmlModifier, WebRootPathProvider webRootPathProvider, ILogger<Startup> logger)
        {
            // Added first so it wraps every later middleware and shows detailed error pages in
            // Development.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Reads back the options registered in ConfigureServices, which were already validated
            // there.
            var appConfig = app.ApplicationServices.GetRequiredService<IOptions<AppConfig>>()?.Value;
            if (appConfig == null)
            {
                Console.WriteLine("Could not load the configuration settings, make sure you have passed required configurations either via json file or environment variables, please contact support@vendor.example");
                Environment.Exit(1);
            }
            // Apply PathBase middleware if a path prefix is configured
            if (!string.IsNullOrEmpty(appConfig.Hosting.PathPrefix))
            {
                // UsePathBase moves a matching prefix from Path to PathBase. For example,
                // /rix/api/hosts becomes PathBase /rix and Path /api/hosts, while requests without
                // the prefix pass through unchanged.
                app.UsePathBase(appConfig.Hosting.PathPrefix);
                logger.LogDebug("PathBase set to: {PathBase}", appConfig.Hosting.PathPrefix);
                app.Use((context, next) =>
                {
                    // PathBase is then forced to the prefix on every request, including those that
                    // arrived without it, so generated links and redirects always carry the
                    // prefix.
                    context.Request.PathBase = appConfig.Hosting.PathPrefix;
                    return next();
                });
            }

            if (appConfig.GetUrl().StartsWith("https://"))
            {
                app.UseHsts();
                app.UseHttpsRedirection();
            }
            // Response header middleware that disables content-type sniffing, enables the browser
            // XSS filter in block mode and restricts framing to the same origin.
            app.UseXContentTypeOptions();
            app.UseXXssProtection(option => option.EnabledWithBlockMode());
            app.UseXfo(options => options.SameOrigin());
            // Sends the full referrer except when navigating from HTTPS to HTTP.
            app.UseReferrerPolicy(opts => opts.NoReferrerWhenDowngrade());
            // app.UseCsp is middleware from NWebsec, it is used to protect againt script injection and content injecting attacks.
            if (appConfig.DemoModeEnabled)
            {
                // Demo mode extends the content security policy with the external hosts that its
                // embedded services load styles, fonts, images and scripts from.
                app.UseCsp(options => options
                .BlockAllMixedContent()
                .StyleSources(s => s.Self().CustomSources("embed.tawk.to", "fonts.googleapis.com", "www.clarity.ms", "clarity.ms"))
                .StyleSources(s => s.UnsafeInline())
                .FontSources(s => s.Self().CustomSources("fonts.gstatic.com", "embed.tawk.to"))
                .FormActions(s => s.Self())
                .FrameAncestors(s => s.Self())
                .MediaSources(s => s.CustomSources("blob:"))
                .ImageSources(s => s.Self().CustomSources("m.vendor.example", "embed.tawk.to", "www.google-analytics.com", "analytics.google.com", "stats.g.doubleclick.net", "c.clarity.ms", "clarity.ms"))
                .ScriptSources(s => s.Self())
                .ScriptSources(s => s.UnsafeInline())
                .ScriptSources(s => s.CustomSources("www.googletagmanager.com", "m.vendor.example", "embed.tawk.to", "cdn.jsdelivr.net", "www.clarity.ms", "clarity.ms", "static.cloudflareinsights.com"))
                .WorkerSources(w => w.Self().CustomSources("blob:"))
                );
            }
            else
            {
                // Outside demo mode, scripts, styles, fonts and images load only from the app's
                // own origin, and inline styles and scripts are also allowed.
                app.UseCsp(options => options
                    .BlockAllMixedContent()
                    .StyleSources(s => s.Self())
                    .StyleSources(s => s.UnsafeInline())
                    .FontSources(s => s.Self())
                    .FormActions(s => s.Self())
                    .FrameAncestors(s => s.Self())
                    .MediaSources(s => s.CustomSources("blob:"))
                    .ImageSources(s => s.Self())
                    .ScriptSources(s => s.Self())
                    .ScriptSources(s => s.UnsafeInline())
                    .WorkerSources(w => w.Self().CustomSources("blob:"))
                );
            }
            // Enable static files in production.
            app.UseSpaStaticFiles();
            // Routing must come before CORS, authentication and authorization so that they see the
            // selected endpoint and its metadata. All of these must precede UseEndpoints.
            app.UseRouting();
            if (env.IsDevelopment())
                app.UseCors("devlopment_mode_cors_policy");
            // This check is independent of the environment check, so a development run in demo
            // mode adds both CORS middlewares.
            if (appConfig.DemoModeEnabled)
            {
                app.UseCors("demo_mode_cors_policy");
            }
            // Authentication must run before authorization so that the user is populated when
            // policies are evaluated.
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseSwagger(c =>
            {
                if (!string.IsNullOrEmpty(appConfig.Hosting.PathPrefix))
                {
                    // Behind a prefix, the served document's server list is replaced with the
                    // configured URL so try-out requests go to the prefixed address. An empty URL
                    // leaves the list untouched.
                    c.PreSerializeFilters.Add((swaggerDoc, httpReq) =>
                    {
                        var url = appConfig.GetUrl();
                        if (!string.IsNullOrEmpty(url))
                        {
                            swaggerDoc.Servers = new List<OpenApiServer>
                            {
                                new OpenApiServer { Url = url }
                            };
                        }
                    });
                }
            });
            app.UseSwaggerUI(c =>
            {
                // For example, prefix /rix gives /rix/swagger/v1/swagger.json, and no prefix gives
                // /swagger/v1/swagger.json. The UI itself is served under ApiDocs.
                var pathPrefix = appConfig.Hosting.PathPrefix ?? "";
                c.SwaggerEndpoint(pathPrefix + "/swagger/v1/swagger.json", "BrameRix API v1");
                c.RoutePrefix = "ApiDocs";
            });
            // Requests matched to a controller are handled here and do not reach the middlewares
            // that follow.
            app.UseEndpoints(endpoints =>
            {
                // Api endpoint
                endpoints.MapControllers();
            });
            // Only requests that no controller handled reach this step. With a prefix configured,
            // it serves index.html rewritten by IIndexHtmlModifier, so the SPA gets a prefix-aware
            // page instead of the raw file.
            app.Use(async (context, next) =>
            {
                try
                {
                    // The path checks run on Path after the prefix has moved to PathBase, so
                    // /rix/api/hosts is tested as /api/hosts.
                    if (!string.IsNullOrWhiteSpace(appConfig.Hosting.PathPrefix)
                    && !context.Request.Path.StartsWithSegments("/api")
                    && !context.Request.Path.StartsWithSegments("/exports")
                    && !context.Request.Path.StartsWithSegments("/ApiDocs"))
                    {
                        var indexPath = Path.Combine(webRootPathProvider.WebRootPath, "index.html");
                        // A missing index.html is logged as a warning, and the request then falls
                        // through to the SPA middleware.
                        if (File.Exists(indexPath))
                        {
                            try
                            {
                                var indexHtmlContent = await File.ReadAllTextAsync(indexPath);
                                var modifiedHtml = indexHtmlContent;
                                // The modifier receives the whole file as one string and returns
                                // the text that is written to the response.
                                modifiedHtml = indexHtmlModifier.ModifyIndexHtml(modifiedHtml);
                                context.Response.ContentType = "text/html";
                                await context.Response.WriteAsync(modifiedHtml);
                                // Returning without calling next ends the pipeline, so UseSpa
                                // never serves the unmodified file for this request.
                                return; // Short-circuit the rest of the pipeline is index.html found and modified
                            }
                            catch (Exception ex)
                            {
                                // A read or rewrite failure is logged, and the request continues
                                // to the SPA middleware.
                                logger.LogError(ex, "Error reading or processing index.html from {IndexPath}", indexPath);
                                // continue to next the middleware in pipeline.
                            }
                        }
                        else
                        {
                            logger.LogWarning("index.html not found at: {IndexPath}", indexPath);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Failures anywhere in the block are only logged, so every request still
                    // reaches the next middleware.
                    logger.LogError(ex, "Unhandled exception in index.html middleware");
                }
                // Every path that did not write the rewritten page, including the case with no
                // prefix, continues to the SPA middleware.
                await next();
            });
            // Terminal fallback that serves the SPA default page for any request still unhandled,
            // which lets client-side routes load the app.
            app.UseSpa(spa =>
            {
                // Handles serving static files for the Angular front, This is required for prodction env.
                spa.Options.SourcePath = "resources" + Path.DirectorySeparatorChar + "ClientApp";
            });
        }
        // This function creates name string based on type and generic parameters, for example fishing indicator api response results in FishingIndicatorApiResponse
        private static string CustomSchemaName(Type type)
        {
           // SingleOrDefault throws if a type carries this attribute more than once. An explicit
           // SchemaId takes precedence over every other rule.
           var attr = type.GetCustomAttributes<CustomSwaggerSchemaIdAttribute>().SingleOrDefault();
            if (attr != null)
            {
                return attr.SchemaId;
            }
            if (type.IsGenericType)
            {
                var genericType = type.GetGenericTypeDefinition();
                // Only the first generic argument is inspected.
                var genericArgument = type.GetGenericArguments()[0];
                // For example, PublicApiResponse<PublicApiV1HostOutputDto> drops "PublicApiV1" and
                // turns "OutputDto" into "ApiResponse", giving "HostApiResponse".
                if (genericType == typeof(BrameRix.Infrastructure.ResponseHandler.PublicApiResponse<>))
                {
                    // For PublicApiResponse<PublicApiV1IndicatorOutputDto>, return IndicatorApiResponse
                    return $"{genericArgument.Name.Replace("PublicApiV1", "").Replace("OutputDto", "ApiResponse")}";
                }
            }
            // Every other type, including other generics, falls back to Swashbuckle's default
            // schema id.
            return SwashbuckleHelpers.DefaultSchemaIdSelector(type);
        }

    }
}
