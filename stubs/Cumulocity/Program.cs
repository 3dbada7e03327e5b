// Stand-in for the IoT platform (a Cumulocity-like REST API) and the agent backend,
// written for local runs and tests. Not the real product: it only keeps in memory what it is sent.
//
// Usage: Cumulocity <port> <tenant>/<user>:<password>
//   The second argument is the backend credentials (bootstrap.json's tenantid/userid:password).
using System.Runtime.InteropServices;

namespace Cumulocity;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
            return Usage();
        string creds = args[1];
        int colon = creds.IndexOf(':');
        int slash = colon < 0 ? -1 : creds.LastIndexOf('/', colon);
        if (colon < 0 || slash < 0)
            return Usage();
        string tenant = creds[..slash], user = creds[(slash + 1)..colon], password = creds[(colon + 1)..];

        using var server = new CumulocityServer(port, tenant, user, password);
        using var stop = new ManualResetEventSlim();
        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        server.Start();
        Console.WriteLine($"listening on {server.BaseUrl} (backend user {tenant}/{user})");
        Console.Out.Flush();
        stop.Wait();
        server.Stop();
        Console.WriteLine("stopped");
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: Cumulocity <port> <tenant>/<user>:<password>");
        return 2;
    }
}
