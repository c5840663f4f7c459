// Stand-in for an Exchange server, which cannot be had here: it answers the EWS FindFolder request
// over HTTPS on this machine for the mailboxes given at start, each as address:password:Folder,Folder.
// Arguments: certificate.pem key.pem port[,port...] mailbox [mailbox...]
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;
using System.Xml;

var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
var mailboxes = args.Skip(3).Select(a => a.Split(':', 3)).ToDictionary(p => p[0], p => (Password: p[1], Folders: p[2].Split(',')), StringComparer.OrdinalIgnoreCase);
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var port in args[2].Split(','))
        k.ListenAnyIP(int.Parse(port), o => o.UseHttps(X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null)));
});
var app = builder.Build();
app.MapPost("/{ews:regex(^(?i)ews$)}/{asmx:regex(^(?i)exchange.asmx$)}", async (HttpContext context) =>
{
    string header = context.Request.Headers.Authorization.ToString();
    string[] login = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2) : new string[0];
    if (login.Length != 2 || !mailboxes.TryGetValue(login[0], out var mailbox) || mailbox.Password != login[1])
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
        return Results.StatusCode(401);
    }
    var request = new XmlDocument();
    request.LoadXml(await new StreamReader(context.Request.Body).ReadToEndAsync());
    var version = request.SelectSingleNode("//*[local-name()='RequestServerVersion']/@Version")?.Value;
    var parent = request.SelectSingleNode("//*[local-name()='FindFolder']//*[local-name()='DistinguishedFolderId']/@Id")?.Value;
    Console.WriteLine($"FindFolder {parent} for {login[0]} as {version} at {context.Request.Host}{context.Request.Path}");
    // Every request gets the mailbox's full folder list, whatever parent folder or
    // MaxEntriesReturned it names; an Exchange server lists only that folder's children and
    // honours the page size.
    var folders = string.Concat(mailbox.Folders.Select(f => $"<t:Folder><t:DisplayName>{SecurityElement.Escape(f)}</t:DisplayName></t:Folder>"));
    return Results.Content("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
        + "<m:FindFolderResponse xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">"
        + "<m:ResponseMessages><m:FindFolderResponseMessage ResponseClass=\"Success\"><m:ResponseCode>NoError</m:ResponseCode>"
        + $"<m:RootFolder TotalItemsInView=\"{mailbox.Folders.Length}\" IncludesLastItemInRange=\"true\"><t:Folders>{folders}</t:Folders></m:RootFolder>"
        + "</m:FindFolderResponseMessage></m:ResponseMessages></m:FindFolderResponse></s:Body></s:Envelope>", "text/xml; charset=utf-8");
});
app.Run();
