// Stand-in for CmlLib.Core's session and launch options (see MinecraftLauncher.cs).
namespace CmlLib.Core.Auth
{
    public sealed record MSession(string? Username, string? AccessToken, string? UUID);
}

namespace CmlLib.Core.ProcessBuilder
{
    public sealed class MLaunchOption
    {
        public CmlLib.Core.Auth.MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
    }
}
