/*
 * The commands, events and options that player messages and the script bridge name; commands and
 * options are parsed from their names, case-insensitively.
 */
namespace Telvovo.Core.Player
{
    public enum MessageType
    {
        Internal,
        External
    }

    public enum RequestFormat
    {
        JSON
    }

    public enum PlayerCommand
    {
        Initialize,
        Terminate,
        PlayerEvent,
        DebugMessage,
        GetInstalledGames,
        GetInstalledGamesLocalOnly,
        GetGame,
        QueueGame,
        CheckSystem,
        InstallGame,
        PlayGame,
        PauseDownload,
        UninstallGame
    }

    public enum PlayerEvent
    {
        OnPlayerError,
        OnPlayerUpdateAvailable,
        OnDownloadProgress,
        OnDownloadComplete,
        OnPrecacheComplete,
        OnInstallComplete,
        OnGameStarted,
        OnGameEnded,
        OnGameUpdate,
        OnGameSessionViolation
    }

    /// <summary>
    /// Its number is what the native player's UninstallGame takes.
    /// </summary>
    public enum PlayerUninstallOptions
    {
        KeepSaves = 0,
        RemoveAll = 1
    }
}

namespace Telvovo.Core
{
    public enum SystemCheckType
    {
        ForInstall,
        ForPlay
    }

    /// <summary>
    /// Every check starts passed; SystemChecker clears the ones the machine fails.
    /// </summary>
    public class SystemCheckResults
    {
        public bool SystemCheckPassed { get; set; } = true;
        public bool RamPassed { get; set; } = true;
        public bool DiskSpacePassed { get; set; } = true;
    }
}

namespace Telvovo.Core.ClientGameService
{
    /// <summary>
    /// A queued game's state, numbered as the native player's EnumGameStatus.
    /// </summary>
    public enum GameStatus
    {
        NotQueued = 0,
        QueuedDownloading = 1,
        QueuedPaused = 2,
        FullyDownloaded = 3
    }
}

namespace Telvovo.Core.Downloads
{
    public delegate void FileDownloadEvent(object sender, FileDownloaderEventArgs args);

    public delegate void FileWriterEvent(object sender, FileWriterEventArgs args);
}

namespace Telvovo.Core.Downloads.CacheMap
{
    /// <summary>
    /// One byte a block in the cache map; a new map's zero bytes are NotCached.
    /// </summary>
    public enum CacheFlag : byte
    {
        NotCached = 0,
        Cached = 1
    }
}

namespace Telvovo.Core.Coms
{
    public delegate void CommChannelDelegate(object sender, CommMessage args);

    public interface ICommunicationsChannel
    {
        event CommChannelDelegate OnConnectionOpened;
        event CommChannelDelegate OnConnectionClosed;
        event CommChannelDelegate OnMessageReceived;
        event CommChannelDelegate OnMessageSent;
        event CommChannelDelegate OnError;
        event CommChannelDelegate OnTerminating;

        void Start(int port);
        void Stop();
        void SendMessage(CommMessage msg);
    }
}

namespace Telvovo.Core
{
    public delegate Player.TelvovoPlayer GetPartnerPlayer(string partnerID, string partnerHost, Partner.InitSource source);

    public delegate void PartnerInitializeDelegate(object sender, PartnerEventArgs args);
}
