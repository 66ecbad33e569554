using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Database;
using ZalreBex.Services;

namespace ZalreBex.Tests
{
    /// <summary>
    /// The server through its own Startup, in a fresh folder laid out as the published server
    /// (the code reads its settings, database and logs from the current directory).
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Admin = "admin@imaging-lab.example";
        public const string StandardUser = "user@imaging-lab.example";
        public string Root { get; }
        public WebApplicationFactory<Program> Factory { get; }

        public ServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "zalrebex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            foreach (var name in new[] { "appsettings-default.json", "nlog.config", "ReleaseNotes.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Root, name));
            Directory.CreateDirectory(Path.Combine(Root, "Documents", "Workflows"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Documents", "Workflows", "Placeholder.pdf"), Path.Combine(Root, "Documents", "Workflows", "Placeholder.pdf"));
            Directory.SetCurrentDirectory(Root);
            Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_BELTADOR-KIT", Root);
            Factory = new WebApplicationFactory<Program>();
            using var scope = Factory.Services.CreateScope();
            DatabaseContext.Initialize(scope.ServiceProvider.GetRequiredService<DatabaseContext>());
        }

        /// <summary>A client carrying the token that UserService issues, as a licensed login would hand out.</summary>
        public HttpClient Client(string email = Admin, string password = null)
        {
            var client = Factory.CreateClient();
            using var scope = Factory.Services.CreateScope();
            var user = scope.ServiceProvider.GetRequiredService<IUserService>().Authenticate(email, password ?? email.Split('@')[0]);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", user.Token);
            return client;
        }

        public T Service<T>(Func<IServiceProvider, T> use)
        {
            using var scope = Factory.Services.CreateScope();
            return use(scope.ServiceProvider);
        }

        public static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public static JToken Read(HttpResponseMessage response) => JToken.Parse(response.Content.ReadAsStringAsync().Result);

        public void Dispose()
        {
            Factory.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
