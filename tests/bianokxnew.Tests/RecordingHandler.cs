using System.Net;

namespace bianokxnew.Tests;

/// <summary>
/// Answers each request with the reply of the first route whose key the request's path and query
/// contain, and keeps every request with its body for the test to check.
/// </summary>
internal sealed class RecordingHandler(params (string Route, string Json)[] routes) : HttpMessageHandler
{
    internal List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        var target = request.RequestUri!.PathAndQuery;
        foreach (var (route, json) in routes)
            if (target.Contains(route, StringComparison.Ordinal))
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{}") };
    }

    internal HttpClient Client() => new(this);
}
