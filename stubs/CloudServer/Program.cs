// Stand-in: runs the stand-in cloud server (CloudServer.cs) as a program of its own, on 127.0.0.1
// only. Usage: Selnerex.CloudServer [--port N] [--key KEY]; port 0 (the default) takes a free one.
// The address it prints is the project URL to point the client at; each mail it "sends" (to whom,
// its kind, the code and the link) is printed too, so a sign-in can be finished by hand.
using Selnerex.Stubs;

var port = 0;
var key = CloudState.DefaultKey;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
    else if (args[i] == "--key") key = args[i + 1];
}
await using var server = await CloudServer.StartAsync(port, new CloudState
{
    Key = key,
    Mailed = mail => Console.WriteLine($"mail to {mail.Email} ({mail.Type}): code {mail.Code}{(mail.Link is null ? "" : ", link " + mail.Link)}"),
});
Console.WriteLine(server.Url);
await server.WaitAsync();
