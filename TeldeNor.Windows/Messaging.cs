/*
 * Declares a notice bundling caption, text and an async open action, and a holder for one
 * conversation window's controls and messages.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldeNor.Windows;

public partial class MainWindow
{
    sealed partial record MessageNotice(string Caption, string Text, Func<Task> Open, Func<bool>? IsCurrent = null);

    sealed class LiveConversation
    {
        public Window Window { get; set; } = null!;
        public StackPanel Bubbles { get; set; } = null!;
        public ScrollViewer Scroll { get; set; } = null!;
        public TextBlock Header { get; set; } = null!;
        /// <summary>
        /// Starts empty; being get-only, it can be filled but not replaced.
        /// </summary>
        public List<(string Text, bool Own)> Messages { get; } = new();
    }
}
