/*
 * Shows a modal progress window, runs a job's work delegate on the UI thread from inside that
 * window, and hands back the JobContext that the work filled in. The window starts the work once
 * it has loaded. It hooks its Pulse method to the context's Changed callback, so progress calls
 * repaint the window and let a Cancel click through. It copies the context's result lines into a
 * row list that only grows. When the work ends, by return, exception or cancellation, the window
 * switches to a finished state and then either closes itself or waits for the user.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sofa.Core.Localization;

namespace Sofa.Core.UI
{
    /// <summary>Runs a job under a modal progress window and returns its context when the window closes.</summary>
    public static class JobRunner
    {
        /// <summary>
        /// Runs <paramref name="work"/> on the UI thread (SolidWorks is called from its own thread), keeping the window
        /// alive at every progress call. Exceptions and cancellation end up in the context as result lines.
        /// With <paramref name="autoClose"/> (read/load jobs) the window closes by itself unless there were errors or
        /// warnings; otherwise it stays open with the result lines until the user closes it.
        /// </summary>
        public static JobContext Run(string title, Action<JobContext> work, bool autoClose = false, IntPtr owner = default)
        {
            // The context is created here so it outlives the window; ShowDialogOwned blocks until
            // the window closes, so the returned context already holds every result line the work
            // added.
            var ctx = new JobContext();
            new JobWindow(title, work, ctx, autoClose).ShowDialogOwned(owner);
            return ctx;
        }

        /// <summary>
        /// Display row for the list view. It raises no change notifications, which is enough
        /// because Refresh only appends rows and never edits one.
        /// </summary>
        private sealed class Row
        {
            public string Status { get; set; }
            public Brush Color { get; set; }
            public string Item { get; set; }
            public string Message { get; set; }
        }

        private sealed class JobWindow : SofaWindow
        {
            private readonly string _title;
            private readonly Action<JobContext> _work;
            private readonly JobContext _ctx;
            private readonly bool _autoClose;
            /// <summary>
            /// Throttle clock for Pulse; it starts at construction, so the first progress call
            /// after 80 ms can already repaint.
            /// </summary>
            private readonly Stopwatch _sinceRefresh = Stopwatch.StartNew();
            /// <summary>
            /// Mirror of the context's Lines: Refresh appends only the lines past its current
            /// count, so it relies on Lines growing by appending and never being reordered or
            /// shortened.
            /// </summary>
            private readonly ObservableCollection<Row> _rows = new ObservableCollection<Row>();
            private readonly TextBlock _step, _current, _counts;
            private readonly ProgressBar _bar;
            private readonly ListView _list;
            private readonly Button _button;
            /// <summary>
            /// _running is true only while the work delegate executes, and it decides what the
            /// button and the close box do; _cancelled records that the work ended with an
            /// OperationCanceledException.
            /// </summary>
            private bool _running, _cancelled;

            public JobWindow(string title, Action<JobContext> work, JobContext ctx, bool autoClose)
            {
                _title = title;
                _work = work;
                _ctx = ctx;
                _autoClose = autoClose;
                Title = title + " — SW+";
                Width = 760; Height = 500; MinWidth = 480; MinHeight = 300;
                ResizeMode = ResizeMode.CanResizeWithGrip;

                var head = new StackPanel { Margin = new Thickness(16, 14, 16, 8) };
                head.Children.Add(new TextBlock { Text = title, Style = (Style)Theme["Title"], TextTrimming = TextTrimming.CharacterEllipsis });
                head.Children.Add(_step = new TextBlock { Text = L.T("Common.Loading"), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                head.Children.Add(_current = new TextBlock { Foreground = (Brush)Theme["TextMuted"], TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 6) });
                // Stays indeterminate until the context reports a positive Total, see Refresh.
                head.Children.Add(_bar = new ProgressBar { Height = 12, IsIndeterminate = true });
                head.Children.Add(_counts = new TextBlock { Foreground = (Brush)Theme["TextMuted"], Margin = new Thickness(0, 6, 0, 0) });

                var view = new GridView();
                var status = new FrameworkElementFactory(typeof(TextBlock));
                status.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Status"));
                status.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Color"));
                status.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                view.Columns.Add(new GridViewColumn { Header = L.T("Common.Status"), Width = 90, CellTemplate = new DataTemplate { VisualTree = status } });
                view.Columns.Add(new GridViewColumn { Header = L.T("Job.Item"), Width = 260, DisplayMemberBinding = new System.Windows.Data.Binding("Item") });
                view.Columns.Add(new GridViewColumn { Header = L.T("Job.Message"), Width = 360, DisplayMemberBinding = new System.Windows.Data.Binding("Message") });
                _list = new ListView { View = view, ItemsSource = _rows, Margin = new Thickness(16, 0, 16, 0), BorderBrush = (Brush)Theme["Border"] };

                _button = new Button { Content = L.T("Common.Cancel"), Style = (Style)Theme["ToolButton"], MinWidth = 96, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 10, 16, 14) };
                // While the work runs, a click can only be handled during a Pulse frame; it
                // requests cancellation and disables the button so a second click does nothing.
                // After the run the same button closes the window.
                _button.Click += (s, e) =>
                {
                    if (!_running) { Close(); return; }
                    _ctx.Cancel();
                    _button.IsEnabled = false;
                    // Refresh leaves this text in place once cancellation is requested, so it
                    // stays visible until the run ends.
                    _current.Text = L.T("Job.Cancel");
                };

                // Head and button are docked before the list is added, so the list, as the last
                // child, fills the space left between them.
                var root = new DockPanel();
                DockPanel.SetDock(head, Dock.Top);
                DockPanel.SetDock(_button, Dock.Bottom);
                root.Children.Add(head);
                root.Children.Add(_button);
                root.Children.Add(_list);
                Content = root;

                // Queued at Background priority so the window paints once before the work takes
                // over the UI thread; the work then runs inside this dispatcher call.
                Loaded += (s, e) => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RunWork));
            }

            private void RunWork()
            {
                _running = true;
                // Progress reaches the window through this callback only during the run; the
                // finally block detaches it so later context changes don't touch a window that is
                // closing.
                _ctx.Changed = Pulse;
                // A cancellation exception becomes a warning line headed by the title and sets
                // _cancelled; any other exception becomes an error line, so no exception from the
                // work escapes Run.
                try { _work?.Invoke(_ctx); }
                catch (OperationCanceledException) { _cancelled = true; _ctx.Warn(_title, L.T("Job.Cancelled")); }
                catch (Exception ex) { _ctx.Error(_title, ex); }
                finally
                {
                    _ctx.Changed = null;
                    _running = false;
                }
                // The final Refresh picks up result lines added after the last throttled pulse,
                // including the cancellation or error line just written.
                Refresh();
                _bar.IsIndeterminate = false;
                _bar.Maximum = 1;
                _bar.Value = 1;
                _step.Text = L.T("Job.Done");
                _current.Text = "";
                _button.Content = L.T("Common.Close");
                _button.IsEnabled = true;
                _button.IsDefault = true;
                // && binds tighter than ||, so a cancelled run closes even though it left a
                // warning line; otherwise only a run with zero errors and zero warnings closes.
                // Example: autoClose with one warning and no cancellation keeps the window open
                // for the user to read.
                if (_autoClose && (_cancelled || _ctx.Count(ResultStatus.Error) == 0 && _ctx.Count(ResultStatus.Warning) == 0)) Close();
            }

            /// <summary>Shows the progress and lets the window take its input (cancel) now and then.</summary>
            private void Pulse()
            {
                // Skips calls within 80 ms of the last repaint, and calls from other threads,
                // since PushFrame and the controls need the UI thread.
                if (_sinceRefresh.ElapsedMilliseconds < 80 || !Dispatcher.CheckAccess()) return;
                Refresh();
                // A nested message loop that ends when the Background item below runs.
                // Higher-priority input and render messages queued before it are handled first,
                // and that is when a Cancel click or a close attempt gets through and re-enters
                // this window's handlers.
                var frame = new DispatcherFrame();
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                // Restarted after the frame, so time spent handling messages doesn't count toward
                // the next 80 ms.
                _sinceRefresh.Restart();
            }

            private void Refresh()
            {
                _step.Text = _ctx.StepName ?? "";
                // Once cancellation is requested, the cancel notice set by the click handler is
                // kept instead of showing the current item.
                if (!_ctx.CancelRequested) _current.Text = _ctx.Current ?? "";
                if (_ctx.Total > 0)
                {
                    _bar.IsIndeterminate = false;
                    _bar.Maximum = _ctx.Total;
                    // Done is clamped to Total. For example, Done 12 of Total 10 shows a full bar
                    // instead of setting Value past Maximum.
                    _bar.Value = Math.Min(_ctx.Done, _ctx.Total);
                }
                var lines = _ctx.Lines;
                for (int i = _rows.Count; i < lines.Count; i++)
                    _rows.Add(new Row { Status = JobLine.StatusText(lines[i].Status), Color = StatusBrush(lines[i].Status), Item = lines[i].Item, Message = lines[i].Message });
                // Keeps the newest line in view.
                if (_rows.Count > 0) _list.ScrollIntoView(_rows[_rows.Count - 1]);
                _counts.Text = string.Join("   ",
                    JobLine.StatusText(ResultStatus.Ok) + ": " + _ctx.Count(ResultStatus.Ok),
                    JobLine.StatusText(ResultStatus.Warning) + ": " + _ctx.Count(ResultStatus.Warning),
                    JobLine.StatusText(ResultStatus.Error) + ": " + _ctx.Count(ResultStatus.Error),
                    JobLine.StatusText(ResultStatus.Skipped) + ": " + _ctx.Count(ResultStatus.Skipped));
            }

            private static Brush StatusBrush(ResultStatus s)
            {
                switch (s)
                {
                    case ResultStatus.Ok: return (Brush)Theme["Success"];
                    case ResultStatus.Warning: return (Brush)Theme["Warning"];
                    case ResultStatus.Error: return (Brush)Theme["Danger"];
                    // Skipped and any other status fall back to the muted text brush.
                    default: return (Brush)Theme["TextMuted"];
                }
            }

            protected override void OnClosing(CancelEventArgs e)
            {
                // A close attempt during the run, such as the close box, is refused and turned
                // into a cancellation request. The window stays until the work returns; then
                // RunWork's auto-close or the Close button ends it.
                if (_running) { e.Cancel = true; _ctx.Cancel(); _button.IsEnabled = false; }
                base.OnClosing(e);
            }
        }
    }
}
