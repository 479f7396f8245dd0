// Stand-in for the R PROXY service, which cannot be had here, on loopback at the client's default address
// (GARLETO.Settings.json: "service": "http://127.0.0.1:8460/").
// The activation code is the service's licence key, so this stand-in makes no key, account or profile:
// every v1/ route (redeem, profile, connect) is refused with 401, and v1/reachability takes the report with 204.
// It also serves one update package: updates/windows.json names it, with the version given at the start and the
// package name and SHA-256 taken from the file, and build/<package> serves the file.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length != 2 || !File.Exists(args[0]) || !Version.TryParse(args[1], out _))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/service -- PACKAGE.zip VERSION");
    return 2;
}
string package = Path.GetFullPath(args[0]);
string packageName = Path.GetFileName(package);
string sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant();
string manifest = JsonSerializer.Serialize(new { version = args[1], packageName, sha256 });
const string Address = "http://127.0.0.1:8460/";

using var listener = new HttpListener();
listener.Prefixes.Add(Address);
listener.Start();
Console.WriteLine($"R PROXY service stand-in at {Address}; update {packageName}, version {args[1]}");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    string path = context.Request.Url!.AbsolutePath;
    HttpListenerResponse response = context.Response;
    try
    {
        if (path == "/v1/reachability")
            response.StatusCode = 204;
        else if (path.StartsWith("/v1/", StringComparison.Ordinal))
        {
            response.StatusCode = 401;
            response.Headers["X-RProxy-Activation"] = "1";
            Send(response, "application/json", Encoding.UTF8.GetBytes("{\"message\":\"Код не принят.\"}"));
        }
        else if (path == "/updates/windows.json")
            Send(response, "application/json", Encoding.UTF8.GetBytes(manifest));
        else if (path == "/build/" + packageName)
            Send(response, "application/zip", File.ReadAllBytes(package));
        else
            response.StatusCode = 404;
        Console.WriteLine($"{context.Request.HttpMethod} {path} -> {response.StatusCode}");
        response.Close();
    }
    catch (Exception error) when (error is HttpListenerException || error is ObjectDisposedException)
    {
        Console.WriteLine($"{context.Request.HttpMethod} {path} -> {error.Message}");
    }
}

static void Send(HttpListenerResponse response, string type, byte[] body)
{
    response.ContentType = type;
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
}
