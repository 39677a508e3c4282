namespace MiteTec.Agent.Core;

// The Microsoft web view runtime.
public static class WebViewInstaller {
    // Where the runtime's installer is downloaded from.
    public const string DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
}
