using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TeldeNor.Core;
using Velopack;
using WF = System.Windows.Forms;
using DR = System.Drawing;

namespace TeldeNor.Windows;

// The window's state; the constructor in MainWindow.xaml.cs sets the timers and collections.
public partial class MainWindow
{
    const int JournalLimit = 200;
    const string UpdateApp = "JalmeTor.TeldeNor";
    const string UpdateFeed = "https://home.example/downloads/teldenor/windows/";
    const string ClipboardImageOwnerFormat = "TeldeNor.ClipboardImageOwner";

    readonly DispatcherTimer chatTimer, presenceTimer, homeTimer, indicatorClock, codeTimer, qualityTimer;
    readonly Dictionary<string, bool> deviceOnline;
    readonly List<(string Id, TextBlock Label)> recentPresence, catalogPresence;
    readonly Dictionary<Guid, (SessionExchange Exchange, SessionTransfer Record)> activeTransfers;
    readonly Queue<MessageNotice> messageNotifications;
    readonly ConditionalWeakTable<SessionExchange, LiveConversation> liveConversations;
    readonly AudioPlayback desktopAudio;
    readonly Uri endpoint;

    SenderIdentity drawnIdentity;
    string historyPath;
    SessionJournal journal;
    RelayHostState hostState;
    RelayAccess? policy;
    RelayHost? host;
    Viewer? viewer;
    TaskCompletionSource<Access>? approval;
    DeviceHistory history = null!;
    HomeAccount homeAccount = null!;
    DevicePasswordVault? desktopVault;
    SupportChat chat = null!;
    int hostGeneration;
    bool resumeAfterUnlock, requestedAudio, audioConsentOpen, allowExit, informedAboutTray, balloonOpensMessages;
    bool fullscreen, presenceLoading, profileWasLinked, updateReady;
    ContextMenu? sessionOptionsMenu;
    AudioSender? hostAudio;
    SessionExchange? consentedAudio, declinedAudio;
    Window? qrWindow, messageNotification, indicator, exchangeWindow;
    DR.Icon? trayImage;
    WF.ContextMenuStrip? trayMenu;
    WF.NotifyIcon? tray;
    CancellationTokenSource? updateWork;
    UpdateManager? updateManager;
    UpdateInfo? update;
    Popup? indicatorPopup;
    TextBlock? indicatorTime;
    SessionRecord? liveSession;
    string? activeGuest, lastReceivedFile, previewTarget;
    SessionJournalWindow? journalWindow;
    (SessionExchange Exchange, string Token)? clipboardImageOwner;
    long lastMove;
    WindowState previousWindowState;
    WindowStyle previousWindowStyle;
    ResizeMode previousResizeMode;
    Rect previousBounds;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    // Case-insensitive, treating «ё» as «е» and ignoring spaces and punctuation.
    static bool FuzzyContains(string text, string query)
    {
        static string Fold(string value) => new([.. value.ToLowerInvariant().Replace('ё', 'е').Where(char.IsLetterOrDigit)]);
        return Fold(text).Contains(Fold(query), StringComparison.Ordinal);
    }
}
