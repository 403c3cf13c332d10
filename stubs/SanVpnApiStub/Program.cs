// Stand-in for the SanVPN API, the product's server, which can't be had here. Not part of the client.
namespace SanVPN.Stubs;

internal static class Program
{
    private static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8780/";
        using var stub = new ApiStub(prefix, AppContext.BaseDirectory);
        Console.WriteLine($"SanVPN API stand-in: {prefix}, releases: {stub.Releases}");
        Thread.Sleep(Timeout.Infinite);
    }
}
