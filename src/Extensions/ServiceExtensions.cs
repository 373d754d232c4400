/*
 * Startup registrations for the web host, written as IServiceCollection extension methods: CORS,
 * IIS options, JWT bearer authentication with JSON error bodies, fixed-window rate limiting, and
 * the service manager with Mapster mapping. Settings come from the JwtSettings and
 * RateLimitSettings sections of the configuration passed in. These methods only register services,
 * and the policies, limiters and handlers take effect once the request pipeline uses them.
 */
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using Microsoft.AspNetCore.Cors.Infrastructure;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using iDeal.Api.Models;
using iDeal.Api.Services;
using iDeal.Api.Services.Contracts;

namespace iDeal.Api.Extensions
{
    public static class ServiceExtensions
    {
        public static void ConfigureCors(this IServiceCollection services)
        {
            services.AddCors(options =>
            {
                // The policy allows any origin, method and header, and it applies only where the
                // pipeline refers to the name "CorsPolicy", so that string must match there.
                options.AddPolicy("CorsPolicy", builder =>
                    builder.AllowAnyOrigin()
                      .AllowAnyMethod()
                      .AllowAnyHeader()
                );
            });
        }
        public static void ConfigureIISIntegration(this IServiceCollection services)
        {
            // The lambda sets nothing, so IISOptions keeps its defaults.
            services.Configure<IISOptions>(options =>
            {
            });
        }

        public static void ConfigureJWT(this IServiceCollection services, IConfiguration configuration)
        {
            // Issuer, audience and signing key are all read from this section, and a missing
            // SecretKey becomes an empty string before UTF-8 encoding.
            var jwtSettings = configuration.GetSection("JwtSettings");
            services.AddAuthentication(opt =>
            {
                // "Bearer" is the scheme name AddJwtBearer registers by default, so both
                // authentication and challenges go to the handler added below.
                opt.DefaultAuthenticateScheme = "Bearer";
                opt.DefaultChallengeScheme = "Bearer";
            })
            .AddJwtBearer(options =>
            {
                // A token passes only if its issuer and audience equal the configured values, its
                // lifetime is current and its signature checks out against the symmetric key.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true, // This ensures the 'exp' claim is validated
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = jwtSettings["ValidIssuer"],  // Load from configuration
                    ValidAudience = jwtSettings["ValidAudience"],  // Load from configuration
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings["SecretKey"] ?? string.Empty))  // Load from configuration
                };

                options.Events = new JwtBearerEvents
                {
                    // Handle Challenge (occurs when token is missing or invalid)
                    OnChallenge = async context =>
                    {
                        // HandleResponse stops the handler's default 401 reply, so the JSON body
                        // written below is the whole response.
                        context.HandleResponse();  // Prevents default response
                        context.Response.StatusCode = 401;
                        context.Response.ContentType = "application/json";
                        // AuthenticateFailure is null when no token failed validation, as when
                        // none was sent, so the first message covers a missing token and the
                        // second covers one that was rejected, for example because it expired.
                        await context.Response.WriteAsJsonAsync(context.AuthenticateFailure == null
                            ? new { StatusCode = 401, Message = "Unauthorized: Token is missing or invalid" }
                            : new { StatusCode = 401, Message = "Authentication failed: Token is invalid or expired" });
                    },

                    // Handle Forbidden (occurs when the user doesn't have the permission)
                    OnForbidden = async context =>
                    {
                        // Runs when an authenticated user fails authorization, and unlike the
                        // challenge handler it makes no HandleResponse call.
                        context.Response.StatusCode = 403;
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsJsonAsync(new { StatusCode = 403, Message = "Forbidden: You do not have permission" });
                    }
                };
            });
        }

        public static void ConfigureRateLimitingOptions(this IServiceCollection services, IConfiguration configuration)
        {
            var rateLimitSettings = configuration.GetSection("RateLimitSettings");
            services.AddRateLimiter(opt =>
            {
                // The partition key is the constant "GlobalLimiter", so every request from every
                // client shares one counter. With the defaults, 2 requests pass per 2-minute
                // window, and because the queue limit is 0 a third request in that window is
                // rejected at once. Convert.ToInt32 throws if a setting is not a whole number.
                opt.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "GlobalLimiter",
                    partition => new FixedWindowRateLimiterOptions
                    {
                        AutoReplenishment = true,
                        PermitLimit = Convert.ToInt32(rateLimitSettings["PermitLimit"] ?? "2"),
                        QueueLimit = Convert.ToInt32(rateLimitSettings["QueueLimit"] ?? "0"),
                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                        Window = TimeSpan.FromMinutes(2)
                    }));

                // Endpoints opt into this policy by name. It also uses a single shared partition,
                // allowing 300 requests per 10 seconds, and those endpoints still have to pass the
                // global limiter.
                opt.AddPolicy("SpecificPolicy", context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    "SpecificLimiter",
                    partition => new FixedWindowRateLimiterOptions
                    {
                        AutoReplenishment = true,
                        PermitLimit = 300,
                        Window = TimeSpan.FromSeconds(10)
                    }));

                opt.OnRejected = async (context, token) =>
                {
                    context.HttpContext.Response.StatusCode = 429;

                    // When the lease carries a retry-after time, its TotalSeconds is printed, such
                    // as 45 for a 45-second wait, and may include a fraction. The body is plain
                    // text, not JSON like the authentication errors.
                    if (context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter))
                    {
                        await context.HttpContext.Response.WriteAsync(
                            $"Too many requests. Please try again after {retryAfter.TotalSeconds} second(s).", token);
                    }
                    else
                    {
                        await context.HttpContext.Response.WriteAsync(
                            "Too many requests. Please try again later.", token);
                    }
                };
            });
        }
        public static void ConfigureServiceManager(this IServiceCollection services)
        {
            // IServiceManager gets one ServiceManager per request scope, and the Mapster
            // registration is done along with it.
            services.AddScoped<IServiceManager, ServiceManager>();
            ConfigureMapster(services);
        }

        /// <summary>
        /// Each scope gets a ServiceMapper that maps with the one TypeAdapterConfig registered
        /// here, and that config holds the rules Scan finds as IRegister implementations in the
        /// models assembly.
        /// </summary>
        private static void ConfigureMapster(IServiceCollection services)
        {
            var config = new TypeAdapterConfig(); // One configuration per host: GlobalSettings refuses new rules once a mapping has run, so a second host in the process could not start

            // Scan for Mapster configurations
            config.Scan(typeof(MappingProfileModel).Assembly); // Ensure you're scanning the assembly where the MappingProfileModel is defined

            // Register TypeAdapterConfig as a singleton
            services.AddSingleton(config);

            // Register the Mapster ServiceMapper for dependency injection (for MapsterMapper.IMapper)
            services.AddScoped<IMapper, ServiceMapper>();
        }
    }
}
