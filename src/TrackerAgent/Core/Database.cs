using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using TrackerAgent.Models;

namespace TrackerAgent.Core;

/// <summary>The local SQLite history of this computer: window and session events, and the admin account.</summary>
public class Database
{
    private readonly string _connectionString;

    public Database(string path)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        ScreenshotDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "Screenshots");
        Execute("""
            CREATE TABLE IF NOT EXISTS window_events (id INTEGER PRIMARY KEY, ts INTEGER NOT NULL, process TEXT NOT NULL,
                title TEXT NOT NULL, is_browser INTEGER NOT NULL, url TEXT, domain TEXT);
            CREATE TABLE IF NOT EXISTS session_events (id INTEGER PRIMARY KEY, ts INTEGER NOT NULL, type INTEGER NOT NULL, detail TEXT);
            CREATE TABLE IF NOT EXISTS users (name TEXT PRIMARY KEY, hash TEXT NOT NULL);
            INSERT OR IGNORE INTO users VALUES ('admin', $hash);
            """, ("$hash", Hash("admin")));
    }

    /// <summary>Where the tracker saves its screenshots, beside the database file.</summary>
    public string ScreenshotDir { get; }

    // ------------------------------------------------------------------ window events

    public void AddWindowEvent(WindowEvent e) =>
        Execute("INSERT INTO window_events (ts, process, title, is_browser, url, domain) VALUES ($ts, $p, $t, $b, $u, $d)",
            ("$ts", e.Timestamp.Ticks), ("$p", e.ProcessName), ("$t", e.WindowTitle), ("$b", e.IsBrowser),
            ("$u", e.BrowserUrl), ("$d", e.BrowserDomain));

    /// <summary>One page (0-based) of the window events that match, newest first, and how many match in all.</summary>
    public (List<WindowEvent> items, int total) QueryWindowEvents(string search, bool browsersOnly, DateTime? day, int page, int pageSize)
    {
        var where = "($s = '' OR process LIKE $like OR title LIKE $like OR url LIKE $like OR domain LIKE $like)"
                    + (browsersOnly ? " AND is_browser = 1" : "")
                    + " AND ($from IS NULL OR ts >= $from) AND ($to IS NULL OR ts < $to)";
        return Query("window_events", where, page, pageSize, r => new WindowEvent
        {
            Timestamp = new DateTime(r.GetInt64(1)),
            ProcessName = r.GetString(2),
            WindowTitle = r.GetString(3),
            IsBrowser = r.GetBoolean(4),
            BrowserUrl = r.IsDBNull(5) ? null : r.GetString(5),
            BrowserDomain = r.IsDBNull(6) ? null : r.GetString(6),
        }, ("$s", search ?? ""), ("$like", $"%{search}%"), ("$from", day?.Date.Ticks), ("$to", day?.Date.AddDays(1).Ticks));
    }

    // ------------------------------------------------------------------ session events

    public void AddSessionEvent(SessionEventType type, string? detail) =>
        Execute("INSERT INTO session_events (ts, type, detail) VALUES ($ts, $type, $detail)",
            ("$ts", DateTime.Now.Ticks), ("$type", (int)type), ("$detail", detail));

    public (List<SessionEvent> items, int total) QuerySessionEvents(DateTime? from, DateTime? to, int page, int pageSize) =>
        Query("session_events", "($from IS NULL OR ts >= $from) AND ($to IS NULL OR ts <= $to)", page, pageSize, r => new SessionEvent
        {
            Timestamp = new DateTime(r.GetInt64(1)),
            Type = (SessionEventType)r.GetInt32(2),
            Detail = r.IsDBNull(3) ? null : r.GetString(3),
        }, ("$from", from?.Ticks), ("$to", to?.Ticks));

    // ------------------------------------------------------------------ admin account and data

    public bool ValidateUser(string user, string password) =>
        Scalar("SELECT COUNT(*) FROM users WHERE name = $u AND hash = $h", ("$u", user), ("$h", Hash(password))) > 0;

    public bool ChangePassword(string user, string password) =>
        Execute("UPDATE users SET hash = $h WHERE name = $u", ("$u", user), ("$h", Hash(password))) > 0;

    /// <summary>Removes every window and session event and the saved screenshots; the admin account stays.</summary>
    public void EraseAllData()
    {
        Execute("DELETE FROM window_events; DELETE FROM session_events;");
        if (Directory.Exists(ScreenshotDir)) Directory.Delete(ScreenshotDir, true);
    }

    // ------------------------------------------------------------------ helpers

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private (List<T> items, int total) Query<T>(string table, string where, int page, int pageSize,
        Func<SqliteDataReader, T> read, params (string name, object? value)[] args)
    {
        var total = (int)Scalar($"SELECT COUNT(*) FROM {table} WHERE {where}", args);
        using var connection = Open();
        using var command = Command(connection,
            $"SELECT * FROM {table} WHERE {where} ORDER BY ts DESC, id DESC LIMIT $limit OFFSET $offset",
            [.. args, ("$limit", pageSize), ("$offset", page * pageSize)]);
        using var reader = command.ExecuteReader();
        var items = new List<T>();
        while (reader.Read()) items.Add(read(reader));
        return (items, total);
    }

    private int Execute(string sql, params (string name, object? value)[] args)
    {
        using var connection = Open();
        using var command = Command(connection, sql, args);
        return command.ExecuteNonQuery();
    }

    private long Scalar(string sql, params (string name, object? value)[] args)
    {
        using var connection = Open();
        using var command = Command(connection, sql, args);
        return (long)command.ExecuteScalar()!;
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, (string name, object? value)[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
