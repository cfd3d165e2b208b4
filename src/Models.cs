/*
 * Plain mutable records with no behaviour of their own; other code fills and reads each property,
 * and unset properties keep their defaults of false, zero or null.
 */
using System;

namespace PBTikArenaLauncher
{
    /// <summary>
    /// A new instance reads as unreachable, with every service offline and zero players, until the
    /// fields are set.
    /// </summary>
    public sealed class ServerStatusInfo
    {
        public bool Reachable { get; set; }
        public bool AuthOnline { get; set; }
        public bool GameOnline { get; set; }
        public bool BattleOnline { get; set; }
        public int OnlinePlayers { get; set; }
        public string PatchVersion { get; set; }
        public string ClientArchiveUrl { get; set; }
        public string ClientArchiveSha256 { get; set; }
        /// <summary>
        /// A long holds archive sizes above the 2 GB limit of an int.
        /// </summary>
        public long ClientArchiveSize { get; set; }
        public bool RequireClientArchiveSha256 { get; set; }
        public bool SecurityBlocked { get; set; }
        public string ErrorMessage { get; set; }
    }

    public sealed class ManifestEntry
    {
        public string RelativePath { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string DownloadUrl { get; set; }
    }

    public sealed class LoginResult
    {
        public bool Success { get; set; }
        public string PlayerName { get; set; }
        public string RankName { get; set; }
        /// <summary>
        /// Balances are stored as given.
        /// </summary>
        public long Cash { get; set; }
        public long Gp { get; set; }
        public string Message { get; set; }
    }

    public sealed class ProgressInfo
    {
        /// <summary>
        /// The setter stores any int without clamping it to a range.
        /// </summary>
        public int Percent { get; set; }
        public string StatusText { get; set; }
        public string DetailText { get; set; }
        public double SpeedMBps { get; set; }
    }

    public sealed class PatchSummary
    {
        public string Version { get; set; }
        public int TotalFiles { get; set; }
        /// <summary>
        /// The setter does not check this value against TotalFiles.
        /// </summary>
        public int UpdatedFiles { get; set; }
        public string Message { get; set; }
    }
}
