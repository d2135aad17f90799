// Stand-in for NETOPIA's payment API (card processor): starts the sandbox.
namespace NetopiaSandbox;

internal static class Program
{
    private static void Main(string[] args) => SandboxApp.Create(args).Run();
}
