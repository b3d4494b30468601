// Stand-in for the VPN add-on's customer-local License Server, which cannot be had here. It
// answers POST /activate, /checkin and /deactivate as HttpVpnLicenceClient sends them, and always
// refuses: it holds no licences, so no artefact is entitled and no activation token is known.
// It never answers LICENSE_VALID, LICENSE_GRACE or LICENSE_DEACTIVATED and never issues a token.
//
// Usage: dotnet run --project stubs/LicenceServer -- <loopback address> <port>
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 2 || !IPAddress.TryParse(args[0], out var address) || !IPAddress.IsLoopback(address)
    || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: LicenceServer <loopback address> <port>");
    return 2;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://{args[0]}:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in listening on http://{args[0]}:{port}/ (refuses every licence call)");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    // An unknown artefact is not entitled; an unknown activation token has no binding.
    var state = request.HttpMethod != "POST" ? null : request.Url!.AbsolutePath switch
    {
        "/activate" => "VPN_NOT_ENTITLED",
        "/checkin" or "/deactivate" => "LICENSE_REVOKED",
        _ => null,
    };
    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        reader.ReadToEnd();
    Console.WriteLine($"{request.HttpMethod} {request.Url!.AbsolutePath} -> {state ?? "404"}");

    var response = context.Response;
    response.StatusCode = state == null ? 404 : 403;
    response.ContentType = "application/json";
    var body = Encoding.UTF8.GetBytes(state == null ? "{}" : JsonSerializer.Serialize(new { state }));
    response.OutputStream.Write(body);
    response.Close();
}
