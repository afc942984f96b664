/*
 * Runs the client's jobs against the stand-in API, started as its own process on a free loopback
 * port. Each request is shaped as workspace.cs sends it (JSON POST, bearer token, device cookie),
 * and authenticator codes and invitation keys are read from the stand-in's console, as a person
 * trying the client would.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace TelviTix.Tests;

/// <summary>
/// The stand-in process shared by the tests; its console lines are kept so codes and keys can be
/// read from them.
/// </summary>
public sealed class Api:IDisposable
{
    readonly Process process;readonly List<string> lines=[];
    readonly HttpClient http;
    public Api()
    {
        // Binds port 0 so the system picks a free loopback port, reads which port it chose, then
        // releases it for the API process to take.
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();int port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
        // The --urls argument fills the server's urls setting, so it listens on this port instead
        // of its default, and Api.dll is looked up in the test output folder.
        process=Process.Start(new ProcessStartInfo("dotnet",$"Api.dll --urls http://127.0.0.1:{port}"){WorkingDirectory=AppContext.BaseDirectory,RedirectStandardOutput=true});
        // A null Data marks the end of the stream and is skipped; the handler is attached before
        // BeginOutputReadLine so no line is missed.
        process.OutputDataReceived+=(_,e)=>{if(e.Data is not null)lock(lines)lines.Add(e.Data);};process.BeginOutputReadLine();
        // Written by the output-reading thread and read by Console, so every access to it holds a
        // lock on the list itself.
        http=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){BaseAddress=new($"http://127.0.0.1:{port}/v1/")};
        // Blocks until the host reports it is listening, so no test request races server startup;
        // after 30 seconds it throws TimeoutException instead.
        Console("Now listening on: (.+)");
    }
    /// <summary>
    /// Waits for the newest console line that matches and gives its first group, since the line
    /// may reach the pipe after the reply does.
    /// </summary>
    public string Console(string pattern)
    {
        // Polls every 50 ms for up to 30 seconds, scanning newest first, so a pattern that matched
        // several lines returns the latest one, such as the code for the most recent ticket. The
        // pattern needs a capturing group, since only group 1 is returned.
        for(var stop=DateTime.UtcNow.AddSeconds(30);DateTime.UtcNow<stop;Thread.Sleep(50))
            lock(lines)foreach(string line in Enumerable.Reverse(lines)){var match=Regex.Match(line,pattern);if(match.Success)return match.Groups[1].Value;}
        throw new TimeoutException(pattern);
    }
    public Task<HttpResponseMessage> Post(string path,object body,string token=null,string proof=null)
    {
        // JsonContent uses web serializer defaults, so property names go out camel-cased, while a
        // name already in snake case, such as project_label, goes out unchanged.
        var request=new HttpRequestMessage(HttpMethod.Post,path){Content=JsonContent.Create(body)};
        if(token is not null)request.Headers.Authorization=new("Bearer",token);
        // Set by hand because the handler's cookie support is off.
        if(proof is not null)request.Headers.Add("Cookie","__Host-synq-device="+proof);
        return http.SendAsync(request);
    }
    public async Task<JsonElement> Json(string path,object body,string token=null,string proof=null)
    {
        // EnsureSuccessStatusCode throws HttpRequestException on any non-2xx reply, so use Json
        // only for calls expected to succeed and Status to check a failure.
        var response=await Post(path,body,token,proof);response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
    public async Task<HttpStatusCode> Status(string path,object body,string token=null)=>(await Post(path,body,token)).StatusCode;
    /// <summary>Password, then the code the stand-in printed for the ticket; gives {token,admin,idle}.</summary>
    public async Task<JsonElement> SignIn(string email,string password)
    {
        // Works only for an account that has an authenticator; an account without one gets a qr
        // reply, and GetProperty("challenge") then throws.
        string ticket=(await Json("account/login",new{email,password})).GetProperty("challenge").GetString();
        // The doubled braces in the interpolated string yield \d{6}, the six-digit code printed
        // for this ticket; remember=false means no device cookie is issued.
        return await Json("account/verify",new{email,ticket,code=Console($"ticket {ticket}: (\\d{{6}})"),remember=false});
    }
    public async Task<string> Token(string name)=>(await SignIn(name+"@example.com",name+"-pass-1")).GetProperty("token").GetString();
    /// <summary>
    /// Kill(true) also ends any child processes of the server.
    /// </summary>
    public void Dispose(){process.Kill(true);process.Dispose();http.Dispose();}
}

/// <summary>
/// IClassFixture shares one Api, and so one server, across every fact in this class; server state
/// lives in memory and carries over between facts, so each fact makes what it needs or uses seed
/// ids.
/// </summary>
public class Jobs(Api api):IClassFixture<Api>
{
    /// <summary>
    /// Throws if the property is missing or is not a string.
    /// </summary>
    static string Text(JsonElement value,string name)=>value.GetProperty(name).GetString();

    [Fact]
    public async Task SignInRemembersThePcAndSignsOut()
    {
        const string email="maria@example.com",password="maria-pass-1";
        Assert.Equal(HttpStatusCode.Unauthorized,await api.Status("account/login",new{email,password="wrong"}));
        // An account without an authenticator gets an otpauth setup link instead of a challenge.
        Assert.StartsWith("otpauth://",Text(await api.Json("account/login",new{email="newcomer@example.com",password="newcomer-pass-1"}),"qr"));
        var challenge=await api.Json("account/login",new{email,password});
        string ticket=Text(challenge,"challenge"),code=api.Console($"ticket {ticket}: (\\d{{6}})");
        Assert.True(challenge.GetProperty("days").GetInt32()>0);
        // Chooses a code that is surely wrong: "000001" when the real code is "000000", otherwise
        // "000000". A wrong code returns 401 but leaves the ticket in place, so the next verify
        // can still use it.
        Assert.Equal(HttpStatusCode.Unauthorized,await api.Status("account/verify",new{email,ticket,code=code=="000000"?"000001":"000000",remember=true}));
        var verified=await api.Post("account/verify",new{email,ticket,code,remember=true});
        // The client's own pattern, which needs the ';' right after the value.
        string proof=Regex.Match(string.Join(",",verified.Headers.GetValues("Set-Cookie")),"__Host-synq-device=([a-f0-9]{64});").Groups[1].Value;
        Assert.Equal(64,proof.Length);
        // A ticket is removed once it is used, so using it again gives 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden,await api.Status("account/verify",new{email,ticket,code,remember=true}));
        // The remembered PC skips the code for its own account only.
        Assert.True((await api.Json("account/login",new{email="tomas@example.com",password="tomas-pass-1"},proof:proof)).TryGetProperty("challenge",out _));
        // With her own proof, maria gets the session reply straight from login.
        var login=await api.Json("account/login",new{email,password},proof:proof);
        string token=Text(login,"token");
        Assert.False(login.GetProperty("admin").GetBoolean());Assert.True(login.GetProperty("idle").GetInt32()>0);
        Assert.True((await api.SignIn("admin@example.com","admin-pass-1")).GetProperty("admin").GetBoolean());
        Assert.True((await api.Json("account/activity",new{},token)).GetProperty("seconds").GetInt32()>0);
        await api.Json("account/logout",new{},token);
        // Logout dropped the session, so the bearer check rejects the token before any handler
        // runs.
        Assert.Equal(HttpStatusCode.Unauthorized,await api.Status("account/workspaces",new{},token));
    }

    [Fact]
    public async Task CreatesInvitesAndJoinsAProject()
    {
        string maria=await api.Token("maria"),tomas=await api.Token("tomas");
        // A label that is blank after trimming gives 400, and so does any storage other than
        // hybrid, cloud or private.
        Assert.Equal(HttpStatusCode.BadRequest,await api.Status("account/create",new{project_label=" ",storage="cloud"},maria));
        Assert.Equal(HttpStatusCode.BadRequest,await api.Status("account/create",new{project_label="Q1 report",storage="disk"},maria));
        // The server trims the label, which is why the lookup below matches "Q1 report" without
        // spaces.
        await api.Json("account/create",new{project_label=" Q1 report ",storage="cloud"},maria);
        var created=(await api.Json("account/workspaces",new{},maria)).EnumerateArray().Single(p=>Text(p,"name")=="Q1 report");
        string tenant=Text(created,"id");
        // The id is "ws-" followed by the hex of 16 random bytes, i.e. 32 characters.
        Assert.Matches("\\Aws-[a-f0-9]{32}\\z",tenant);Assert.Equal("cloud",Text(created,"storage"));Assert.True(created.GetProperty("owner").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest,await api.Status("account/invite-many",new{tenant,emails="a@example.com, ".Split(','),contributor=false},maria));
        // The address is trimmed before the invitation line is printed, so the pattern below
        // matches without the leading space.
        await api.Json("account/invite-many",new{tenant,emails=" tomas@example.com".Split(','),contributor=false},maria);
        string key=api.Console($"Invitation for tomas@example.com to {tenant}: (\\w+)");
        // Tomas is not a member yet, so the project route refuses him with 403.
        Assert.Equal(HttpStatusCode.Forbidden,await api.Status($"protected/{tenant}/status",new{},tomas));
        await api.Json("account/accept",new{ticket=key},tomas);
        // Accepting removes the key, so a second use gives 400.
        Assert.Equal(HttpStatusCode.BadRequest,await api.Status("account/accept",new{ticket=key},tomas));
        Assert.False((await api.Json("account/workspaces",new{},tomas)).EnumerateArray().Single(p=>Text(p,"id")==tenant).GetProperty("owner").GetBoolean());
        Assert.Contains((await api.Json("account/members",new{tenant},maria)).EnumerateArray(),m=>Text(m,"email")=="tomas@example.com"&&!m.GetProperty("owner").GetBoolean());
        var status=await api.Json($"protected/{tenant}/status",new{},tomas);
        Assert.Equal("cloud",Text(status,"mode"));Assert.False(status.GetProperty("owner").GetBoolean());
        // The project's prompt speaks of the member's role; the general one, for tenant "", does not.
        string general=Text(await api.Json("account/starter",new{tenant=""},tomas),"prompt"),prompt=Text(await api.Json("account/starter",new{tenant},tomas),"prompt");
        Assert.NotEqual(general,prompt);Assert.DoesNotContain("Q1 report",prompt);
    }

    [Fact]
    public async Task OwnerManagesRolesAccessFoldersItemsAndMembers()
    {
        // A project loaded at startup in which maria must be the owner and tomas a member, as the
        // calls below require.
        const string tenant="ws-0f1e2d3c4b5a69788796a5b4c3d2e1f0";
        string maria=await api.Token("maria"),tomas=await api.Token("tomas");
        var status=await api.Json($"protected/{tenant}/status",new{},tomas);
        Assert.Equal("hybrid",Text(status,"mode"));Assert.NotEmpty(status.GetProperty("assets").EnumerateArray());
        // Directory and folder are owner-only, so a plain member gets 403.
        Assert.Equal(HttpStatusCode.Forbidden,await api.Status("account/directory",new{tenant},tomas));
        Assert.Equal(HttpStatusCode.Forbidden,await api.Status("account/folder",new{tenant,name="Mine"},tomas));
        async Task<JsonElement> Directory()=>await api.Json("account/directory",new{tenant},maria);
        string person=Text((await Directory()).GetProperty("people").EnumerateArray().Single(p=>Text(p,"email")=="tomas@example.com"),"id");
        // An empty scope changes the member's project role: level 2 makes a contributor and level
        // 1 a viewer.
        await api.Json("account/permission",new{tenant,scope="",target=person,level=2},maria);
        Assert.Contains((await Directory()).GetProperty("people").EnumerateArray(),p=>Text(p,"id")==person&&p.GetProperty("contributor").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest,await api.Status("account/folder",new{tenant,name=""},maria));
        await api.Json("account/folder",new{tenant,name="Plans"},maria);
        string folder=Text((await Directory()).GetProperty("folders").EnumerateArray().Single(f=>Text(f,"label")=="Plans"),"id");
        // True when this person has a level-1 limit on the new folder.
        bool Limited(JsonElement d)=>d.GetProperty("limits").EnumerateArray().Any(l=>Text(l,"scope")==folder&&Text(l,"person")==person&&l.GetProperty("level").GetInt32()==1);
        await api.Json("account/permission",new{tenant,scope=folder,target=person,level=1},maria);
        Assert.True(Limited(await Directory()));
        // Level -1 removes the existing limit and adds none in its place.
        await api.Json("account/permission",new{tenant,scope=folder,target=person,level=-1},maria);
        Assert.False(Limited(await Directory()));
        // Sets the label, folder and output flag of an item that must already exist in the
        // project.
        await api.Json("account/organize",new{tenant,target="it-notes000000000002",name="Plan notes",scope=folder,output=true},maria);
        var item=(await Directory()).GetProperty("items").EnumerateArray().Single(i=>Text(i,"id")=="it-notes000000000002");
        Assert.Equal(("Plan notes",folder,true),(Text(item,"label"),Text(item,"folder"),item.GetProperty("output").GetBoolean()));
        // The owner can never be removed from their own project, so this gives 400.
        Assert.Equal(HttpStatusCode.BadRequest,await api.Status("account/remove",new{tenant,email="maria@example.com"},maria));
        await api.Json("account/remove",new{tenant,email="tomas@example.com"},maria);
        Assert.DoesNotContain((await api.Json("account/members",new{tenant},maria)).EnumerateArray(),m=>Text(m,"email")=="tomas@example.com");
        // Removal also takes the project out of tomas's workspace list, since that list is built
        // from membership.
        Assert.DoesNotContain((await api.Json("account/workspaces",new{},tomas)).EnumerateArray(),p=>Text(p,"id")==tenant);
    }
}
