/*
 * Stand-in for the TelviTix API, not the real service: an in-memory server on this machine that
 * answers the JSON POSTs the desktop client sends. Accounts and seed projects come from
 * accounts.json and projects.json beside it; every change is lost when it stops. Authenticator
 * codes and invitation keys are printed on the console, in place of the authenticator app and
 * the invitation email.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelviTix.Stub;

record Account(string Email,string Password,bool Admin,bool Authenticator);
record Session(string Email,DateTime Deadline);
record Ticket(string Email,string Code,DateTime Expires);
record Invitation(string Tenant,bool Contributor);
record Person(string Id,string Email,bool Contributor);
record Folder(string Id,string Label);
record Entry(string Id,string Label,string Folder,string Kind,bool Output,long Revision,DateTimeOffset Updated);
record Limit(string Scope,string Person,int Level);
record Asset(string ItemId,string Kind,long Revision,string Item);
record Grant(string Item,long Received,bool Active);
class Project
{
    public string Id{get;set;}public string Name{get;set;}public string Storage{get;set;}public string Owner{get;set;}public bool StorageConfigured{get;set;}
    public List<Person> People{get;set;}=[];public List<Folder> Folders{get;set;}=[];public List<Entry> Items{get;set;}=[];public List<Limit> Limits{get;set;}=[];
    public List<Asset> Assets{get;set;}=[];public List<Asset> Backups{get;set;}=[];public List<Grant> Grants{get;set;}=[];
}
/// <summary>Request bodies, named as the client sends them.</summary>
record Body(string Email,string Password,string Ticket,string Code,bool Remember,string Tenant,string[] Emails,bool Contributor,
    string Scope,string Target,int Level,string Name,bool Output,[property:System.Text.Json.Serialization.JsonPropertyName("project_label")]string ProjectLabel,string Storage);

static class Program
{
    const int IdleMinutes=30,RememberDays=30;
    static readonly JsonSerializerOptions web=new(JsonSerializerDefaults.Web);
    static readonly object gate=new();
    static readonly Dictionary<string,Session> sessions=[];
    static readonly Dictionary<string,Ticket> tickets=[];
    /// <summary>Device proofs issued on a remembered sign-in, each tied to its account.</summary>
    static readonly Dictionary<string,string> devices=[];
    static readonly Dictionary<string,Invitation> invitations=[];
    static List<Account> accounts;static List<Project> projects;
    static string Hex(int bytes)=>Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static IResult Fail(int status)=>Results.Json(new{},statusCode:status);
    static IResult Empty()=>Results.Json(new{});
    /// <summary>Starts a session for the account and gives the reply both login and verify send.</summary>
    static object Enter(Account account)
    {
        string token=Hex(32);sessions[token]=new(account.Email,DateTime.UtcNow.AddMinutes(IdleMinutes));
        return new{token,admin=account.Admin,idle=IdleMinutes};
    }

    static void Main(string[] args)
    {
        var builder=WebApplication.CreateBuilder(args);
        if(builder.Configuration["urls"] is null)builder.WebHost.UseUrls("http://127.0.0.1:5080");
        string Data(string name)=>File.ReadAllText(Path.Combine(AppContext.BaseDirectory,name));
        accounts=JsonSerializer.Deserialize<List<Account>>(Data("accounts.json"),web);
        projects=JsonSerializer.Deserialize<List<Project>>(Data("projects.json"),web);
        var app=builder.Build();
        // Every call but login and verify needs a live bearer token; the caller's email is kept
        // for the handlers.
        app.Use(async(context,next)=>
        {
            string path=context.Request.Path.Value??"";
            if(path is not("/v1/account/login" or "/v1/account/verify"))
            {
                string header=context.Request.Headers.Authorization.ToString();
                string token=header.StartsWith("Bearer ")?header[7..]:"";
                lock(gate)
                {
                    if(sessions.TryGetValue(token,out var session)&&session.Deadline<DateTime.UtcNow)sessions.Remove(token);
                    if(!sessions.TryGetValue(token,out session)){context.Response.StatusCode=401;}
                    else{context.Items["email"]=session.Email;context.Items["token"]=token;}
                }
                if(context.Response.StatusCode==401){await context.Response.WriteAsJsonAsync(new{});return;}
            }
            await next();
        });
        var api=app.MapGroup("/v1");
        IResult Locked(Func<IResult> handler){lock(gate)return handler();}

        api.MapPost("account/login",(Body body,HttpContext context)=>Locked(()=>
        {
            var account=accounts.FirstOrDefault(a=>a.Email.Equals(body.Email?.Trim(),StringComparison.OrdinalIgnoreCase)&&a.Password==body.Password);
            if(account is null)return Fail(401);
            if(!account.Authenticator)return Results.Json(new{qr=$"otpauth://totp/TelviTix:{account.Email}?secret={Hex(10)}"});
            var cookie=Regex.Match(context.Request.Headers.Cookie.ToString(),"__Host-synq-device=([a-f0-9]{64})");
            if(cookie.Success&&devices.TryGetValue(cookie.Groups[1].Value,out var owner)&&owner==account.Email)return Results.Json(Enter(account));
            string ticket=Hex(16),code=RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            tickets[ticket]=new(account.Email,code,DateTime.UtcNow.AddMinutes(5));
            Console.WriteLine($"Authenticator code for {account.Email}, ticket {ticket}: {code}");
            return Results.Json(new{challenge=ticket,days=RememberDays});
        }));
        api.MapPost("account/verify",(Body body,HttpContext context)=>Locked(()=>
        {
            if(body.Ticket is null||!tickets.TryGetValue(body.Ticket,out var ticket)||ticket.Expires<DateTime.UtcNow
                ||!ticket.Email.Equals(body.Email?.Trim(),StringComparison.OrdinalIgnoreCase)){if(body.Ticket is not null)tickets.Remove(body.Ticket);return Fail(403);}
            if(body.Code!=ticket.Code)return Fail(401);
            tickets.Remove(body.Ticket);
            var account=accounts.First(a=>a.Email==ticket.Email);
            if(body.Remember)
            {
                string proof=Hex(32);devices[proof]=account.Email;
                context.Response.Headers.SetCookie=$"__Host-synq-device={proof}; Path=/; Secure; HttpOnly";
            }
            return Results.Json(Enter(account));
        }));
        api.MapPost("account/activity",(HttpContext context)=>Locked(()=>
        {
            string token=(string)context.Items["token"];
            sessions[token]=sessions[token] with{Deadline=DateTime.UtcNow.AddMinutes(IdleMinutes)};
            return Results.Json(new{seconds=IdleMinutes*60});
        }));
        api.MapPost("account/logout",(HttpContext context)=>Locked(()=>{sessions.Remove((string)context.Items["token"]);return Empty();}));

        api.MapPost("account/workspaces",(HttpContext context)=>Locked(()=>
        {
            string me=(string)context.Items["email"];
            return Results.Json(projects.Where(p=>p.People.Any(x=>x.Email==me)).Select(p=>new{p.Id,p.Name,p.Storage,owner=p.Owner==me}));
        }));
        api.MapPost("account/create",(Body body,HttpContext context)=>Locked(()=>
        {
            string me=(string)context.Items["email"],name=body.ProjectLabel?.Trim();
            if(string.IsNullOrEmpty(name)||body.Storage is not("hybrid" or "cloud" or "private"))return Fail(400);
            var project=new Project{Id="ws-"+Hex(16),Name=name,Storage=body.Storage,Owner=me,StorageConfigured=body.Storage!="private",People=[new("pr-"+Hex(8),me,true)]};
            projects.Add(project);
            return Results.Json(new{project.Id,project.Name,project.Storage,owner=true});
        }));
        api.MapPost("account/accept",(Body body,HttpContext context)=>Locked(()=>
        {
            string me=(string)context.Items["email"];
            if(body.Ticket is null||!invitations.Remove(body.Ticket,out var invitation))return Fail(400);
            var project=projects.FirstOrDefault(p=>p.Id==invitation.Tenant);
            if(project is null)return Fail(400);
            if(!project.People.Any(x=>x.Email==me))project.People.Add(new("pr-"+Hex(8),me,invitation.Contributor));
            return Empty();
        }));
        api.MapPost("account/starter",(Body body,HttpContext context)=>Locked(()=>
        {
            string me=(string)context.Items["email"],general="You are helping a member of a small team that shares files, AI outputs and passwords through TelviTix. "
                +"Ask what they are working on before you suggest anything, and never ask for passwords or secrets.";
            if(string.IsNullOrEmpty(body.Tenant))return Results.Json(new{prompt=general});
            var project=projects.FirstOrDefault(p=>p.Id==body.Tenant);var person=project?.People.FirstOrDefault(x=>x.Email==me);
            if(person is null)return Fail(403);
            string role=project.Owner==me?"owns the project and manages who can see each item":person.Contributor?"can contribute their own items":"can view items shared with them";
            string storage=project.Storage switch{"private"=>"Files are shared only between online devices; nothing is kept online.","cloud"=>"Selected files, AI outputs and passwords are backed up online with encryption.",_=>"Selected files and AI outputs are backed up online; passwords stay on devices."};
            return Results.Json(new{prompt=$"{general} In this project the member {role}. {storage}"});
        }));

        // Project calls: the caller must belong to the project, and owner-only ones need its owner.
        void Route(string route,bool ownerOnly,Func<Project,Body,string,IResult> handler)=>
            api.MapPost(route,(Body body,HttpContext context)=>Locked(()=>
            {
                string me=(string)context.Items["email"],tenant=(string)context.Request.RouteValues["tenant"]??body.Tenant;
                var project=projects.FirstOrDefault(p=>p.Id==tenant);
                if(project is null||!project.People.Any(x=>x.Email==me)||ownerOnly&&project.Owner!=me)return Fail(403);
                return handler(project,body,me);
            }));
        Route("protected/{tenant}/status",false,(p,_,me)=>Results.Json(new{mode=p.Storage,owner=p.Owner==me,p.StorageConfigured,p.Assets,p.Backups,p.Grants}));
        Route("account/members",false,(p,_,_)=>Results.Json(p.People.Select(x=>new{x.Email,owner=x.Email==p.Owner})));
        Route("account/directory",true,(p,_,_)=>Results.Json(new{p.People,p.Folders,p.Items,p.Limits}));
        Route("account/invite-many",true,(p,body,_)=>
        {
            var emails=(body.Emails??[]).Select(e=>e?.Trim()).ToList();
            if(emails.Count==0||emails.Any(string.IsNullOrEmpty))return Fail(400);
            foreach(string email in emails)
            {
                string key=Hex(16);invitations[key]=new(p.Id,body.Contributor);
                Console.WriteLine($"Invitation for {email} to {p.Id}: {key}");
            }
            return Empty();
        });
        Route("account/permission",true,(p,body,_)=>
        {
            var person=p.People.FirstOrDefault(x=>x.Id==body.Target);
            if(person is null)return Fail(400);
            if(string.IsNullOrEmpty(body.Scope))
            {
                if(body.Level is not(1 or 2))return Fail(400);
                p.People[p.People.IndexOf(person)]=person with{Contributor=body.Level==2};
                return Empty();
            }
            if(body.Level is<-1 or>2||!p.Folders.Any(f=>f.Id==body.Scope)&&!p.Items.Any(i=>i.Id==body.Scope))return Fail(400);
            p.Limits.RemoveAll(l=>l.Scope==body.Scope&&l.Person==person.Id);
            if(body.Level>=0)p.Limits.Add(new(body.Scope,person.Id,body.Level));
            return Empty();
        });
        Route("account/remove",true,(p,body,_)=>
        {
            var person=p.People.FirstOrDefault(x=>x.Email==body.Email);
            if(person is null||person.Email==p.Owner)return Fail(400);
            p.People.Remove(person);p.Limits.RemoveAll(l=>l.Person==person.Id);
            return Empty();
        });
        Route("account/folder",true,(p,body,_)=>
        {
            string name=body.Name?.Trim();
            if(string.IsNullOrEmpty(name))return Fail(400);
            p.Folders.Add(new("fd-"+Hex(8),name));
            return Empty();
        });
        Route("account/organize",true,(p,body,_)=>
        {
            int index=p.Items.FindIndex(i=>i.Id==body.Target);
            if(index<0||!string.IsNullOrEmpty(body.Scope)&&!p.Folders.Any(f=>f.Id==body.Scope))return Fail(400);
            string name=body.Name?.Trim();
            p.Items[index]=p.Items[index] with{Label=string.IsNullOrEmpty(name)?null:name,Folder=string.IsNullOrEmpty(body.Scope)?null:body.Scope,Output=body.Output,Updated=DateTimeOffset.UtcNow};
            return Empty();
        });
        app.Run();
    }
}
