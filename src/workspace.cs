/*
 * Runs the whole desktop window: a two-step sign-in (password, then a six-digit authenticator code
 * unless the server returns a session at once), a project list, and project pages built in code
 * inside the Detail panel. Every server call goes through Post, which adds the bearer token, sends
 * a saved device proof on login, and turns 401 and 403 replies into messages or a local sign-out.
 * UI actions are wrapped in Run, which disables the panel so only one request runs at a time. The
 * single token field is compared before and after each await, so results from an earlier session
 * or an abandoned page are dropped. An idle deadline, pushed forward by throttled activity
 * reports, ends the session through a dispatcher timer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TelviTix;

public partial class Workspace : Window
{
    /// <summary>
    /// Login reply. Qr set means authenticator setup is needed, Token set means a session was
    /// granted directly, and otherwise ChallengeId is the ticket for the code step.
    /// </summary>
    record Challenge(
        [property: JsonPropertyName("challenge")] string ChallengeId,
        string Qr,
        int Days,
        string Token,
        bool Admin,
        int Idle);
    /// <summary>
    /// Challenge id between the password step and the code step; null when no code step is pending,
    /// which makes Verify do nothing.
    /// </summary>
    string ticket;
    /// <summary>
    /// Device proof kept under the user's local application data, encrypted with DPAPI for the
    /// current Windows user.
    /// </summary>
    static readonly string proofFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelviTix","device.dat");
    /// <summary>
    /// Returns the saved proof only if it decrypts to exactly 64 lowercase hex characters; a
    /// missing, unreadable or malformed file gives null, so login simply goes without it.
    /// </summary>
    static string Device()
    {
        try
        {
            string proof=Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(proofFile),null,DataProtectionScope.CurrentUser));
            return Regex.IsMatch(proof,"\\A[a-f0-9]{64}\\z")?proof:null;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
    /// <summary>
    /// Returns false instead of throwing, so the caller can tell the user the PC was not
    /// remembered.
    /// </summary>
    static bool SaveDevice(string proof)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(proofFile));
            File.WriteAllBytes(proofFile,ProtectedData.Protect(Encoding.ASCII.GetBytes(proof),null,DataProtectionScope.CurrentUser));
            return true;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }
    class SignInError:Exception{public SignInError(string message):base(message){}}
    record Login(string Token,bool Admin,int Idle);
    record Lifetime(int Seconds);
    record Project(string Id,string Name,string Storage,bool Owner)
    {
        public string Label=>Name;
    }
    record Item(string ItemId,string Kind,long Revision)
    {
        [JsonPropertyName("item")]public string Key{get;init;}="";
    }
    record Status(string Mode,bool Owner,bool StorageConfigured,Item[] Assets,Item[] Backups,Grant[] Grants);
    record Grant(string Item,long Received,bool Active);
    record Prompt
    {
        [JsonPropertyName("prompt")]public string Text{get;init;}="";
    }
    record Person(string Id,string Email,bool Contributor);
    record Folder(string Id,string Label);
    record Entry(string Id,string Label,string Folder,string Kind,bool Output,long Revision,DateTimeOffset Updated);
    record Limit(string Scope,string Person,int Level);
    record DirectoryData(Person[] People,Folder[] Folders,Entry[] Items,Limit[] Limits);
    record Member(string Email,bool Owner);
    /// <summary>
    /// Cookies are off, so the device cookie is added and read by hand in Post; redirects are not
    /// followed, so a 3xx reply fails at EnsureSuccessStatusCode.
    /// </summary>
    readonly HttpClient http=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})
    {BaseAddress=new(Environment.GetEnvironmentVariable("TELVITIX_API")??"https://api.telvitix.example/v1/"),Timeout=TimeSpan.FromSeconds(20)};
    readonly System.Windows.Threading.DispatcherTimer expiry=new();
    DateTime deadline;
    /// <summary>
    /// Starting at -30000 means the first input after sign-in always reports activity: TickCount64
    /// is at least 0, and 0 - (-30000) = 30000 is not below the 30000 ms throttle.
    /// </summary>
    string token;long lastActivity=-30000;
    /// <summary>
    /// Each interval is capped at 20 days, which stays under the Int32.MaxValue milliseconds (about
    /// 24.8 days) a dispatcher timer accepts; the tick handler re-arms with whatever remains.
    /// Example: a 30-day deadline fires once after 20 days, then again after the last 10.
    /// </summary>
    void SetExpiry(TimeSpan duration)
    {
        expiry.Stop();
        deadline=DateTime.UtcNow+duration;
        expiry.Interval=duration>TimeSpan.FromDays(20)?TimeSpan.FromDays(20):duration;
        expiry.Start();
    }
    public Workspace()
    {
        InitializeComponent();
        // Signs out only once less than a millisecond is left; an earlier tick, caused by the
        // 20-day cap, just restarts the timer for the remainder.
        expiry.Tick+=(sender,args)=>{var left=deadline-DateTime.UtcNow;if(left>TimeSpan.FromMilliseconds(1))SetExpiry(left);else SignOut(sender,args);};
        PreviewMouseDown+=RecordActivity;PreviewKeyDown+=RecordActivity;PreviewMouseWheel+=RecordActivity;
        Closed+=(_,_)=>{expiry.Stop();http.Dispose();};
    }
    /// <summary>
    /// Reports user input to the server at most once every 30 seconds and moves the idle deadline
    /// to the lifetime the server returns. Failures are ignored, except sign-in errors, which are
    /// shown.
    /// </summary>
    async void RecordActivity(object sender,System.Windows.Input.InputEventArgs args)
    {
        if(token is null||Environment.TickCount64-lastActivity<30_000)return;
        lastActivity=Environment.TickCount64;
        string current=token;
        try
        {
            var activity=await Post<Lifetime>("account/activity",new{});
            // Skipped if the session changed during the call. Math.Max keeps a zero or negative
            // reply at one second instead of an immediate or invalid interval.
            if(token==current)SetExpiry(TimeSpan.FromSeconds(Math.Max(1,activity.Seconds)));
        }
        catch(HttpRequestException){}
        catch(OperationCanceledException){}
        catch(SignInError error){Feedback.Text=error.Message;}
        catch(System.Text.Json.JsonException){}
        catch(ObjectDisposedException){}
    }
    /// <summary>
    /// Central POST helper. It captures the token before sending, maps 401 and 403 to SignInError
    /// per endpoint, deserialises the reply as T, and on a verified non-admin sign-in with Remember
    /// ticked stores the device proof from Set-Cookie.
    /// </summary>
    async Task<T> Post<T>(string path,object body)
    {
        // Only login and verify may run without a session; any other call after sign-out fails as
        // cancelled and shows no sign-in error.
        if(token is null&&path!="account/login"&&path!="account/verify")throw new OperationCanceledException();
        using var request=new HttpRequestMessage(HttpMethod.Post,path){Content=JsonContent.Create(body)};
        string current=token;
        if(current is not null)request.Headers.Authorization=new("Bearer",current);
        // Cookie header built by hand because the handler has cookies disabled.
        if(path=="account/login"){string proof=Device();if(proof is not null)request.Headers.Add("Cookie","__Host-synq-device="+proof);}
        using var response=await http.SendAsync(request);
        // A late activity reply from a session that has since ended or been replaced is discarded.
        if(path=="account/activity"&&current!=token)throw new OperationCanceledException();
        if(response.StatusCode==HttpStatusCode.Unauthorized)
        {
            if(path=="account/login")throw new SignInError("Check your email and password.");
            if(path=="account/verify")throw new SignInError("Enter a fresh authenticator code.");
            // An expired session on any other endpoint wipes local state before the message
            // reaches Run.
            Clear();
            throw new SignInError("Session expired. Sign in again.");
        }
        // A 403 from verify means the ticket itself is no longer valid, so the form goes back to
        // the password step.
        if(path=="account/verify"&&response.StatusCode==HttpStatusCode.Forbidden)
        {
            ResetSignIn();
            throw new SignInError("Verification expired. Sign in again.");
        }
        response.EnsureSuccessStatusCode();
        // A JSON null body is treated as a failure instead of returning null to callers.
        T result=await response.Content.ReadFromJsonAsync<T>()??throw new InvalidOperationException();
        if(path=="account/verify"&&result is Login{Admin:false}&&Remember.IsChecked==true)
        {
            string cookies=response.Headers.TryGetValues("Set-Cookie",out var values)?string.Join(",",values):"";
            // All Set-Cookie values are joined and searched for the 64-hex device value; the
            // pattern needs a semicolon right after it.
            string proof=cookies.Length==0?"":Regex.Match(cookies,"__Host-synq-device=([a-f0-9]{64});").Groups[1].Value;
            // A failure here only shows a notice; sign-in still completes.
            if(proof.Length==0||!SaveDevice(proof))MessageBox.Show("This PC couldn’t be remembered. Sign in with a code next time.");
        }
        return result;
    }
    void ResetDetails()
    {
        MainScroll.ScrollToTop();
        TitleText.Text=Summary.Text="";Detail.Children.Clear();
    }
    /// <summary>
    /// Full local sign-out: stops the timer, drops the token, empties every page and field, and
    /// shows the credentials form.
    /// </summary>
    void Clear()
    {
        expiry.Stop();
        token=null;ResetDetails();ResetSignIn();Email.Clear();
        Choices.ItemsSource=null;Projects.Visibility=Visibility.Collapsed;Credentials.Visibility=Visibility.Visible;
    }
    /// <summary>
    /// Runs one UI action with the whole panel disabled. A call that arrives while another is in
    /// flight is dropped silently, for example a list selection made during a refresh. SignInError
    /// text is shown as is; any other exception becomes a generic message.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        if(!Panel.IsEnabled)return;
        Panel.IsEnabled=false;Feedback.Text="Connecting…";
        try
        {
            await action();Feedback.Text="";
        }
        catch(SignInError error){Feedback.Text=error.Message;}
        catch(Exception){Feedback.Text="Unable to complete request. Check access and connection.";}
        finally{Panel.IsEnabled=true;}
    }
    void Register(object sender,RoutedEventArgs args)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://app.telvitix.example/account#register"){UseShellExecute=true});
    void OpenAccount(object sender,RoutedEventArgs args)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://app.telvitix.example/account"){UseShellExecute=true});
    void Back(object sender,RoutedEventArgs args)=>ResetSignIn();
    void ResetSignIn()
    {
        ticket=null;Secret.Clear();Factor.Clear();Feedback.Text="";
        Verification.Visibility=SetupLink.Visibility=Visibility.Collapsed;Credentials.Visibility=Visibility.Visible;
    }
    /// <summary>
    /// The password is cleared as soon as it is captured, whichever way the login ends.
    /// </summary>
    async void SignIn(object sender,RoutedEventArgs args)=>await Run(async()=>
    {
        var request=new{email=Email.Text.Trim(),password=Secret.Password};Secret.Clear();
        var result=await Post<Challenge>("account/login",request);
        if(result.Qr is not null)SetupLink.Visibility=Visibility.Visible;
        else if(result.Token is not null)await Enter(new Login(result.Token,result.Admin,result.Idle));
        else{Remember.Visibility=result.Days>0?Visibility.Visible:Visibility.Collapsed;Remember.IsChecked=false;Remember.Content=$"Remember this private PC for {result.Days} "+(result.Days==1?"day":"days");
            ticket=result.ChallengeId;Credentials.Visibility=Visibility.Collapsed;Verification.Visibility=Visibility.Visible;}
    });
    async void Verify(object sender,RoutedEventArgs args)
    {
        if(ticket is null)return;
        // Checked locally, before Run, so a malformed code never reaches the server.
        if(!Regex.IsMatch(Factor.Password,"\\A[0-9]{6}\\z")){Feedback.Text="Enter six digits.";return;}
        await Run(async()=>
        {
            var request=new{email=Email.Text.Trim(),ticket,code=Factor.Password,remember=Remember.IsChecked==true};
            // The code is cleared before the request, so a rejected code has to be typed again.
            Factor.Clear();var user=await Post<Login>("account/verify",request);
            await Enter(user);
        });
    }
    /// <summary>
    /// The token is stored before the admin check so EndSession's logout request can still
    /// authenticate, and the thrown SignInError is shown by the calling Run.
    /// </summary>
    async Task Enter(Login user)
    {
        ticket=null;Verification.Visibility=SetupLink.Visibility=Visibility.Collapsed;
        token=user.Token;
        if(user.Admin)
        {
            await EndSession();
            throw new SignInError("Use a member account. Administrators cannot open projects.");
        }
        Credentials.Visibility=Visibility.Collapsed;Projects.Visibility=Visibility.Visible;
        // The server's idle minutes are clamped to 15 minutes through 30 days: Idle 5 gives 15
        // minutes, and Idle 100000 gives 43200 minutes.
        SetExpiry(TimeSpan.FromMinutes(Math.Clamp(user.Idle,15,43_200)));
        await List();
    }
    /// <summary>
    /// Rebuilds the project list and home page. Projects with a storage value other than private,
    /// cloud or hybrid are hidden from both the list and the cards.
    /// </summary>
    async Task List()
    {
        ResetDetails();Choices.ItemsSource=null;
        string current=token;
        var all=await Post<Project[]>("account/workspaces",new{});
        // Sign-out or a new session during the request leaves the cleared page as it is.
        if(token!=current)return;
        Choices.ItemsSource=all.Where(p=>p.Storage is "private" or "cloud" or "hybrid").ToList();
        TitleText.Text="Projects";
        Summary.Text=Choices.Items.Count==0?"Create your first project or join a teammate.":"Open a project to see files, people and recent activity.";
        var actions=new WrapPanel();Detail.Children.Add(actions);
        ActionButton(actions,"＋ Create project",NewProject);
        ActionButton(actions,"Join a project",JoinProject);
        foreach(Project p in Choices.Items)
        {
            var box=new StackPanel{Margin=new(16)};var card=new Border{CornerRadius=new(12),Background=System.Windows.Media.Brushes.White,Margin=new(0,8,6,4),Child=box};Detail.Children.Add(card);
            // Clicking a card selects that project in the list, and SelectWorkspace then opens it.
            var open=ActionButton(box,p.Label,(_,_)=>Choices.SelectedItem=p);open.Style=(Style)FindResource("Navigation");
            open.Content=new TextBlock{Text=p.Label,TextWrapping=TextWrapping.Wrap,FontSize=18};
            Copy(box,(p.Owner?"Owner":"Member")+" · "+(p.Storage=="private"?"Device sharing":p.Storage=="cloud"?"File and password backup":"File backup"));
        }
    }
    async void Refresh(object sender,RoutedEventArgs args)=>await Run(List);
    static TextBlock Copy(Panel parent,string text,bool heading=false)
    {
        var block=new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new(0,heading?18:6,0,6),FontSize=heading?19:14,FontWeight=heading?FontWeights.SemiBold:FontWeights.Normal};parent.Children.Add(block);return block;
    }
    static Button ActionButton(Panel parent,string label,RoutedEventHandler onClick)
    {
        var button=new Button{Content=label,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
        button.Click+=onClick;parent.Children.Add(button);return button;
    }
    static TextBox Field(Panel parent,string title,string value="")
    {
        var input=new TextBox{Text=value,MaxLength=512};parent.Children.Add(new Label{Content=title,Target=input});parent.Children.Add(input);return input;
    }
    static ComboBox Options(Panel parent,string title,string[] options,int selected=0)
    {
        var input=new ComboBox{ItemsSource=options,SelectedIndex=selected,Padding=new(6)};parent.Children.Add(new Label{Content=title,Target=input});parent.Children.Add(input);return input;
    }
    /// <summary>
    /// Adds a collapsed expander and returns its inner panel, where callers put their content.
    /// </summary>
    static StackPanel Group(Panel parent,string label)
    {
        var box=new StackPanel{Margin=new(15,6,0,10)};
        parent.Children.Add(new Expander
        {
            Header=new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap},
            Content=box,
            Margin=new(0,7,0,7)
        });
        return box;
    }
    /// <summary>
    /// Clearing the selection raises SelectWorkspace, which finds no project and only clears the
    /// page.
    /// </summary>
    void StartPage(string title)
    {
        Choices.SelectedItem=null;ResetDetails();
        TitleText.Text=title;
    }
    void NewProject(object sender,RoutedEventArgs args)
    {
        StartPage("New project");
        var name=Field(Detail,"Project name","");
        Copy(Detail,"Choose a non-sensitive name visible to TelviTix and your team.");
        var mode=Options(Detail,"What should TelviTix back up?",
            new [] {"Back up project files","Back up files and passwords","Share securely via devices"});
        // Help texts, the options above and the modes array below share one order; index 0 is
        // hybrid, 1 is cloud and 2 is private.
        string[] help=["Choose which files and AI outputs to back up online. Passwords stay on your devices.",
            "Back up selected files, AI outputs and passwords with encryption.","Both devices must be online. TelviTix keeps no copies of your files."];
        var explanation=Copy(Detail,help[0]);
        mode.SelectionChanged+=(_,_)=>explanation.Text=help[mode.SelectedIndex];
        Copy(Detail,"Your storage choice is permanent. Your first project starts a 30-day trial, then US$10/month plus US$2 per active user. Use the Mac app for protected content.");
        ActionButton(Detail,"Create project",async(_,_)=>await Run(async()=>
        {
            // SignInError is used here because Run shows its message word for word.
            if(string.IsNullOrWhiteSpace(name.Text))throw new SignInError("Enter a project name.");
            string[] modes=["hybrid","cloud","private"];
            await Post<object>("account/create",new{project_label=name.Text.Trim(),storage=modes[mode.SelectedIndex]});
            await List();
        }));
    }
    void JoinProject(object sender,RoutedEventArgs args)
    {
        StartPage("Join a project");
        Copy(Detail,"Ask a teammate to send an invitation key to your email address. Keep your recovery key private.");
        var key=new PasswordBox{MaxLength=64};Detail.Children.Add(new Label{Content="Invitation key",Target=key});Detail.Children.Add(key);
        ActionButton(Detail,"Join project",async(_,_)=>await Run(async()=>
        {
            await Post<object>("account/accept",new{ticket=key.Password.Trim()});
            await List();
        }));
    }
    /// <summary>
    /// The selection and project list are captured before StartPage clears the selection. Picker
    /// index 0 is the general prompt; index i is all[i-1]. Example: with the second project
    /// selected, the picker starts at 2.
    /// </summary>
    async void Starter(object sender,RoutedEventArgs args)
    {
        var selected=Choices.SelectedItem as Project;
        var all=Choices.Items.Cast<Project>().ToArray();
        StartPage("Starter Prompt for AI");
        Copy(Detail,"Paste this introduction into ChatGPT, Claude or another assistant. It includes your role and storage choices. No names, files or secrets are copied. Your AI won’t connect automatically.");
        var picker=Options(Detail,"Project",new[]{"General introduction"}.Concat(all.Select(p=>p.Label)).ToArray(),
            selected is null?0:Array.IndexOf(all,selected)+1);
        var text=new TextBox
        {
            IsReadOnly=true,TextWrapping=TextWrapping.Wrap,
            Padding=new(14),Margin=new(0,14,0,0)
        };Detail.Children.Add(text);
        var copy=ActionButton(Detail,"Copy prompt",(_,_)=>
        {
            try{Clipboard.SetText(text.Text);Feedback.Text="Copied. Paste it into your AI chat.";}
            catch(System.Runtime.InteropServices.COMException)
            {
                text.Focus();text.SelectAll();Feedback.Text="Press Ctrl+C to copy.";
            }
        });
        // Copy stays disabled until a prompt for the current choice has loaded; a reply from an
        // earlier session is ignored.
        async Task load()
        {
            copy.IsEnabled=false;
            text.Clear();
            string project=picker.SelectedIndex==0?"":all[picker.SelectedIndex-1].Id;
            string current=token;
            var result=await Post<Prompt>("account/starter",new{tenant=project});
            if(current!=token)return;
            text.Text=result.Text;copy.IsEnabled=true;
        }
        picker.SelectionChanged+=async(_,_)=>await Run(load);
        await Run(load);
    }
    async void SelectWorkspace(object sender,SelectionChangedEventArgs args)
    {
        ResetDetails();
        if(Choices.SelectedItem is Project project)
            await Run(()=>Open(project));
    }
    /// <summary>
    /// Builds a project page from its status and, for owners, the directory and member list. After
    /// each await the page is abandoned if the session or selection changed, or if the server's
    /// mode differs from the listed storage.
    /// </summary>
    async Task Open(Project project)
    {
        // The id is put into the URL path, so only the expected ws- plus 32 hex form is allowed.
        if(!Regex.IsMatch(project.Id,"\\Aws-[a-f0-9]{32}\\z"))throw new InvalidOperationException();
        string current=token,tenant=project.Id;
        var status=await Post<Status>($"protected/{tenant}/status",new{});
        if(current!=token||Choices.SelectedItem!=project||status.Mode!=project.Storage)return;
        ResetDetails();
        TitleText.Text=project.Name;
        Copy(Detail,"Project overview",true);
        Summary.Text=(status.Owner?"Owner":"Member")+" · "+(status.Mode=="private"?"Device sharing":status.StorageConfigured?"Backups on request":"Backup unavailable")+"\nUse the Mac app to open and transfer encrypted content.";
        if(status.Owner)
        {
            // Runs an owner action, then rebuilds the whole page, but only while the same session
            // and project are still current.
            async Task act(string action,object values)
            {
                if(current==token&&Choices.SelectedItem==project)
                {
                    await Post<object>("account/"+action,values);
                    if(current==token&&Choices.SelectedItem==project)await Open(project);
                }
            }
            var directory=await Post<DirectoryData>("account/directory",new{tenant});
            if(current!=token||Choices.SelectedItem!=project)return;
            var people=await Post<Member[]>("account/members",new{tenant});
            if(current!=token||Choices.SelectedItem!=project)return;
            Copy(Detail,"People & access",true);
            // Adds role or access controls for every person. An empty scope edits project roles; a
            // folder or item id edits that scope, with folder naming the item's parent folder.
            void Access(Panel parent,string scope,string folder=null)
            {
                var controls=Group(parent,scope==""?"Project roles":"Manage access");
                Copy(controls,"Contributors can publish their own items. Viewers can receive approved copies. Removing access stops future transfers only.");
                foreach(Person p in directory.People)
                {
                    // A missing limit gives -1, meaning the scope inherits its access.
                    int Level(string key)=>directory.Limits.FirstOrDefault(l=>l.Person==p.Id&&l.Scope==key)?.Level??-1;
                    bool root=scope=="";
                    int level=root?p.Contributor?2:1:Level(scope);
                    // Combo index from level: for roles, 1 gives 0 and 2 gives 1; for scopes, -1
                    // through 2 give 0 through 3, Inherit through Can contribute.
                    var choice=Options(controls,p.Email,root
                        ?new[]{"Can view","Can contribute"}
                        :new[]{"Inherit","No access","Can view","Can contribute"},
                        root?level-1:level+1);
                    if(!root)
                    {
                        // Effective access is the lowest of the person's role, the folder level
                        // and the item level, with an unset level counting as 2. Example: a
                        // contributor, folder at 1 and item inheriting gives min(2, 1) = 1, then
                        // min(1, 2) = 1, shown as View.
                        int usable=Math.Min(p.Contributor?2:1,Level(folder)<0?2:Level(folder));
                        Copy(controls,"Effective access · "+(new[]{"None","View","Contribute"})[Math.Min(usable,level<0?2:level)]);
                    }
                    ActionButton(controls,"Apply",async(_,_)=>await Run(()=>act("permission",
                        new{tenant,scope,target=p.Id,level=choice.SelectedIndex+(root?1:-1)})));
                }
            }
            Access(Detail,"");
            var invitation=Group(Detail,"Invite people");
            var emails=Field(invitation,"Email addresses, separated by commas","");
            var role=Options(invitation,"Project role",["Can view","Can contribute"]);
            // The text is split on commas only, and each piece is sent as typed.
            ActionButton(invitation,"Send invitations",async(_,_)=>await Run(()=>act("invite-many",new{tenant,emails=emails.Text.Split(','),contributor=role.SelectedIndex==1})));
            // Owners are not offered removal.
            foreach(Member person in people.Where(m=>!m.Owner))
            {
                var box=Group(Detail,person.Email);
                ActionButton(box,"Remove or revoke",async(_,_)=>
                {
                    if(MessageBox.Show($"Remove {person.Email} from {project.Name}?","Remove access",MessageBoxButton.YesNo)==MessageBoxResult.Yes)
                        await Run(()=>act("remove",new{tenant,email=person.Email}));
                });
            }
            Copy(Detail,"Files & folders",true);
            if(directory.Items.Length==0)Copy(Detail,"Choose an existing folder in the Mac app to add files. Project folders here organise shared items.");
            var newFolder=Group(Detail,"New folder");
            var name=Field(newFolder,"Folder name visible to TelviTix","");
            ActionButton(newFolder,"Create folder",async(_,_)=>await Run(()=>act("folder",new{tenant,name=name.Text})));
            async Task save(Entry a,TextBox label,string[] folders,ComboBox folder,ComboBox type)
            {
                // Vault items have no folder or category boxes, so they save with no folder and
                // not marked as an output.
                await act("organize",new{tenant,target=a.Id,name=label.Text,scope=folders[folder?.SelectedIndex??0],output=type?.SelectedIndex==1});
            }
            void Row(Panel parent,Entry a)
            {
                var box=Group(parent,(a.Label??"Item "+a.Id[^8..])+" · v"+a.Revision);
                Copy(box,a.Id+" · "+a.Updated.LocalDateTime);
                Access(box,a.Id,a.Folder);
                var label=Field(box,"Display label visible to TelviTix",a.Label??"");
                // Folder ids line up with the labels below; index 0 is the empty id for no folder.
                string[] folders=new[]{""}.Concat(directory.Folders.Select(f=>f.Id)).ToArray();
                var folder=a.Kind=="vault"?null:Options(box,"Folder",
                    new[]{"No folder"}.Concat(directory.Folders.Select(f=>f.Label)).ToArray(),Array.IndexOf(folders,a.Folder??""));
                var type=a.Kind=="vault"?null:Options(box,"Category",["File","AI output"],a.Output?1:0);
                ActionButton(box,"Save details",async(_,_)=>await Run(()=>save(a,label,folders,folder,type)));
            }
            foreach(Folder folder in directory.Folders)
            {
                var box=Group(Detail,folder.Label);
                Access(box,folder.Id);
                // An item can be listed in more than one section; for example, an AI output inside
                // a folder appears under that folder and again under AI outputs.
                foreach(Entry a in directory.Items.Where(a=>a.Folder==folder.Id))Row(box,a);
            }
            foreach(Entry a in directory.Items.Where(a=>a.Folder is null&&a.Kind=="context"&&!a.Output))Row(Detail,a);
            Copy(Detail,"AI outputs",true);
            foreach(Entry a in directory.Items.Where(a=>a.Output))Row(Detail,a);
            Copy(Detail,"Passwords & access keys",true);
            Copy(Detail,"Private until shared with an approved device.");
            foreach(Entry a in directory.Items.Where(a=>a.Kind=="vault"))Row(Detail,a);
            var recent=Group(Detail,"Recent activity");
            // The first 15 items in the order the server returned them.
            foreach(Entry a in directory.Items.Take(15))
                Copy(recent,(a.Label??a.Id)+" · v"+a.Revision+" · "+a.Updated.LocalDateTime);
        }
        // Shown to every role. An asset counts as backed up only if a backup has the same key and
        // revision.
        var transfers=Group(Detail,"Transfers & backups");
        foreach(Item a in status.Assets??[])
        {
            bool backed=status.Backups?.Any(b=>b.Key==a.Key&&b.Revision==a.Revision)==true;
            // Counts active grants received at this exact revision. Example: two grants at
            // revision 3 and one at 2 against a v3 asset give "2 received".
            int received=status.Grants?.Count(g=>g.Item==a.Key&&g.Active&&g.Received==a.Revision)??0;
            Copy(transfers,$"{a.Key} · v{a.Revision} · {received} received · "+(backed?"Backup recorded":"No visible backup"));
        }
    }
    async Task EndSession()
    {
        // Post captures the token before its first await, so the logout carries it even though
        // Clear drops it on the next line.
        Task request=Post<object>("account/logout",new{});
        Clear();
        try{await request;}
        catch{Feedback.Text="Cleared locally. Server sign-out unconfirmed.";}
    }
    /// <summary>
    /// Also raised by the expiry timer; does nothing when no session is open.
    /// </summary>
    async void SignOut(object sender,EventArgs args)
    {
        if(token is null)return;
        Panel.IsEnabled=false;
        try{await EndSession();}finally{Panel.IsEnabled=true;}
    }
}
