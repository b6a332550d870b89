using Microsoft.Win32;
using NAudio.Wave;
using TeldeNor.Core;
using QRCoder;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Velopack;
using Velopack.Sources;
using WinForms = System.Windows.Forms;

namespace TeldeNor.Windows;

public partial class MainWindow
{
    private void QualityTimerTick(object c, EventArgs e)
    {
        qualityTimer.Stop();
        ApplyVideoOptions();
    }

    private void WindowLoaded(object c, RoutedEventArgs e)
    {
        StartHost();
        OfferPinSetup();
    }

    private void CodeTimerTick(object c, EventArgs e) => UpdateCode();
    private void WindowDeactivated(object c, EventArgs e) => viewer?.Release();

    private void WindowClosed(object c, EventArgs e)
    {
        SystemEvents.SessionSwitch -= SessionChanged;
        codeTimer.Stop();
        qualityTimer.Stop();
        presenceTimer.Stop();
        homeTimer.Stop();
        homeAccount.Dispose();
        StopChatAndTray();
        updateWork?.Cancel();
        viewer?.Dispose();
        StopHost();
    }

    private sealed record SessionRecord(
        DateTimeOffset Started,
        DateTimeOffset? Ended,
        Access Permission,
        string Code,
        AccessPath Method,
        string Guest);

    private sealed record SessionJournal(
        List<SessionRecord> Sessions,
        List<SessionTransfer> Transfers,
        double? Left,
        double? Top);
}
