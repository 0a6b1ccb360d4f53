/*
 * Tests the user and device admin API on a started server. The first test checks that the Free
 * plan refuses a second account with "plan_limit", that an account added straight to the database
 * is listed, that the administrator can neither demote nor delete itself, that a new password
 * signs out the old token, and that a deleted user is gone. The second test checks that sign-ins
 * are grouped by account, name and kind, and that deleting a group signs out all of its tokens
 * while other devices stay signed in.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SolroTix.Server.Tests;

public class UserAdminTests
{
    [Fact]
    public async Task Users_are_listed_limited_by_plan_and_keep_an_administrator()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        // The signed-in administrator's own id, used for the self-change checks.
        var me = (await admin.GetFromJsonAsync<JsonElement>("/api/me")).GetProperty("user").GetProperty("id").GetInt32();

        // Free allows one account, so the second one is put into the database directly.
        var create = await admin.PostAsJsonAsync("/api/admin/users", new { username = "carol", password = "secret1", isAdmin = false });
        Assert.Equal(HttpStatusCode.Forbidden, create.StatusCode);
        Assert.Equal("plan_limit", (await create.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("extra").GetString());
        var bob = await server.AddUserAsync("bob");
        var bobPhone = await server.SignInAsync("bob");
        var users = await admin.GetFromJsonAsync<JsonElement>("/api/admin/users");
        // Asserts both accounts and their order, by folder name.
        Assert.Equal(["admin", "bob"], users.EnumerateArray().Select(u => u.GetProperty("folderName").GetString()));

        // Demoting or deleting oneself is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/admin/users/{me}", new { isAdmin = false })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/admin/users/{me}")).StatusCode);

        var updated = await admin.PutAsJsonAsync($"/api/admin/users/{bob.Id}", new { displayName = "Bob B", password = "newsecret" });
        Assert.Equal("Bob B", (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("displayName").GetString());
        // Changing the password revoked the token bob already had.
        Assert.Equal(HttpStatusCode.Unauthorized, (await bobPhone.GetAsync("/api/me")).StatusCode);
        // Throws unless the new password is accepted.
        await server.SignInAsync("bob", "newsecret");

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/admin/users/{bob.Id}")).StatusCode);
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/users")).GetArrayLength());
        // After deletion, pairing the same id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/admin/users/{bob.Id}/pair", null)).StatusCode);
    }

    [Fact]
    public async Task Devices_are_listed_per_account_kind_and_name_and_signed_out_together()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        await server.AddUserAsync("bob");
        var phone1 = await server.SignInAsync("bob");
        var phone2 = await server.SignInAsync("bob");   // the same phone signed in again
        // Signed in by hand because SignInAsync always sends the name "test phone".
        var tablet = server.Client((await (await server.Anonymous.PostAsJsonAsync("/api/auth/login",
            new { username = "bob", password = "secret1", deviceName = "tablet", kind = "android" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());

        // Only bob's entries are kept, since the administrator's own sign-in is listed too.
        var devices = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/devices")).EnumerateArray()
            .Where(d => d.GetProperty("username").GetString() == "bob").ToList();
        // Two groups: the phone signed in twice and the tablet.
        Assert.Equal(2, devices.Count);
        var phone = devices.Single(d => d.GetProperty("name").GetString() == "test phone");
        Assert.Equal(2, phone.GetProperty("ids").GetArrayLength());
        Assert.Equal("android", phone.GetProperty("kind").GetString());

        // Deleting the group by its id signs out both phone tokens but leaves the tablet's.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/admin/devices/{phone.GetProperty("id").GetInt32()}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone1.GetAsync("/api/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone2.GetAsync("/api/me")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await tablet.GetAsync("/api/me")).StatusCode);
    }
}
