/// <summary>
/// Creates a host from the two directories and protocol, then returns its Run result.
/// </summary>
public static class ArkTunNativeHost {
    public static int Run(string workDir, string codeDir, int protocol) {
        ArkTunHostImplementation.Host host =
            new ArkTunHostImplementation.Host(workDir, codeDir, protocol);
        return host.Run();
    }
}
