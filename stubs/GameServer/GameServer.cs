// Stand-in for the game's web server (not rebuilt): users and game entries kept in memory.
// Run: dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:<port>
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

await GameServerApp.Create(args).RunAsync();

public static class GameServerApp
{
    // JSON bodies use the app's DTO field names (camelCase).
    public class User { public string UserId { get; set; } public string UserName { get; set; } }

    public class Header
    {
        public string UserId { get; set; }
        public string GameId { get; set; }
        public string GameName { get; set; }
        public string Image { get; set; }
        public int Like { get; set; }
        public int Published { get; set; }
        public string ThumbnailUrl { get; set; }
    }

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var users = new Dictionary<string, string>();
        var games = new Dictionary<string, Header>();
        var gate = new object();
        string newId() => Guid.NewGuid().ToString("N");

        app.MapPost("api/users", (User user) => {
            lock (gate)
            {
                bool create = string.IsNullOrEmpty(user.UserId);
                if (create) user.UserId = newId();
                users[user.UserId] = user.UserName;
                return Results.Json(user, statusCode: create ? 201 : 200);
            }
        });

        app.MapPost("api/games", (Header header) => {
            lock (gate)
            {
                bool create = string.IsNullOrEmpty(header.GameId);
                if (create) header.GameId = newId();
                if (!games.TryGetValue(header.GameId, out var entry))
                    games[header.GameId] = entry = new Header { GameId = header.GameId };
                // The like count and the published flag are kept; the rest is the sender's.
                entry.UserId = header.UserId;
                entry.GameName = header.GameName;
                entry.Image = header.Image;
                entry.ThumbnailUrl = header.ThumbnailUrl;
                return Results.Json(entry, statusCode: create ? 201 : 200);
            }
        });

        app.MapGet("api/games", () => {
            lock (gate) return Results.Json(new { games = games.Values.Where(g => g.Published == 1).ToArray() });
        });

        IResult change(Header header, Action<Header> act)
        {
            lock (gate)
            {
                if (header.GameId == null || !games.TryGetValue(header.GameId, out var entry)) return Results.NotFound();
                act(entry);
                return Results.Json(entry);
            }
        }
        app.MapPut("api/published", (Header h) => change(h, g => g.Published = h.Published));
        app.MapPut("api/finish", (Header h) => change(h, g => g.Published = 1));
        app.MapPut("api/like", (Header h) => change(h, g => g.Like++));
        return app;
    }
}
