/*
 * Starts the online-account stand-in from stubs/DesktopApi on a free loopback port, with a data
 * folder of its own holding its accounts file and an empty updates folder.
 */
using Microsoft.AspNetCore.Builder;
using PelneVel.DesktopApi;

namespace PelneVel.Desktop.Tests;

public sealed class DesktopApiStubFixture : IAsyncLifetime
{
    private readonly string _data = Directory.CreateTempSubdirectory("pelnevel-api-").FullName;
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";
    public string UpdatesDirectory => Path.Combine(_data, "updates");

    public async Task InitializeAsync()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "accounts.json"), Path.Combine(_data, "accounts.json"));
        Directory.CreateDirectory(UpdatesDirectory);
        _app = DesktopApiStub.Create(["--urls=http://127.0.0.1:0", "--DataDirectory=" + _data, "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.Single() + "/desktop_api.php";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(_data, true);
    }
}
