/*
 * Fetches a queue status, spaces polls by whether the last fetch answered, picks the one cluster
 * worth showing and formats it with localised patterns supplied by the caller. A failed fetch
 * returns null, which suits both Next(false) and an empty Format result.
 */
using System.Globalization;
using System.Text.Json;

namespace Ro3.Launcher.Platform.Queue;

public sealed record QueueCluster(string Name, int Position, int EtaSeconds, bool Full);

/// <summary>A queue status endpoint's answer: <c>{"clusters":[…]}</c>.</summary>
public sealed class QueueStatus
{
    public IReadOnlyList<QueueCluster> Clusters { get; init; } = [];
}

public static class QueueStatusFetcher
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Null on any failure; an empty cluster list is an answer.</summary>
    public static async Task<QueueStatus?> FetchAsync(string url)
    {
        try
        {
            var status = JsonSerializer.Deserialize<QueueStatus>(
                await Http.GetStringAsync(url).ConfigureAwait(false), Options);
            // A document whose "clusters" is null is rejected like a failure.
            return status is { Clusters: not null } ? status : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>Polls every 3 s while the endpoint answers; a miss doubles the wait, up to a minute.</summary>
public sealed class QueueStatusSchedule
{
    private static readonly TimeSpan Answered = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan Longest = TimeSpan.FromSeconds(60);
    private TimeSpan _retry = Answered;

    public TimeSpan Next(bool answered)
    {
        // Example from 3 s: successive misses give 6, 12, 24, 48 and then 60 s, where the cap
        // holds. Any answer resets the wait to 3 s.
        _retry = answered ? Answered : TimeSpan.FromTicks(Math.Min(_retry.Ticks * 2, Longest.Ticks));
        return _retry;
    }
}

public static class QueueStatusPresentation
{
    /// <summary>A full cluster, else the longest queue, else none.</summary>
    public static QueueCluster? Pick(QueueStatus? status)
        => status?.Clusters.FirstOrDefault(c => c.Full) ?? status?.Clusters.Where(c => c.Position > 0).MaxBy(c => c.Position);

    public static string Format(
        QueueCluster? cluster, bool multiple, string busy, string full, string busyNoWait, string minutes, string underMinute)
    {
        if (cluster is null)
        {
            return string.Empty;
        }
        // The cluster name is prefixed only when several clusters are shown.
        string prefix = multiple ? cluster.Name + ": " : string.Empty;
        if (cluster.Full)
        {
            return prefix + full;
        }
        // With no ETA, busyNoWait receives the position as {0}.
        if (cluster.EtaSeconds <= 0)
        {
            return prefix + string.Format(CultureInfo.InvariantCulture, busyNoWait, cluster.Position);
        }
        // Minutes are rounded up: 61 s gives 2, 120 s gives 2, 121 s gives 3.
        string wait = cluster.EtaSeconds < 60
            ? underMinute
            : string.Format(CultureInfo.InvariantCulture, minutes, (cluster.EtaSeconds + 59) / 60);
        // busy receives the position as {0} and the wait text as {1}.
        return prefix + string.Format(CultureInfo.InvariantCulture, busy, cluster.Position, wait);
    }
}
