/*
 * Configures the web host from the settings file. The constructor loads that file and reloads
 * configuration before anything reads it. ConfigureServices registers the bound options, a SQLite
 * database context, the scoped domain services, a singleton training scheduler, JWT bearer
 * authentication, and the MVC, Razor Pages, SignalR and Coravel stacks. Configure hands the hub
 * context to a static notifier, starts the recurring background jobs and maps the endpoints. The
 * host calls these three in that order, so the static hub context and the schedules are set only
 * once the service provider exists.
 */
using System.Text;
using Coravel;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using ZalreBex.Controllers;
using ZalreBex.Database;
using ZalreBex.Helpers;
using ZalreBex.Services;

namespace ZalreBex
{
    /// <summary>
    /// Joins the services, the JWT login, MVC with Newtonsoft JSON, SignalR, Razor Pages and the
    /// Coravel queue and schedules.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// The settings file is loaded before the reload so the injected configuration sees
        /// whatever that load wrote; if the configuration is not an IConfigurationRoot the reload
        /// is skipped and the values stay as first read.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            // On first run the settings file is seeded from appsettings-default.json.
            AppSettings.Load("appsettings.json");
            (configuration as IConfigurationRoot)?.Reload();
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            var appSettingsSection = Configuration.GetSection("AppSettings");
            // Binds the "AppSettings" section so services can take IOptions<AppSettings>; the
            // writable wrapper below is built over the same section name and file.
            services.Configure<AppSettings>(appSettingsSection);
            // Transient, so every resolution builds a new WritableOptions around the shared
            // IOptionsMonitor and the root configuration, given the section name "AppSettings" and
            // the file "appsettings.json".
            services.AddTransient<IWritableOptions<AppSettings>>(provider =>
                new WritableOptions<AppSettings>(provider.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<AppSettings>>(), Configuration as IConfigurationRoot, "AppSettings", "appsettings.json"));

            // AddDbContext registers the context as scoped, so each request gets its own SQLite
            // context from the "DefaultConnection" string.
            services.AddDbContext<DatabaseContext>(options => options.UseSqlite(Configuration.GetConnectionString("DefaultConnection")));
            services.AddHttpContextAccessor();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IPythonService, PythonService>();
            services.AddScoped<IModulesService, ModulesService>();
            services.AddScoped<IProjectService, ProjectService>();
            services.AddScoped<IGalleryService, GalleryService>();
            services.AddScoped<IAIService, AIService>();
            // The training scheduler is the only singleton here: one instance is shared by every
            // request for the app's lifetime, while the services around it are created per request
            // scope.
            services.AddSingleton<IAITrainingSchedulerService, AITrainingSchedulerService>();
            services.AddScoped<ILlmService, LlmService>();

            // The secret is read once at registration, so a changed secret takes effect only after
            // a restart; its ASCII bytes become the symmetric signing key checked below.
            var key = Encoding.ASCII.GetBytes(appSettingsSection.Get<AppSettings>().Secret);
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                options.RequireHttpsMetadata = false;
                // Only the signature is validated; issuer and audience are not checked, while
                // token lifetime keeps the library's default validation.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false
                };
                // SignalR sends the token as a query value.
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        var token = context.Request.Query["access_token"];
                        // The query value is used only for requests under /jobProgressHub
                        // (StartsWithSegments also matches sub-paths such as
                        // /jobProgressHub/negotiate); every other request keeps the usual
                        // Authorization header.
                        if (!string.IsNullOrEmpty(token) && context.HttpContext.Request.Path.StartsWithSegments("/jobProgressHub"))
                            context.Token = token;
                        return System.Threading.Tasks.Task.CompletedTask;
                    }
                };
            });

            // Raises the form-binding limits so large multipart uploads, such as model archives,
            // are not rejected before reaching a controller.
            services.Configure<FormOptions>(options =>
            {
                options.MultipartBodyLengthLimit = long.MaxValue;
                options.ValueLengthLimit = int.MaxValue;
            });
            // Inserting at index 0 puts BinaryInputFormatter ahead of the JSON formatters when a
            // request body is read.
            services.AddControllers(options => options.InputFormatters.Insert(0, new BinaryInputFormatter())).AddNewtonsoftJson();
            services.AddRazorPages();
            // Hub messages carry Newtonsoft JSON objects (annotations, training status).
            services.AddSignalR().AddNewtonsoftJsonProtocol();
            // The queue and scheduler registered here are what UseScheduler in Configure relies
            // on.
            services.AddQueue();
            services.AddScheduler();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Set once from the root provider before any schedule runs; IHubContext is a
            // singleton, so code outside a hub can push messages through this static field.
            ProjectListNotifier.HubContext = app.ApplicationServices.GetRequiredService<IHubContext<JobProgressHub>>();

            app.ApplicationServices.UseScheduler(scheduler =>
            {
                // Each PreventOverlapping key is distinct, so a run is skipped while the previous
                // run of the same job is still going, but different jobs can overlap each other.
                scheduler.Schedule(JobScheduler.Job).EveryTenSeconds().PreventOverlapping(nameof(JobScheduler.Job));
                scheduler.Schedule(JobScheduler.Cancel).EveryFiveSeconds().PreventOverlapping(nameof(JobScheduler.Cancel));
                scheduler.ScheduleAsync(ImportScheduler.Run).EveryMinute().PreventOverlapping(nameof(ImportScheduler.Run));
                // The backup runs once at startup and then every hour.
                scheduler.Schedule(BackupScheduler.BackupDatabase).Hourly().RunOnceAtStart().PreventOverlapping(nameof(BackupScheduler.BackupDatabase));
            });

            // Authentication must come after routing and before authorization, so the user is
            // known when endpoint policies are checked.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapRazorPages();
                // This path must match the one checked in OnMessageReceived, or hub clients lose
                // their query-string token.
                endpoints.MapHub<JobProgressHub>("/jobProgressHub");
            });
        }
    }
}
