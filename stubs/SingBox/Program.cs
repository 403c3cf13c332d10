// Stand-in for the sing-box core, a program that can't be had here: it checks the config that it is given,
// prints where it would listen and connect, and runs until it is ended. It moves no traffic.
using Newtonsoft.Json.Linq;

namespace SanVPN.Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 3 || args[0] != "run" || args[1] != "-c")
        {
            Console.Error.WriteLine("FATAL usage: sing-box run -c FILE");
            return 2;
        }
        return Run(args[2]);
    }

    private static int Run(string file)
    {
        JObject config;
        try
        {
            config = JObject.Parse(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"FATAL decode config at {file}: {ex.Message}");
            return 1;
        }

        var inbound = config["inbounds"]?.FirstOrDefault();
        var outbound = config["outbounds"]?.FirstOrDefault();
        if (inbound is null || outbound is null)
        {
            Console.Error.WriteLine($"FATAL decode config at {file}: missing {(inbound is null ? "inbound" : "outbound")}");
            return 1;
        }

        Console.WriteLine($"INFO inbound/{inbound["type"]}[{inbound["tag"]}]: tcp server started at {inbound["listen"]}:{inbound["listen_port"]}");
        Console.WriteLine($"INFO outbound/{outbound["type"]}[{outbound["tag"]}]: server {outbound["server"]}:{outbound["server_port"]}");
        Console.WriteLine("INFO sing-box started");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
