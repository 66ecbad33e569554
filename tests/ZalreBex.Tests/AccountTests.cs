/*
 * Checks login, which user records each role may read, and the admin's user management through the
 * Users, Admin, Login and Project routes. Where the API shows nothing, it calls IUserService
 * directly through the fixture's service provider.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Services;
using static ZalreBex.Tests.ServerFixture;

namespace ZalreBex.Tests
{
    [Collection("server")]
    public class AccountTests
    {
        private readonly ServerFixture _server;

        public AccountTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void LoginIsRefusedByTheLicenceCheckAndAWrongPasswordSaysSo()
        {
            var client = _server.Anonymous();
            // The right password still gets 409 Conflict, yet the body carries a token under
            // value; a wrong password instead yields a body whose own statusCode field is 400.
            var ok = client.PostAsync("api/Users/authenticate", Json(new { Email = Admin, Password = "admin" })).Result;
            Assert.Equal(HttpStatusCode.Conflict, ok.StatusCode);
            Assert.False(string.IsNullOrEmpty((string)Read(ok)["value"]["token"]));

            var wrong = client.PostAsync("api/Users/authenticate", Json(new { Email = Admin, Password = "nope" })).Result;
            var body = Read(wrong);
            Assert.Equal(400, (int)body["statusCode"]);
            Assert.Equal("Username or password is incorrect", (string)body["value"]["message"]);
        }

        [Fact]
        public void UsersSeeThemselvesAndOnlyAdminsSeeOthers()
        {
            var user = _server.Client(StandardUser);
            var me = Read(user.GetAsync("api/Project/currentUser").Result);
            Assert.Equal(StandardUser, (string)me["email"]);
            Assert.Equal(HttpStatusCode.OK, user.GetAsync($"api/Users/{me["id"]}").Result.StatusCode);

            // The admin's id is read through IUserService because a standard user may not list
            // users.
            var adminId = _server.Service(s => ((IUserService)s.GetService(typeof(IUserService))).GetAll().First(u => u.Email == Admin).Id);
            Assert.Equal(HttpStatusCode.Forbidden, user.GetAsync($"api/Users/{adminId}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, user.GetAsync("api/Users").Result.StatusCode);
            // 401 for no token versus 403 for a standard user separates a missing login from a
            // missing role.
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Anonymous().GetAsync("api/Users").Result.StatusCode);

            var admin = _server.Client();
            Assert.Equal(HttpStatusCode.OK, admin.GetAsync($"api/Users/{me["id"]}").Result.StatusCode);
            foreach (var route in new[] { "api/Users", "api/Admin/userlist", "api/Login/userlist" })
            {
                var list = (JArray)Read(admin.GetAsync(route).Result);
                Assert.Contains(list, u => (string)u["email"] == StandardUser);
                // A missing password property also reads as null, so this passes whether the field
                // is left out or sent as null.
                Assert.All(list, u => Assert.Null((string)u["password"]));
            }
        }

        [Fact]
        public void AdminCreatesUpdatesResetsAndDeletesAUser()
        {
            var admin = _server.Client();
            // A fresh Guid in the address keeps repeated runs from colliding with a user left in
            // the database.
            var email = $"new-{Guid.NewGuid():N}@imaging-lab.example";
            Assert.True((bool)Read(admin.PostAsync("api/Admin/createuser", Json(new { FullName = "New", Email = email, Password = "first", Role = "User" })).Result)["success"]);
            // createuser answers only success, so the new id is looked up in the user list.
            var id = (Guid)((JArray)Read(admin.GetAsync("api/Admin/userlist").Result)).First(u => (string)u["email"] == email)["id"];

            admin.PostAsync("api/Admin/updateuser", Json(new { Id = id, FullName = "Renamed", Password = "second" })).Wait();
            // Logging in with the second password both proves it was stored and lets the user read
            // back the new full name.
            Assert.Equal("Renamed", _server.Client(email, "second").GetAsync("api/Project/currentUser").ContinueWith(t => (string)Read(t.Result)["fullName"]).Result);

            admin.PostAsync("api/Admin/resetpassword", Json(new { Id = id, NewPassword = "third" })).Wait();
            // Authenticate returns null for the replaced password and a user for the new one.
            Assert.Null(_server.Service(s => ((IUserService)s.GetService(typeof(IUserService))).Authenticate(email, "second")));
            Assert.NotNull(_server.Service(s => ((IUserService)s.GetService(typeof(IUserService))).Authenticate(email, "third")));

            admin.PostAsync("api/Admin/deleteuser", Json(id)).Wait();
            Assert.DoesNotContain((JArray)Read(admin.GetAsync("api/Admin/userlist").Result), u => (string)u["email"] == email);
            // The deleteuser body is the bare Guid; a standard user gets 403 even for this already
            // deleted id.
            Assert.Equal(HttpStatusCode.Forbidden, _server.Client(StandardUser).PostAsync("api/Admin/deleteuser", Json(id)).Result.StatusCode);
        }
    }
}
