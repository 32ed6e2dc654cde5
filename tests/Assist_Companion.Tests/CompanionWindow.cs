using System.Net;
using System.Text;
using System.Text.Json;
using Assist_Companion;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Assist_Companion.Tests;

/// <summary>
/// Starts the real MainForm on an STA thread under Application.Run, with settings in a fresh
/// XDG_CONFIG_HOME, and calls its HTTP API as the web app does.
/// </summary>
internal sealed class CompanionWindow : IDisposable
{
    /// <summary>
    /// Settings that tests save without a window go to a temporary folder too.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTemporarySettings() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());

    public const string Origin = "https://assist.synefen.net";
    public const string Url = "http://127.0.0.1:48173/";
    public const int ProjectId = 7;
    public const string ClientId = "tab-one";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// One STA thread runs one Application.Run loop for every test window: Mono's Windows Forms
    /// keeps state of the first UI thread, windows on a series of UI threads now and then never
    /// showed, and a loop per window now and then did not end when its window closed.
    /// </summary>
    private static readonly System.Windows.Forms.Control UiThread = StartUiThread();
    private long _sequence;

    /// <summary>
    /// The configure step runs on the loaded settings before the window reads them.
    /// </summary>
    public CompanionWindow(Action<CompanionSettings, string>? configure = null, string? configFolder = null)
    {
        ConfigFolder = configFolder ?? NewFolder();
        BasePath = Directory.CreateDirectory(Path.Combine(NewFolder(), "Project")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        if (configure is not null)
        {
            var settings = CompanionSettings.Load();
            configure(settings, BasePath);
            settings.Save();
        }

        var shown = new ManualResetEventSlim();
        UiThread.Invoke(new Action(() =>
        {
            Form = new MainForm();
            Form.Shown += (_, _) => shown.Set();
            Form.Show();
        }));
        Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "The window did not show.");
    }

    public MainForm Form { get; private set; } = null!;
    public string ConfigFolder { get; }
    public string BasePath { get; }
    public string? Token { get; set; }
    public string? ContextToken { get; private set; }
    public string SettingsPath => Path.Combine(ConfigFolder, "Assist Companion", "settings.json");

    /// <summary>
    /// The lines that the stand-ins of stubs/ wrote, once there are that many; they run as
    /// processes of their own, in any order.
    /// </summary>
    public string[] StubLog(int lines)
    {
        var path = Path.Combine(ConfigFolder, "assist-companion-stubs.log");
        WaitUntil(() => File.Exists(path) && File.ReadAllLines(path).Length >= lines, "The stand-ins were not started.");
        return File.ReadAllLines(path).OrderBy(line => line, StringComparer.Ordinal).ToArray();
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "assist-tests", Guid.NewGuid().ToString("N"))).FullName;

    public T OnUi<T>(Func<T> action) => (T)Form.Invoke(action);

    public void OnUi(Action action) => Form.Invoke(action);

    public T Control<T>(string name) where T : System.Windows.Forms.Control
        => (T)Form.Controls.Find(name, true).Single();

    public void Click(string buttonName) => OnUi(() => Control<Button>(buttonName).PerformClick());

    public string Text(string controlName) => OnUi(() => Control<System.Windows.Forms.Control>(controlName).Text);

    /// <summary>
    /// On the UI thread only, as inside OnUi or OpenDialog.
    /// </summary>
    public Button ButtonWithText(string text) => All(Form).OfType<Button>().Single(button => button.Text == text);

    /// <summary>
    /// Starts something that opens a modal dialog without waiting for it, and returns the dialog
    /// once it shows. A message box is a form of its own under Mono.
    /// </summary>
    public Form OpenDialog(Action open, string title)
    {
        Form.BeginInvoke(open);
        Form? dialog = null;
        WaitUntil(() => (dialog = OnUi(() => Application.OpenForms.Cast<Form>().LastOrDefault(form => form != Form && form.Visible && form.Text == title))) is not null, "The dialog " + title + " did not open.");
        return dialog!;
    }

    public void Press(Form dialog, string buttonText)
        => OnUi(() => All(dialog).OfType<Button>().First(button => button.Text.Replace("&", "") == buttonText).PerformClick());

    public static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control parent)
        => parent.Controls.Cast<System.Windows.Forms.Control>().SelectMany(child => All(child).Prepend(child));

    public async Task<(HttpStatusCode Status, JsonElement Body)> Send(string method, string path, object? body = null, bool context = true, string clientId = ClientId, string? origin = Origin)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), Url + path.TrimStart('/'));
        if (origin is not null) request.Headers.Add("Origin", origin);
        if (Token is not null) request.Headers.Add("X-Assist-Companion-Token", Token);
        request.Headers.Add("X-Assist-Client-Id", clientId);
        if (context && ContextToken is not null)
        {
            request.Headers.Add("X-Assist-Context-Token", ContextToken);
            request.Headers.Add("X-Assist-Project-Id", ProjectId.ToString());
        }

        if (body is not null || method != "GET")
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json");
        }

        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone());
    }

    /// <summary>
    /// Pairs through the window's own Allow button and collects the token.
    /// </summary>
    public async Task Pair()
    {
        var requestId = Guid.NewGuid().ToString("N");
        Assert.Equal(HttpStatusCode.OK, (await Send("POST", "api/pair/request", new { requestId })).Status);
        Click("_approvePairingButton");
        var (_, status) = await Send("GET", "api/pair/status?requestId=" + requestId);
        Token = status.GetProperty("token").GetString();
        Assert.NotNull(Token);
    }

    /// <summary>
    /// Pairs, takes control and sends a project context naming this computer.
    /// </summary>
    public async Task<JsonElement> Connect(params object[] items)
    {
        if (Token is null) await Pair();
        Assert.Equal(HttpStatusCode.OK, (await Send("POST", "api/control/take", context: false)).Status);
        var (status, body) = await SendContext(items);
        Assert.Equal(HttpStatusCode.OK, status);
        ContextToken = body.GetProperty("contextToken").GetString();
        return body;
    }

    public Task<(HttpStatusCode Status, JsonElement Body)> SendContext(object[] items, int projectId = ProjectId, string clientId = ClientId)
        => Send("POST", "api/project-context", new
        {
            projectId,
            projectName = "Demo",
            computerName = Environment.MachineName,
            clientInstanceId = clientId,
            contextSequence = ++_sequence,
            items,
        }, context: false, clientId: clientId);

    public static object Item(int id, string name, string path) => new { projectItemId = id, itemName = name, itemPath = path };

    public string WriteFile(string relativePath, string text = "text")
    {
        var path = Path.Combine(BasePath, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static void WaitUntil(Func<bool> condition, string because)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, because);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Closing the window disposes its server, so the next window can listen on the port.
    /// </summary>
    public void Dispose()
    {
        if (!Form.IsDisposed)
        {
            Form.Invoke(new Action(Form.Close));
        }
    }

    /// <summary>
    /// The loop is ended when the test host exits; Mono does not end a thread that waits inside it.
    /// </summary>
    private static System.Windows.Forms.Control StartUiThread()
    {
        System.Windows.Forms.Control? control = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new System.Windows.Forms.Control();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            control!.BeginInvoke(new Action(Application.ExitThread));
            thread.Join(TimeSpan.FromSeconds(10));
        };
        return control!;
    }
}
