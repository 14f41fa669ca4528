using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Xunit;

// The engine stand-in keeps its state in statics: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One host session on a data folder of its own, driven by typed commands.</summary>
public sealed class Session : IDisposable
{
    public readonly string Data = Path.Combine(Path.GetTempPath(), "egm-test-" + Guid.NewGuid().ToString("N"));
    public Host Host;
    public string Screen;

    public Session(string baseUrl = null, string storage = null)
    {
        Host = Host.Start(Data, storage, baseUrl);
        Screen = Host.LastLog + Host.Show();
    }

    /// <summary>Runs the commands in order and returns the last output (log and screen).</summary>
    public string Run(params string[] commands)
    {
        foreach (var command in commands) Screen = Host.Run(command);
        return Screen;
    }

    public T Controller<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().Last();

    /// <summary>Rows of the session's database.</summary>
    public DataTable Query(string sql) => new SqliteDatabase("escape_game_maker_prod.db").ExecuteQuery(sql);

    /// <summary>The rows of a query as text: values joined by '|', rows by the separator.</summary>
    public string Rows(string sql, string separator = ",") => string.Join(separator, Query(sql).Rows.Select(r => string.Join("|", r.Values)));

    /// <summary>Title → Make (imports the samples) → a new game of that name, whose menu opens.</summary>
    public string MakeGame(string name) => Run("OnClickMakeButton", "OnClickCreateScene",
        "set GameCreateDialog/InputField " + name, "GameCreateDialog.OnClickOk");

    public void Dispose()
    {
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>The game server stand-in on a free loopback port.</summary>
public sealed class Server : IDisposable
{
    public readonly string Url;
    readonly WebApplication app;

    public Server()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}/";
        app = GameServerApp.Create(new[] { "--urls", Url });
        app.StartAsync().Wait();
    }

    public void Dispose() => app.StopAsync().Wait();
}
