/*
 * Configures the ASP.NET Core host in two phases that the runtime calls in order:
 * ConfigureServices, then Configure. ConfigureServices binds and validates AppConfig, throwing
 * before any service is registered if the configuration is missing or invalid. It then registers
 * HTTP clients, a pooled MariaDB context, one of two authentication setups chosen by
 * DisableAuthentication, MVC with custom 400 bodies, Swagger limited to the public v1 controllers,
 * CORS, data protection, the application services and the cron jobs. Configure reads the same
 * settings back through IOptions<AppConfig> and builds the request pipeline, ending with a
 * middleware that serves a modified index.html under a path prefix and the SPA handler.
 * CustomSchemaName supplies Swagger schema ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Helpers.WebRootPathProvider;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.JsonConverters;
using BrameRix.Infrastructure.Middlewares;
using BrameRix.Infrastructure.Middlewares.IndexHtmlModifier;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Security.Authentication;
using BrameRix.Security.RBAC;
using BrameRix.Services;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ClusterService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.ConfSetService;
using BrameRix.Services.FeedService;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.LicenseService;
using BrameRix.Services.ScheduledTasks;
using BrameRix.Services.SettingsService;
using BrameRix.Services.TelemetryService;
using BrameRix.Services.TelemetrySanitizer;
using BrameRix.Services.TelemetryFailureReporter;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NWebsec.Core.Common.HttpHeaders.Configuration;
using Swashbuckle.AspNetCore.Filters;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Antiforgery;
using Serilog;

namespace BrameRix
{
    /// <summary>
    /// Configure takes several services registered in ConfigureServices (IIndexHtmlModifier,
    /// WebRootPathProvider, IGeneratedFileCache) as parameters, so each of those registrations must
    /// exist or the host fails to start.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Content type for the 400 bodies written for actions marked with
        /// PlainTextResponseAttribute.
        /// </summary>
        private const string PlainTextMediaType = "text/plain";
        public IConfiguration Configuration { get; }

        /// <summary>
        /// The configuration root is bound twice: directly to a local AppConfig in
        /// ConfigureServices, and as IOptions&lt;AppConfig&gt; for everything that runs later.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            //Bind configuration values to class
            var appConfig = Configuration.Get<AppConfig>();
            // Binding yields null when nothing in the configuration could be bound, so startup
            // stops here with a message that lists the required settings instead of failing later
            // on a null reference.
            if (appConfig == null)
            {
                throw new BrameRix.Infrastructure.StartupConfigurationException(
                    "BrameRix could not read its configuration. Pass the settings either in the "
                    + "configuration file given with --config, or as environment variables (EncryptionKey, "
                    + "Hosting__URL, Database__Host, Database__Name, Database__Username, Database__Password). "
                    + "If you are running the container, check that those variables reached it.");
            }
            // Any exception from Validate is rewrapped so startup fails with a single
            // StartupConfigurationException whose message holds the whole chain of inner messages;
            // the original exception is kept as the inner exception.
            try
            {
                appConfig.Validate();
            }
            catch (Exception ex)
            {
                throw new BrameRix.Infrastructure.StartupConfigurationException(
                    "BrameRix's configuration settings are not valid: " + Utils.DescribeExceptionChain(ex), ex);
            }
            // Later consumers such as Configure and the middlewares read IOptions<AppConfig> bound
            // from the same root rather than the local appConfig object.
            services.Configure<AppConfig>(Configuration);
            services.AddHttpContextAccessor();
            services.AddMemoryCache();

            // Clients
            var appVersion = Utils.GetAppVersion();
            // Combines the product name with the value from GetAppVersion; both named clients send
            // it as their default User-Agent header.
            var BrameRixUserAgent = $"BrameRix/{appVersion}";
            // Named/HttpClient Https Client
            services.AddHttpClient("StandardClient", c => { c.DefaultRequestHeaders.Add("User-Agent", BrameRixUserAgent); }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AutomaticDecompression =
                   DecompressionMethods.GZip |
                   DecompressionMethods.Deflate |
                   DecompressionMethods.Brotli
            });
            // Named/HttpClient Https Client Ignore SSL
            services.AddHttpClient("ClientIgnoringTlsErrors", c => { c.DefaultRequestHeaders.Add("User-Agent", BrameRixUserAgent); }).ConfigurePrimaryHttpMessageHandler(() =>
            {
                // Handler for the "ClientIgnoringTlsErrors" client. The callback returns true for
                // every server certificate whatever policyErrors holds, and no client certificate
                // is added here. Callers pick this client or "StandardClient" by name through
                // IHttpClientFactory.
                return new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) => true,
                    AutomaticDecompression =
                        DecompressionMethods.GZip |
                        DecompressionMethods.Deflate |
                        DecompressionMethods.Brotli
                };
            });

            // Database
            var databaseConfig = Configuration.GetSection("Database").Get<DatabaseSettings>();
            // Resolved once at registration time and captured by the options lambda below, so the
            // same server version is used for every pooled context.
            var databaseServerVersion = Utils.ResolveMariaDbServerVersion(databaseConfig);
            // The pool keeps up to 1024 context instances and resets each one between uses; its
            // options are built once and shared by every instance, so nothing per request may be
            // configured inside this lambda.
            services.AddDbContextPool<BrameRixContext>(options =>
            {
                var databaseConnectionString = Utils.GetMariaDbDatabaseConnectionString(databaseConfig);
                options.UseMySql(databaseConnectionString, databaseServerVersion, mySqlOptions =>
                {
                    // EF Core takes this command timeout in seconds; the value comes straight from
                    // the Database section.
                    mySqlOptions.CommandTimeout(databaseConfig.CommandTimeout);
                });
            }, poolSize: 1024);

            // JSON serialization options (reusable)
            var jsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            // Services
            services.AddScoped<IUserService, UserService>();

            // Authentication
            if (appConfig.AdvancedSettings.DisableAuthentication)
            {
                // Registers the AlwaysAllow authentication handler, policy provider and
                // authorization handler in place of the cookie scheme and permission-based
                // authorization of the other branch. Both branches register the same service
                // types, so controllers and attributes work unchanged whichever branch runs.
                services.AddAuthentication(options =>
                {
                    // No other scheme is registered in this branch, so both defaults must name
                    // this one for authenticate and challenge calls to resolve.
                    options.DefaultAuthenticateScheme = "AlwaysAllowScheme";
                    options.DefaultChallengeScheme = "AlwaysAllowScheme";
                })
                .AddScheme<AuthenticationSchemeOptions, AlwaysAllowAuthenticationHandler>(
                    "AlwaysAllowScheme",
                    _ => { });

                services.AddAuthorization();
                services.AddSingleton<IAuthorizationPolicyProvider, AlwaysAllowPolicyProvider>();
                services.AddScoped<IAuthorizationHandler, AlwaysAllowAuthorizationHandler>();
            }
            else
            {
                // "Cookies" becomes the default scheme for authenticate, challenge and forbid,
                // which is what routes those calls to the events below.
                services.AddAuthentication("Cookies")
                    .AddCookie("Cookies", options =>
                    {
                        options.Cookie.Name = "BrameRixAuth";
                        if (!string.IsNullOrEmpty(appConfig.Hosting.PathPrefix))
                        {
                            // Limits the cookie to the app's mount point, so a prefix of "/brx"
                            // gives a cookie the browser sends only for paths under "/brx".
                            options.Cookie.Path = appConfig.Hosting.PathPrefix;
                        }
                        // Strict SameSite keeps the cookie off cross-site requests, and HttpOnly
                        // hides it from scripts. SameAsRequest marks it Secure only when the
                        // request itself came over HTTPS, so plain HTTP setups still keep a
                        // session.
                        options.Cookie.SameSite = SameSiteMode.Strict;
                        options.Cookie.HttpOnly = true;
                        options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                        // Used only for browser pages; the events below replace the login redirect
                        // with a JSON 401 for API paths.
                        options.LoginPath = "/login";

                        // StartsWithSegments matches whole segments, so "/api" and "/api/hosts"
                        // count as API paths but "/apiary" does not. The path is checked after
                        // UsePathBase has removed any prefix.
                        var apiPath = new PathString("/api");
                        options.Events = new CookieAuthenticationEvents
                        {
                            OnRedirectToLogin = context =>
                            {
                                // An API caller without a cookie gets a 401 with a JSON body
                                // instead of a 302 to the HTML login page, which a script client
                                // would follow. The shared serializer options leave out null
                                // members.
                                if (context.Request.Path.StartsWithSegments(apiPath))
                                {
                                    context.Response.StatusCode = 401;
                                    context.Response.ContentType = "application/json";
                                    return context.Response.WriteAsJsonAsync(new
                                    {
                                        Success = false,
                                        Status = 401,
                                        Error = "Authentication required"
                                    }, jsonSerializerOptions);
                                }
                                // Other requests keep the default behaviour and go to RedirectUri,
                                // which is the login path carrying the return URL.
                                context.Response.Redirect(context.RedirectUri);
                                return Task.CompletedTask;
                            },
                            OnRedirectToAccessDenied = context =>
                            {
                                if (context.Request.Path.StartsWithSegments(apiPath))
                                {
                                    // An authenticated user who fails a policy on an API path gets
                                    // status 403 with an ApiResponse envelope; other paths
                                    // redirect to the access-denied URI.
                                    context.Response.StatusCode = 403;
                                    context.Response.ContentType = "application/json";
                                    return context.Response.WriteAsJsonAsync(new ApiResponse<string>(
                                        false, ResponseStatus.Unauthorized, "Insufficient permissions"),
                                        jsonSerializerOptions);
                                }
                                context.Response.Redirect(context.RedirectUri);
                                return Task.CompletedTask;
                            }
                        };
                    });

                services.AddAuthorization();
                // The permission policy provider is a singleton that replaces the default one. The
                // handler is scoped, so it may depend on scoped services such as the database
                // context.
                services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
                services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();
            }


            // The factory runs when automatic model validation fails, before the action runs, and
            // returns one of three 400 shapes: plain text, the public API envelope or the internal
            // envelope.
            services.AddMvcCore()
                .ConfigureApiBehaviorOptions(options =>
                {
                    options.InvalidModelStateResponseFactory = actionContext =>
                    {
                        var controllerDescriptor = actionContext.ActionDescriptor as Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor;
                        var controllerNamespace = controllerDescriptor?.ControllerTypeInfo.Namespace;
                        var logger = actionContext.HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Startup>>();
                        // Only the first error of the first invalid entry is reported, so a
                        // request with two bad fields names just one of them. If no error message
                        // is found the value is null, and the envelopes then read just "Error: ".
                        var errorMessage = actionContext.ModelState.Values.FirstOrDefault(x => x.ValidationState == Microsoft.AspNetCore.Mvc.ModelBinding.ModelValidationState.Invalid)?.Errors?.FirstOrDefault()?.ErrorMessage;
                        // Logs a short action name. For a DisplayName such as
                        // "BrameRix.Controllers.HostsController.Get (BrameRix)", splitting on "."
                        // and keeping the last part gives "Get (BrameRix)", and splitting that on
                        // a space gives "Get".
                        logger.LogDebug("Bad Request to: {Name} ,Error: {Msg}", actionContext.ActionDescriptor.DisplayName?.Split(".").Last().Split(" ")[0], errorMessage);

                        // v1 and v2 public routes share PublicAPI.* namespace prefix; both use the wrapped envelope.
                        var isPublicApi = controllerNamespace is not null && controllerNamespace.Contains("BrameRix.Controllers.PublicAPI");
                        // The plain-text check comes before the namespace check, so a marked
                        // action returns text even inside a public API controller. With an example
                        // prefix "ERR: " and the message "The Name field is required.", the body
                        // is "ERR: The Name field is required.".
                        var isPlainText = controllerDescriptor?.MethodInfo.GetCustomAttribute<PlainTextResponseAttribute>();
                        if (isPlainText != null)
                        {
                            return new ContentResult
                            {
                                StatusCode = 400,
                                ContentType = PlainTextMediaType,
                                Content = isPlainText.ErrorPrefix + errorMessage
                            };
                        }

                        // Public API controllers get PublicApiResponse with the numeric status
                        // 400, and all others get ApiResponse<bool> with
                        // ResponseStatus.BadRequest. The object cast gives both branches of the
                        // conditional one type.
                        var response = isPublicApi
                            ? (object)new PublicApiResponse<string>(false, 400, "Error: " + errorMessage)
                            : new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Error: " + errorMessage);

                        // Setting Value replaces what the constructor received, so the chosen
                        // envelope is what gets serialized, with status 400.
                        var result = new BadRequestObjectResult(actionContext)
                        {
                            Value = response
                        };
                        return result;
                    };
                });


            //Add MVC 
            services.AddControllers()
                .AddJsonOptions(options =>
                {
                    // Controller output leaves out null members, as the shared serializer options
                    // do, and passes values through BrameRixDateTimeConverter.
                    options.JsonSerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
                    options.JsonSerializerOptions.Converters.Add(new BrameRixDateTimeConverter());
                });

            // Register the Swagger generator, defining 1 or more Swagger documents
            services.AddSwaggerGen(c =>
            {
                // The document name "v1" must match the "/swagger/v1/swagger.json" endpoint that
                // Configure gives to the Swagger UI.
                c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
                {
                    Title = "BrameRix API",
                    Version = "v1",
                    Description = "BrameRix API Documentation",
                    TermsOfService = new Uri("https://www.vendor.example/eula.html?utm_source=app&utm_medium=app&utm_campaign=in_app_links&utm_content=api-docs"),
                    Contact = new Microsoft.OpenApi.Models.OpenApiContact
                    {
                        Name = "BrameRix Support",
                        Email = "support@vendor.example",
                    },
                    License = new Microsoft.OpenApi.Models.OpenApiLicense
                    {
                        Name = "Use under BrameRix License",
                        Url = new Uri("https://www.vendor.example/docs/license.html?utm_source=app&utm_medium=app&utm_campaign=in_app_links&utm_content=api-docs"),
                    }
                });
                // Describes the Authorization header, into which users type "ApiKey <key>". The
                // requirement below applies this scheme to every operation in the document.
                c.AddSecurityDefinition("ApiKey", new Microsoft.OpenApi.Models.OpenApiSecurityScheme()
                {
                    Description = "API Key Authentication. Add 'ApiKey' to the value field. Example: 'ApiKey {your_api_key_here}'.",
                    Name = "Authorization", //Header key
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey, // Specify it`s API Key Auth.
                    Scheme = "ApiKey"
                });
                //This ApiKey is going to appear as Authorize Button in Swagger, for User To Inset API key
                c.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
                {
                    {
                        new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                        {
                            // The reference Id must equal the name "ApiKey" given in
                            // AddSecurityDefinition, or the requirement would point at no defined
                            // scheme.
                            Reference = new Microsoft.OpenApi.Models.OpenApiReference
                            {
                                Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                Id = "ApiKey"
                            },
                            Scheme="ApiKey",
                            Name = "ApiKey",
                            In = Microsoft.OpenApi.Models.ParameterLocation.Header
                        }, new List<string>()
                    }
                });

                // Only actions declared in a namespace that begins with the public v1 prefix
                // appear in the document. For example, "BrameRix.Controllers.PublicAPI.v1.Hosts"
                // is included, while internal controllers and the v2 namespace are left out.
                // Descriptions without a MethodInfo are always left out.
                c.DocInclusionPredicate((docName, apiDesc) =>
                {
                    if (!apiDesc.TryGetMethodInfo(out System.Reflection.MethodInfo methodInfo))
                        return false;

                    const string publicApiNamespace = "BrameRix.Controllers.PublicAPI.v1";

                    var controllerNamespace = methodInfo.DeclaringType?.Namespace;
                    return controllerNamespace != null && controllerNamespace.StartsWith(publicApiNamespace, StringComparison.Ordinal);
                });

                // Resolves schema ids through the attribute, then the PublicApiResponse<T> rule,
                // then the Swashbuckle default.
                c.CustomSchemaIds(type => CustomSchemaName(type));

                c.EnableAnnotations();
                // Uses the example providers that AddSwaggerExamplesFromAssemblyOf<Startup> finds
                // by scanning this assembly.
                c.ExampleFilters();
            });
            services.AddSwaggerExamplesFromAssemblyOf<Startup>();

            // CORS
            services.AddCors(options =>
            {
                // Credentials cannot be combined with an any-origin rule under CORS, so this
                // policy lists fixed origins; Configure applies it only in Development.
                options.AddPolicy("devlopment_mode_cors_policy", policy =>
                {
                    policy.AllowAnyHeader();
                    policy.AllowAnyMethod();
                    policy.AllowCredentials();
                    policy.WithOrigins("http://localhost:4200", "https://localhost:4200", "http://192.168.5.21:4200");
                });
                // Applied in Configure only when demo mode is enabled; it names origins and adds
                // no headers or methods.
                options.AddPolicy("demo_mode_cors_policy", policy =>
                {
                    policy.WithOrigins("https://demo.vendor.example", "https://m.vendor.example");
                });
            });

            // Registers the IAntiforgery service that Configure takes as a parameter.
            services.AddAntiforgery();

            //Singleton class for serving our different web roots
            services.AddSingleton(provider =>
            {
                // Built on first resolution. CreateDirectory leaves an existing folder alone, and
                // the path matches the SPA static-file root and SourcePath, so all three refer to
                // the same folder under the content root.
                var env = provider.GetRequiredService<IWebHostEnvironment>();
                var path = Path.Combine(env.ContentRootPath, "resources", "ClientApp");
                Directory.CreateDirectory(path);
                return new WebRootPathProvider(path);
            });

            // In production, the Angular files will be served from this directory
            services.AddSpaStaticFiles(configuration =>
            {
                // A relative RootPath is resolved against the content root, the same folder
                // WebRootPathProvider uses.
                configuration.RootPath = Path.Combine("resources", "ClientApp");
            });


            services.AddSingleton<IEncryptionService, EncryptionService>();

            // Encrypt the Data Protection keys with the encryption service
            services.AddOptions<KeyManagementOptions>()
                .Configure<IEncryptionService>((options, encryptionService) =>
                {
                    // The options pull IEncryptionService from the container, so the key XML is
                    // encrypted by the same singleton the rest of the app injects. The assignment
                    // compiles only because that service also implements the XML encryptor
                    // interface.
                    options.XmlEncryptor = encryptionService;
                });
            // Keys are stored through BrameRixContext, so that context must expose the data
            // protection key set, and key persistence depends on the database being reachable.
            services.AddDataProtection()
                .PersistKeysToDbContext<BrameRixContext>()
                // Keep existing keys consistent over different app set ups
                .SetApplicationName("BrameRix")
                // Keys are valid for 30 days instead of the default 90
                .SetDefaultKeyLifetime(TimeSpan.FromDays(30));

            // Scoped services get one instance per request. Singletons such as LicenseState, the
            // telemetry helpers and GeneratedFileCache live for the whole process, so they must
            // not hold scoped services such as the database context directly.
            services.AddScoped<IAnsiblePlaybookService, AnsiblePlaybookService>();
            services.AddScoped<IClusterService, ClusterService>();
            services.AddScoped<IHostService, HostService>();
            services.AddScoped<IConfGroupService, ConfGroupService>();
            services.AddScoped<IConfAttributeService, ConfAttributeService>();
            services.AddScoped<IConfSetService, ConfSetService>();
            services.AddScoped<IIDSRuleService, IDSRuleService>();
            // One LicenseState instance is shared by every request scope, including each scoped
            // LicenseService.
            services.AddSingleton<ILicenseState, LicenseState>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<ISettingsService, SettingsService>();
            services.AddScoped<ITelemetryService, TelemetryService>();
            services.AddSingleton<ITelemetrySanitizer, TelemetrySanitizer>();
            services.AddSingleton<ITelemetryFailureReporter, TelemetryFailureReporter>();
            services.AddScoped<IFeedService, FeedService>();
            services.AddScoped<IIndicatorService, IndicatorService>();
            services.AddScoped<IAWSConnectorService, AWSConnectorService>();
            services.AddScoped<IExportsService, ExportsService>();
            services.AddSingleton<IDateTimeProvider, DateTimeProvider>();
            services.AddScoped<IGuidGenerator, GuidGenerator>();
            services.AddSingleton<IIndexHtmlModifier, IndexHtmlModifier>();
            services.AddSingleton<IResourceManager, ResourceManager>();
            services.AddSingleton<IGeneratedFileCache, GeneratedFileCache>();

            // Each job uses a five-field cron expression (minute, hour, day of month, month,
            // weekday) read in the server's local time zone. The daily jobs start at distinct
            // minutes: 00:00, 00:10, 00:20 and 00:40.
            services.AddCronJob<FeedsUpdateScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                c.CronExpression = @"* * * * *"; // Each minute
            });

            services.AddCronJob<IndicatorsExpiryScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                c.CronExpression = @"30 * * * *"; // At 30 minutes past the hour
            });

            services.AddCronJob<DeleteExpiredIndicatorsScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                c.CronExpression = @"10 0 * * *"; // Midnight + 10 mins
            });
            
            services.AddCronJob<DeleteExpiredRulesScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                c.CronExpression = @"20 0 * * *"; // Midnight + 20 mins
            });

            services.AddCronJob<CheckForAppUpdatesScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                c.CronExpression = @"0 0 * * *"; // Midnight
            });

            services.AddCronJob<TelemetrySnapshotScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                c.CronExpression = @"40 0 * * *"; // Midnight + 40 mins
            });

            services.AddCronJob<StaleTemporaryFilesScheduledTask>(c =>
            {
                c.TimeZoneInfo = TimeZoneInfo.Local;
                c.CronExpression = @"45 * * * *"; // At 45 minutes past the hour
            });

            // In demo mode the AWS connector job is never registered, so it never runs.
            if (!appConfig.DemoModeEnabled)
            {
                services.AddCronJob<AWSConnectorScheduledTask>(c =>
                {
                    c.TimeZoneInfo = TimeZoneInfo.Local;
                    c.CronExpression = @"*/15 * * * *"; // every 15th minute
                });
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IServer server, IAntiforgery antiforgery, IIndexHtmlModifier indexHtmlModifier, WebRootPathProvider webRootPathProvider, IGeneratedFileCache generatedFileCache, ILogger<Startup> logger)
        {
            // Added first so the developer page catches exceptions thrown by every later
            // middleware.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            // The options read here come from the same configuration root that ConfigureServices
            // validated.
            var appConfig = app.ApplicationServices.GetRequiredService<IOptions<AppConfig>>().Value;
            if (!string.IsNullOrEmpty(appConfig.Hosting.PathPrefix))
            {
                // UsePathBase moves a matching prefix from Path to PathBase. For example,
                // "/brx/api/hosts" with prefix "/brx" becomes PathBase "/brx" and Path
                // "/api/hosts", and the later "/api" checks rely on this. Requests without the
                // prefix pass through unchanged.
                app.UsePathBase(appConfig.Hosting.PathPrefix);

                logger.LogDebug("PathBase set to: {PathBase}", appConfig.Hosting.PathPrefix);

                // Runs after UsePathBase, so every later middleware sees PathBase set to the
                // prefix, even on requests that arrived without it.
                app.Use((context, next) =>
                {
                    // Fix if PathBase is replaced or overwritten by some apps, etc
                    context.Request.PathBase = appConfig.Hosting.PathPrefix!;
                    return next();
                });
            }

            if (appConfig.GetUrl().StartsWith("https://"))
            {
                app.UseHsts();
                app.UseHttpsRedirection();
            }

            // nosniff header for any content type
            app.UseXContentTypeOptions();

            // Configure the HTTP request pipeline.
            app.UseXXssProtection(options => options.EnabledWithBlockMode());

            // 'SAMEORIGIN' for pages that are iframes
            app.UseXfo(options => options.SameOrigin());

            // NO protection on Referrer to ensure refer information is there for modern WAF, etc
            app.UseReferrerPolicy(opts => opts.NoReferrerWhenDowngrade());
            // CSP to restrict to self or otherwise specified
            if (appConfig.DemoModeEnabled)
            {
                // Demo mode keeps the self-only sources and adds the listed external hosts for
                // styles, fonts, images and scripts. Both variants allow inline script and style,
                // and blob: for workers and media.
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
                // Outside demo mode every source is restricted to the app's own origin, plus
                // inline script and style and blob: for media and workers.
                app.UseCsp(options => options.BlockAllMixedContent()
                    .StyleSources(s => s.Self())
                    .StyleSources(s => s.UnsafeInline())
                    .FontSources(s => s.Self())
                    .FormActions(s => s.Self())
                    .FrameAncestors(s => s.Self())
                    .MediaSources(s => s.CustomSources("blob:"))
                    .ImageSources(s => s.Self())
                    .ScriptSources(s => s.Self())
                    .ScriptSources(s => s.UnsafeInline())
                    .WorkerSources(w => w.Self().CustomSources("blob:")));
            }

            // Runs before authentication, so files that exist in the ClientApp folder are returned
            // without any authentication check.
            app.UseSpaStaticFiles();

            // Routing must come before CORS, authentication and authorization so they can read the
            // matched endpoint's metadata; UseEndpoints then runs the match.
            app.UseRouting();
            if (env.IsDevelopment())
            {
                // Both policies can apply in one pipeline when a development host also has demo
                // mode enabled.
                app.UseCors("devlopment_mode_cors_policy");
            }
            if (appConfig.DemoModeEnabled)
            {
                app.UseCors("demo_mode_cors_policy");
            }

            app.UseAuthentication();
            app.UseAuthorization();
            // Runs after authentication and authorization, so it sees the signed-in user, and
            // before Swagger and the controllers.
            app.UseMiddleware<LicenseEnforcementMiddleware>();

            // Register the Swagger generator and the Swagger UI middlewares
            app.UseSwagger(c =>
            {
                if (!string.IsNullOrEmpty(appConfig.Hosting.PathPrefix))
                {
                    // Only when a prefix is set does each serialization replace the document's
                    // server list with the single configured URL; an empty URL leaves the list as
                    // generated.
                    c.PreSerializeFilters.Add((swaggerDoc, httpReq) =>
                    {
                        var url = appConfig.GetUrl();
                        if (!string.IsNullOrEmpty(url))
                            swaggerDoc.Servers = new List<Microsoft.OpenApi.Models.OpenApiServer> { new() { Url = url } };
                    });
                }
            });
            app.UseSwaggerUI(c =>
            {
                // The UI fetches this path from the browser, so it must include the prefix. A
                // prefix of "/brx" gives "/brx/swagger/v1/swagger.json", and no prefix gives
                // "/swagger/v1/swagger.json".
                var prefix = appConfig.Hosting.PathPrefix ?? "";
                c.SwaggerEndpoint(prefix + "/swagger/v1/swagger.json", "BrameRix API v1");
                // The UI is served under "ApiDocs", which the index.html middleware below
                // excludes.
                c.RoutePrefix = "ApiDocs";
            });
            
            app.UseEndpoints(endpoints =>
            {
                // Requests matched to a controller end here; unmatched ones continue to the
                // fallback middlewares.
                endpoints.MapControllers();
            });

            // Reached only by requests that no endpoint handled.
            app.UseMiddleware<SpaFallbackGuardMiddleware>();

            // Serves index.html only when a prefix is set and the path, with the prefix already
            // removed, is outside "/api", "/exports" and "/ApiDocs". For example, "/brx/hosts/5"
            // becomes "/hosts/5" and receives the modified page.
            app.Use(async (context, next) =>
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(appConfig.Hosting.PathPrefix))
                    {
                        if (!context.Request.Path.StartsWithSegments("/api") &&
                            !context.Request.Path.StartsWithSegments("/exports") &&
                            !context.Request.Path.StartsWithSegments("/ApiDocs"))
                        {
                            // The file is read and modified again on every request, so changes to
                            // index.html on disk show up without a restart.
                            var indexPath = Path.Combine(webRootPathProvider.WebRootPath, "index.html");

                            if (File.Exists(indexPath))
                            {
                                try
                                {
                                    var content = await File.ReadAllTextAsync(indexPath);

                                    // Modify and serve the SPA index.html with injected configuration
                                    content = indexHtmlModifier.ModifyIndexHtml(content);

                                    context.Response.ContentType = "text/html";

                                    await context.Response.WriteAsync(content);
                                    // Returning without calling next keeps UseSpa from handling
                                    // this request.
                                    return;
                                }
                                catch (Exception readEx)
                                {
                                    // After logging, control falls through to next, so the SPA
                                    // handler still answers the request.
                                    logger.LogError(readEx, "Error reading or processing index.html from {IndexPath}", indexPath);
                                }
                            }
                            else
                            {
                                logger.LogWarning("index.html not found at: {IndexPath}", indexPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception outside the file read is logged and does not stop the request,
                    // which continues to next.
                    logger.LogError(ex, "Unhandled exception in index.html middleware");
                }

                // If we didn't handle it, continue to next middleware
                await next();
            });
           
            // UseSpa is the terminal handler. With no development server started here, it answers
            // remaining requests with the SPA's default page from the static-file root,
            // unmodified, which is what happens when no prefix is set.
            app.UseSpa(spa =>
            {

                // To learn more about options for serving an Angular SPA from ASP.NET Core,
                // see https://go.microsoft.com/fwlink/?linkid=864501
                spa.Options.SourcePath = "resources" + Path.DirectorySeparatorChar + "ClientApp";
            });
        }
        
        /// <summary>
        /// Swashbuckle requires a unique id for every schema. This selector tries the
        /// CustomSwaggerSchemaIdAttribute id first, then the PublicApiResponse&lt;T&gt; rule, then
        /// the default.
        /// </summary>
        private static string CustomSchemaName(Type type)
        {
            var hasCustomSchemaIdAttribute = type.GetCustomAttributes<CustomSwaggerSchemaIdAttribute>().SingleOrDefault();
            
            if (hasCustomSchemaIdAttribute != null)
            {
                return hasCustomSchemaIdAttribute.SchemaId;
            }
            
            // Handle generic types - extract the inner type name and clean it up
            if (type.IsGenericType)
            {
                var genericTypeDefinition = type.GetGenericTypeDefinition();
                var genericArguments = type.GetGenericArguments();
                
                // Handle PublicApiResponse<T> - replace with a clean name
                if (genericTypeDefinition == typeof(PublicApiResponse<>))
                {
                    // Only the inner type's Name is used.
                    // PublicApiResponse<PublicApiV1HostOutputDto> becomes "HostOutputDto" after
                    // the first replace and "HostApiResponse" after the second.
                    var innerType = genericArguments[0];
                    var innerTypeName = innerType.Name;
                    
                    // Remove "PublicApiV1" and replace "OutputDto" with "ApiResponse"
                    var cleanInnerName = innerTypeName
                        .Replace("PublicApiV1", "")
                        .Replace("OutputDto", "ApiResponse");
                    
                    return cleanInnerName;
                }
            }
            
            // Fall back to default schema ID generation
            return SwashbuckleHelpers.DefaultSchemaIdSelector(type);
        }

    }
}
