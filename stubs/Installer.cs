// Stand-in for the real Obvarel installer: it installs nothing and only gives the installer's
// outcome, exiting with the code in OBVAREL_INSTALLER_EXIT (0 when unset).
internal static class Installer {
    private static int Main() {
        int code;
        int.TryParse(System.Environment.GetEnvironmentVariable("OBVAREL_INSTALLER_EXIT"), out code);
        return code;
    }
}
