using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;

namespace NexusAPIService
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
            services.AddCors();

            // The scheme name given to AddAuthentication must match the one passed to AddScheme,
            // or no handler becomes the default.
            services.AddAuthentication("BasicAuthentication")
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);

            services.AddAuthorization(options =>
            {
                // The default policy only requires an authenticated identity, with no role or
                // claim checks.
                options.DefaultPolicy = new AuthorizationPolicyBuilder()
                .RequireAssertion(context => context.User.Identity.IsAuthenticated)
                .Build();
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app)
        {
            // The detailed error page appears only when a debugger is attached, whatever the
            // hosting environment is.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseRouting();
            // CORS sits between routing and authentication so preflight responses get CORS
            // headers. AllowAnyOrigin cannot be combined with AllowCredentials.
            app.UseCors(options => options.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());

            // Authentication must come before authorization, and both must sit between UseRouting
            // and UseEndpoints.
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => { endpoints.MapControllers(); });
        }
    }
}
