/*
 * Runs an HttpListener on a free loopback port and answers each request with the status and body
 * that the test's function returns for the request path. The path, the X-Enrollment-Signature
 * header and the body of every request are recorded in Requests. Dispose closes the listener,
 * which ends the answering loop.
 */
using System.Net;
using System.Text;

namespace Ro3.Launcher.Tests;

/// <summary>A test's own answers for the enrollment and challenge servers, on 127.0.0.1.</summary>
internal sealed class TestEndpoint : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestEndpoint(Func<string, (int Status, string Body)> answer)
    {
        Port = ReleaseSite.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                using var body = new MemoryStream();
                // The body is read before answering, so Requests holds it even when the answer
                // fails.
                context.Request.InputStream.CopyTo(body);
                // The loop runs on a pool thread while the test reads Requests, so entries are
                // added under this lock.
                lock (Requests)
                {
                    Requests.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["X-Enrollment-Signature"], body.ToArray()));
                }
                var (status, reply) = answer(context.Request.Url.AbsolutePath);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
    }

    public int Port { get; }
    public List<(string Path, string? Signature, byte[] Body)> Requests { get; } = [];

    public void Dispose() => _listener.Close();
}
