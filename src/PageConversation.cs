/*
 * Shows one chat conversation as a WPF page. Lines that the server connection prints are batched
 * in m_incoming and flushed about 50 ms later, or at once after a sent command. Each flushed line
 * gets a numeric id, is stored in m_lines and is rendered as a Paragraph in a RichTextBox, trimmed
 * to the backlog limit. The view can be unloaded, recycled and rebuilt while the page lives on.
 * Load and unload hooks re-attach handlers, rebuild every paragraph from m_lines, restore the
 * scroll position and mark a soft delimiter at the last line seen. Backlog read from disk is
 * prepended and ends in a hard delimiter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Documents.Serialization;

using System.Windows.Media;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Media.TextFormatting;
using System.Windows.Navigation;
using System.Linq;
using System.Windows.Media.Media3D;

namespace monochrome {
    /// <summary>
    /// Base conversation page. The virtual element getters, OnInput and the view hooks let derived
    /// pages add a topic box, a user list and command handling on top of this output and input
    /// logic.
    /// </summary>
    public class PageConversation : IPage, IMessageWindow {
        //==================================================================
        // internal types
        //==================================================================
        struct Line {
            /// <summary>
            /// One rendered line: its parsed content and the id that the delimiter logic compares
            /// against.
            /// </summary>
            public TextLine content;
            /// <summary>
            /// Taken from lineIDIncrement by pre-increment, so ids start at 1 and 0 never names a
            /// real line.
            /// </summary>
            public ulong id;
        }
        //==================================================================
        // internal data
        //==================================================================
        protected ServerConnection m_connection;
        /// <summary>
        /// Weak, so the page does not keep the window alive; mainWindow may therefore be null, and
        /// every use goes through ?. or a null check.
        /// </summary>
        WeakReference<MainWindow> m_mainWindow;
        protected string m_context;
        //==================================================================
        // external access
        //==================================================================
        public MainWindow mainWindow { get { return Getters.Get(m_mainWindow); } }
        /// <summary>
        /// Hands out the same weak reference, so other objects can point at the window without
        /// owning it.
        /// </summary>
        public WeakReference<MainWindow> mainWindowRef { get { return m_mainWindow; } }
        public string Context { get { return m_context; } }
        public ServerConnection Connection { get { return m_connection; } }
        //==================================================================
        // auto completion
        //==================================================================
        AutoCompleteHandler? m_AC = null;
        //==================================================================
        // rendering resources
        //==================================================================
        int m_backLogLines;
        //==================================================================
        // message packet identification scheme
        //==================================================================
        LinkedList<Line> m_lines = new LinkedList<Line>();
        /// <summary>
        /// Last id given out by importLine; it only grows, including for backlog lines inserted
        /// before newer ones.
        /// </summary>
        ulong lineIDIncrement = 0;
        /// <summary>
        /// Id of the last line present when the view was unloaded, used to draw the "new since you
        /// left" border; 0 means none.
        /// </summary>
        ulong delimitSoft = 0;
        /// <summary>
        /// Id of the last line read from the disk backlog, drawn with a stronger border so old log
        /// text is set apart from live text.
        /// </summary>
        ulong delimitHard = 0;
        /// <summary>
        /// Pending batch of printed lines; null when no flush is scheduled, which lets
        /// PrintOutputV2 tell whether it has to start one.
        /// </summary>
        LinkedList<TextLine>? m_incoming = null;
        //==================================================================
        // rendering state
        //==================================================================
        Nullable<ColorDesc> m_colorText = null;
        /// <summary>
        /// Each colour is null when the preference had alpha 0, so resolveColor falls back to
        /// system or blended colours.
        /// </summary>
        Nullable<ColorDesc> m_colorBackground = null;
        Nullable<ColorDesc> m_colorHighlight = null;
        Nullable<ColorDesc> m_colorUserJoin = null;
        Nullable<ColorDesc> m_colorUserPart = null;
        /// <summary>
        /// When set, user names get a colour derived from style.TypeParam instead of the highlight
        /// colour.
        /// </summary>
        bool m_useNickColors;
        /// <summary>
        /// Collapses several TriggerScrollToEnd calls in one frame into a single scroll.
        /// </summary>
        bool m_scrollPending;
        /// <summary>
        /// Set on preview mouse-down, so mouse-up knows whether it ends a left click.
        /// </summary>
        bool m_leftClick;
        /// <summary>
        /// True while the view sits at the bottom; resizes and view restores then keep it pinned
        /// there.
        /// </summary>
        bool m_stickToBottom = true;
        /// <summary>
        /// Whether soft delimiters are drawn; the hard delimiter is drawn regardless.
        /// </summary>
        bool m_drawTheLine;
        /// <summary>
        /// Last scroll offset seen while in sync, restored when the view is rebuilt away from the
        /// bottom.
        /// </summary>
        double m_scrollVerticalOffset;
        //==================================================================
        // message input history
        //==================================================================
        IRCUtils.LineHistory m_inputHistory = new IRCUtils.LineHistory();
        //==================================================================
        // layout data
        //==================================================================
        static Nullable<GridLength> g_inputHeight = null;
        //==================================================================
        // constructor
        //==================================================================
        public PageConversation(WeakReference<MainWindow> argMainWindow) {
            // Notify is reached through the type, so the subscription keeps this page reachable
            // until PageClosing removes it.
            m_mainWindow = argMainWindow;    
            PreferencesManager.Notify += ApplyPreferences;
        }
        //==================================================================
        // IPage support
        //==================================================================
        public virtual void PageClosing() {
            // Unsubscribes first so that a closed page no longer gets preference updates, then
            // tells the connection, if any, that this context's window is gone.
            PreferencesManager.Notify -= ApplyPreferences;
            if (m_context != null) {
                m_connection?.WindowClosed(m_context, this);
            }
        }
        /// <summary>
        /// The base page handles no commands; returning false makes Enter keep the text and skip
        /// history, clearing and flushing.
        /// </summary>
        public virtual bool OnInput(string arg) {
            return false;
        }
        //==================================================================
        // ui stuff
        //==================================================================
        protected UserControl? CurrentView;
        /// <summary>
        /// Non-null only while the current view is the default PageConversationContent; derived
        /// pages that supply another view override the element getters instead.
        /// </summary>
        PageConversationContent? ConversationView {
            get { return CurrentView as PageConversationContent; }
        }
        /// <summary>
        /// Each getter returns null when no view is prepared, so every caller has to handle a
        /// missing element.
        /// </summary>
        protected virtual RichTextBox? ElemContent { get { return ConversationView?.IRCContent; } }
        /// <summary>
        /// Found afresh on each call from the content box, so it follows a rebuilt view.
        /// </summary>
        protected ScrollViewer? ElemContentScroll { get { return Platform.FindScrollViewer(ElemContent); } }
        protected virtual TextBox? ElemInput { get { return ConversationView?.Input; } }
        /// <summary>
        /// No user list or topic box in the base page; overrides supply them, and ApplyPreferences
        /// skips null controls.
        /// </summary>
        protected virtual ListBox? ElemUserList { get { return null; } }
        protected virtual TextBox? ElemTopic { get { return null; } }
        /// <summary>
        /// The grid row whose height is shared between pages through g_inputHeight.
        /// </summary>
        protected virtual RowDefinition? ElemInputRow { get { return ConversationView?.InputBoxRow; } }
        //==================================================================
        // preferences
        //==================================================================
        static void GrabColor(ref Nullable<ColorDesc> member, ColorDesc opt) {
            // A fully transparent preference means "not set" and stores null, so for example an
            // alpha 0 highlight falls back to the accent colour.
            member = (opt.Alpha > 0.0)? opt : (Nullable<ColorDesc>)null;
        }
        /// <summary>
        /// Called on every preference change and again on each view load, so it must be able to run
        /// repeatedly on the same controls.
        /// </summary>
        protected virtual void ApplyPreferences(PreferencesData p) {
            var font = p.fontDesc;
            font.apply(ElemInput);
            font.apply(ElemContent);
            font.apply(ElemTopic);
            var listFont = p.listFontDesc;
            listFont.apply(ElemUserList);

            // The limit is enforced at once only when it changes; after that, new lines are
            // trimmed by flushIncoming.
            if (p.lineCountLimit != m_backLogLines) {
                m_backLogLines = p.lineCountLimit;
                EnforceLimit();
            }

            m_useNickColors = p.useNickColors;
            // Colours are captured before RecolorBacklog, which rebuilds every paragraph with the
            // new brushes.
            GrabColor(ref m_colorText, p.colorText);
            GrabColor(ref m_colorBackground, p.colorBackground);
            GrabColor(ref m_colorHighlight, p.colorHighlight);
            GrabColor(ref m_colorUserJoin, p.colorUserJoin);
            GrabColor(ref m_colorUserPart, p.colorUserPart);

            var foreground = p.Foreground;
            var background = p.Background;
            // Null entries come from a missing view or from the base page's missing topic and user
            // list, and are skipped.
            Control?[] controls = { ElemTopic, ElemUserList, ElemInput, ElemContent };
            foreach (var control in controls) {
                if (control == null) continue;
                control.Foreground = foreground;
                control.Background = background;
            }

            // The delimiter flag is stored, but existing paragraph borders are only redrawn when
            // showCurrentLines runs again.
            m_drawTheLine = p.drawTheLine;
            RecolorBacklog();
        }
        /// <summary>
        /// Overload used on view load, reading whatever preferences are current.
        /// </summary>
        protected void ApplyPreferences() {
            ApplyPreferences(PreferencesManager.Current);
        }
        //==================================================================
        // auto completion setup
        //==================================================================
        protected void SetupAutoComplete() {
            // Needs both an input box and a connection; before SetupContext, or without a view,
            // m_AC stays null and Tab does nothing.
            if (ElemInput != null && m_connection != null) {
                m_AC = new AutoCompleteHandler(m_connection.AutoComplete(m_context),
                    new ACTextBoxImpl { m_textBox = ElemInput, m_topicBox = ElemTopic });
            }
        }
        //==================================================================
        // input box history logic
        //==================================================================
        bool inputHistoryDelta(int d) {
            // Moves through the sent-line history; d below 0 goes to older entries, otherwise to
            // newer ones.
            if (ElemInput == null) return false;
            // A null entry means the history end was reached; the input stays unchanged and false
            // leaves the key unhandled.
            string? line = (d < 0)? m_inputHistory.Previous() : m_inputHistory.Next();
            if (line == null) return false;
            ElemInput.Text = line;
            return true;
        }
        //==================================================================
        // scroll the output view by page
        //==================================================================
        void PageScroll(int direction)
        {
            // Scrolls one viewport in the given sign's direction, doing nothing without a view.
            var content = ElemContent; if (content == null) return;
            var view = Platform.FindScrollViewer(content); if (view == null) return;

            if (direction < 0)
                view.PageUp();
            else
                view.PageDown();
        }
        //==================================================================
        // PreviewKeyDown (input box)
        //==================================================================
        public void Input_PreviewKeyDown(object sender, KeyEventArgs e) {
            
            // The checks below are not exclusive; a Page key falls through them without matching
            // any other case.
            TextBox? textBox = this.ElemInput; if (textBox == null) return;

            //
            // Page keys: scroll output or navigate windows
            //

            if (e.Key == Key.PageDown || e.Key == Key.PageUp) {
                // Page keys are always consumed, so the single-line input box never sees them.
                e.Handled = true;
                // PageDown gives +1 and PageUp −1, the sign PageScroll and the window commands
                // use.
                int direction = (e.Key == Key.PageDown)? 1 : -1;
                // Ctrl+Page moves between windows, Ctrl+Shift+Page reorders tabs, and the plain
                // key scrolls the output.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                    // navigate windows
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
                        // move tabs in corresponding direction
                        if (direction < 0)
                            MainWindow.cmdWinUp.Execute(sender, textBox);
                        else
                            MainWindow.cmdWinDown.Execute(sender, textBox);
                    } else {
                        // follow window navigation
                        if (direction < 0)
                            MainWindow.cmdWinPrevious.Execute(sender, textBox);
                        else
                            MainWindow.cmdWinNext.Execute(sender, textBox);
                    }
                }
                else {
                    // scroll message list
                    PageScroll(direction);
                }
            }

            //
            // Input appears empty, use up/down keys to access history entries
            //
            if (textBox.LineCount < 2) {
                // History is reached only while the input has fewer than two lines, so in
                // multi-line text the arrows still move the caret; at a history end the key is
                // passed on.
                switch (e.Key) {
                    case Key.Up: e.Handled = inputHistoryDelta(-1); break;
                    case Key.Down: e.Handled = inputHistoryDelta(+1); break;
                }                
            }

            //
            // Send (without ctrl key pressed)
            //
            if (e.Key == Key.Return) {
                // Ctrl+Enter inserts a CRLF at the caret and moves the caret past both characters,
                // so the input can hold several lines.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                    // add a newline
                    int caret = textBox.CaretIndex;
                    // Both characters are counted in the caret step: caret 5 becomes 7.
                    string crlf = "\r\n";
                    textBox.Text = textBox.Text.Insert(caret, crlf);
                    textBox.CaretIndex = caret + crlf.Length;
                } else {
                    // When the output is scrolled up, the first Enter only jumps to the end and
                    // sends nothing; read-only mode blocks sending altogether.
                    if (!ScrollToEndCheck() && !ReadOnlyMode) {
                        var cmd = textBox.Text;
                        // History, clearing and the flush happen only when a derived page accepted
                        // the text.
                        if (OnInput(cmd)) {
                            m_inputHistory.Add(cmd);
                            textBox.Clear();
                            // A command that switched pages saved its own text for restoring.
                            m_restoreInput = null;
                            // Sending counts as user activity in the main window.
                            mainWindow?.OnOwnActivity(); // clear all flashing state
                            // Flushes now instead of waiting for the 50 ms timer, so the output of
                            // the command appears straight away.
                            flushIncoming(); // new output is available now
                        }
                    }
                } // if-else ctrl
                // Enter is consumed in every branch, so the text box never adds its own newline.
                e.Handled = true;
            } // if return

            //
            // Tab completion
            //

            if (e.Key == Key.Tab &&
                !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)) {
                // Ctrl+Tab is left alone, so that tab navigation keeps working.
                PerformAutoComplete();
                e.Handled = true;
            }
        }
        //==================================================================
        // KeyDown (input box)
        // no point in using this, see PreviewKeyDown
        //==================================================================
        public void Input_KeyDown(object sender, KeyEventArgs e) {}
        //==================================================================
        // perform auto-complete
        //==================================================================
        void PerformAutoComplete() {
            // Passes the Shift state to the handler; without a connection m_AC is null and nothing
            // happens.
            m_AC?.OnTriggerAutoComplete(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
        }
        //==================================================================
        // make the tab the current tab
        //==================================================================
        public void SwitchTo() {
            // Does nothing once the main window has been collected.
            mainWindow?.SwitchToPage(this);
        }
        //==================================================================
        // set default focus after opening tab
        //==================================================================
        public void SetDefaultFocus() {
            // Also used after a plain click in the output, to send focus back to typing.
            ElemInput?.Focus(); // input box
        }
        //==================================================================
        // TextStyle --> color
        //==================================================================
        System.Windows.Media.Brush? resolveColor(TextStyle style) {
            // Maps a text style to a brush; null means the run keeps the inherited foreground.
            switch (style.Type) {
                // User names take a colour from style.TypeParam when nick colours are on,
                // otherwise the highlight colour or the system accent.
                case TextStyleType.UserName: {
                    // The level is 0.7 on a dark background and 0.3 on a light one, and
                    // highlighted names use 0.8 instead of 0.6 as the second argument.
                    if (m_useNickColors) {
                        bool background_is_dark = this.BackColor.IsDark;
                        double level = background_is_dark? 0.7 : 0.3;
                        return ColorDesc.FromRGB(ColorUtils.RandomColorRGB(style.TypeParam,
                            style.Highlight? 0.8 : 0.6, level)).MediaBrush;
                    } else {
                        // fallback to highlight color
                        return m_colorHighlight?.MediaBrush ?? SystemColors.AccentColorBrush;
                    }
                }
                // Custom colours always get a fresh brush from the style's own colour.
                case TextStyleType.CustomColor:
                    return new SolidColorBrush(style.CustomColor.MediaColor);
                // Hyperlink shares the default branch; UpdateParagraph only reaches it when
                // building a link failed, and then the link shows as plain text colour.
                default: case TextStyleType.Hyperlink: {
                    return m_colorText?.MediaBrush;
                }
                // Highlighted plain text uses the highlight preference, or else the accent mixed
                // with the foreground at 0.4.
                case TextStyleType.Plain: {
                    if (style.Highlight) {
                        return m_colorHighlight?.MediaBrush ?? ColorDesc.Blend(
                            ColorDesc.FromMediaColor(SystemColors.AccentColor), this.ForeColor, 0.4).MediaBrush;
                    }
                    return m_colorText?.MediaBrush;
                }
                // Non-highlighted gray uses the system brush as is; highlighted gray is mixed with
                // the foreground.
                case TextStyleType.Gray: {
                    if (!style.Highlight)
                        return SystemColors.GrayTextBrush;
                    return ColorDesc.Blend(
                        ColorDesc.FromMediaColor(SystemColors.GrayTextColor), this.ForeColor, 0.4).MediaBrush;
                }
                // Join and part lines use their own preferences, or else a mix of background and
                // foreground at 0.6, or 0.8 when highlighted.
                case TextStyleType.UserJoin: {
                    return m_colorUserJoin?.MediaBrush ??
                        ColorDesc.Blend(this.BackColor, this.ForeColor, style.Highlight? 0.8 : 0.6).MediaBrush;
                }
                case TextStyleType.UserPart: {
                    return m_colorUserPart?.MediaBrush ??
                        ColorDesc.Blend(this.BackColor, this.ForeColor, style.Highlight? 0.8 : 0.6).MediaBrush;
                }
            } // switch
        }
        /// <summary>
        /// The preference colour wins over the UI default, in the same way as BackColor below.
        /// </summary>
        ColorDesc ForeColor {
            get { return m_colorText ?? UIColors.ForeColor; }
        }
        ColorDesc BackColor {
            get { return m_colorBackground ?? UIColors.BackColor; }
        }
        /// <summary>
        /// Link colour is the foreground mixed with pure blue at weight 0.6, recomputed on each
        /// call so it follows colour changes.
        /// </summary>
        ColorDesc LinkColor {
            get {
                return ColorDesc.Blend(this.ForeColor, ColorDesc.FromMediaColor(System.Windows.Media.Colors.Blue), 0.6);
            }
        }
        //==================================================================
        // hyperlink context menu
        //==================================================================
        ContextMenu LinkMenu(string link) {
            // A menu is built per link, and each handler captures that link's original text.
            var menu = new ContextMenu();
            {
                var m = new MenuItem { Header = "Open" };
                // "Open" passes the text without the https prefix that UpdateParagraph may add.
                m.Click += ((object sender, RoutedEventArgs e) => { Shell.OpenLink(link); });
                menu.Items.Add(m);
            }
            {
                var m = new MenuItem { Header = "Copy" };
                m.Click += ((object sender, RoutedEventArgs e) => {
                    // Clipboard.SetText can throw when another process holds the clipboard; the
                    // failure is dropped, so Copy then does nothing.
                    try { Clipboard.SetText(link); } catch { }
                });
                menu.Items.Add(m);                
            }
            return menu;
        }
        //==================================================================
        // update / create paragraph for line
        //==================================================================
        void UpdateParagraph(Paragraph p)
        {
            // The TextLine is kept in Tag, so this method can rebuild a paragraph later, for
            // instance from RecolorBacklog; untagged blocks are skipped.
            TextLine? line = p.Tag as TextLine; if (line == null) return;

            // Clears first, so repeated calls replace the inlines rather than adding to them.
            p.Inlines.Clear();
            foreach (TextLineElem elem in line.Elements) {
                var run = new Run(elem.Text);

                // Hyperlink elements get their own colour, underline and menu and skip the style
                // handling below.
                if (elem.Style.Type == TextStyleType.Hyperlink) {
                    try {
                        string? link = elem.Text;
                        // Text without a scheme separator gets an https scheme, so a bare host
                        // name still forms an absolute Uri.
                        if (!link.Contains("://")) link = "https://" + link;
                        // If the Uri cannot be built, the exception is caught below and the
                        // element drops to the plain-run styling.
                        var hyperlink = new Hyperlink(run) { NavigateUri = new Uri(link) };
                        hyperlink.Foreground = LinkColor.MediaBrush;
                        hyperlink.TextDecorations = TextDecorations.Underline;
                        hyperlink.ContextMenu = LinkMenu(elem.Text);
                        hyperlink.RequestNavigate += (object s, RequestNavigateEventArgs e) => {
                            Shell.OpenLink(e.Uri.AbsoluteUri);
                            e.Handled = true;
                        };
                        p.Inlines.Add(hyperlink);
                        // Skips the plain styling, which would otherwise override the link colour.
                        continue;
                    } catch {}
                }

                // The brush, underline, italic and bold flags are applied independently, so one
                // run can have any mix of them.
                var brush = resolveColor(elem.Style);
                if (brush != null)
                    run.Foreground = brush;
                if (elem.Style.Underline)
                    run.TextDecorations = TextDecorations.Underline;
                if (elem.Style.Italic)
                    run.FontStyle = FontStyles.Italic;
                if (elem.Style.Bold)
                    run.FontWeight = FontWeights.Bold;
                p.Inlines.Add(run);
            }
        }
        //==================================================================
        // output one line of text
        //==================================================================
        void outputLineTo(Line line, RichTextBox View)
        {
            // The hard delimiter is always drawn; the soft one only when the preference allows it.
            bool drawDelim = line.id == delimitHard || (m_drawTheLine && line.id == delimitSoft);
            // The hard border is drawn with alpha 0.7 and the soft one with 0.3.
            bool isHard = line.id == delimitHard;
            
            // Link detection runs on every render, so the stored m_lines content keeps its
            // original elements.
            TextLine newLine = line.content.DetectHyperlinks();            

            var p = new Paragraph();             
            p.Margin = new Thickness(0.0);
            // Stores the detected line so UpdateParagraph and later recolouring use the version
            // with links.
            p.Tag = newLine;
            UpdateParagraph(p);
            
            if (drawDelim) {
                ColorDesc c = this.ForeColor;
                // The border takes the current foreground colour at the chosen opacity.
                c.Alpha = isHard? 0.7 : 0.3;
                p.BorderBrush = c.MediaBrush;
                // Only the bottom edge gets the 2-unit border, drawing a rule below the delimiter
                // line.
                p.BorderThickness = new Thickness(0, 0.0, 0, 2.0);
            }            

            // Appends, so callers must pass lines oldest first.
            View.Document.Blocks.Add(p);
        }
        //==================================================================
        // reload all lines
        //==================================================================
        protected void showCurrentLines()
        {
            // Rebuilds the whole document from m_lines; used after a view load and after backlog
            // insertion, since both can put lines before the ones already shown.
            var View = ElemContent; if (View == null) return;
            // Clears first, so rendering from scratch never doubles lines.
            View.Document.Blocks.Clear();
            foreach (var l in m_lines) {
                outputLineTo(l, View); // append line
            }            
        }
        //==================================================================
        // async trigger flushIncoming
        //==================================================================
        private async void triggerFlushIncoming()
        {
            // The 50 ms delay lets lines printed in quick succession pile up in one m_incoming
            // batch and render together.
            await Task.Delay(50);
            flushIncoming();
        }
        //==================================================================
        // importLine
        //==================================================================
        private Line importLine(TextLine arg)
        {
            // Wraps a TextLine with the next id; every stored line passes through here.
            Line L;
            L.content = arg;
            // Pre-increment: the first line gets 1, so the 0 that means "no delimiter" never
            // matches.
            L.id = ++lineIDIncrement;
            return L;
        }
        //==================================================================
        // flushes all incoming packets to rich text output
        //==================================================================
        void flushIncoming()
        {
            // The batch is detached before the work, so lines printed during the flush start a new
            // batch and a new timer.
            LinkedList<TextLine>? inc = m_incoming;
            // Clearing here also means that a delayed flush arriving after an Enter flush finds
            // null and returns.
            m_incoming = null;
            if (inc == null) return;
            var View = ElemContent;
            // Checked before appending; the view follows new lines only if it was at the bottom,
            // and a user who scrolled up stays put.
            bool atEnd = View != null && this.ScrollDistanceFromBottom() == 0.0;
            foreach (TextLine tLine in inc) {
                var L = importLine(tLine);
                m_lines.AddLast(L);
                if (View != null)
                    outputLineTo(L, View);
            }
            // Trimming runs once per batch rather than once per line.
            EnforceLimit();
            // With no view, atEnd is false and no scroll is requested.
            if (atEnd)
                TriggerScrollToEnd();
        }
        //==================================================================
        // Print output
        // called by irc server thread, queued to main thread
        //==================================================================
        public void PrintOutputV2(TextLine line)
        {
            // Push to the back of the linked list
            if (m_incoming == null) {
                // The first line after a flush creates the batch and schedules its flush; later
                // lines only append.
                m_incoming = new LinkedList<TextLine>();
                // Async void: returns at the delay, so the flush runs later from the continuation.
                triggerFlushIncoming();
            }
            // Lines keep their arrival order inside the batch.
            m_incoming.AddLast(line);
        }
        //==================================================================
        // defer scroll to end to next frame
        //==================================================================
        public async void TriggerScrollToEnd()
        {
            // A call made while a scroll is pending returns at once; that pending scroll covers
            // it.
            if (m_scrollPending) return;
            m_scrollPending = true;
            // Scrolls only after the current handler has returned, which lets the freshly added
            // paragraphs be laid out first.
            await Task.Yield(); // a frame passes here
            m_scrollPending = false;
            ElemContent?.ScrollToEnd(); // now scroll to end
        }
        //==================================================================
        // scroll to end, if we are not at the end
        //==================================================================
        protected bool ScrollToEndCheck()
        {
            // check document height relative to viewport height
            var doc = ElemContent; if (doc == null) return false;
            // Returns true only when it actually had to scroll, which is what makes the first
            // Enter a pure jump to the end.
            if (ScrollDistanceFromBottom() == 0.0) return false;
            doc.ScrollToEnd();
            return true;
        }
        //==================================================================
        // get distance from bottom
        //==================================================================
        double ScrollDistanceFromBottom()
        {
            // Gives 0 when there is no view, so callers treat a missing view as being at the
            // bottom.
            var doc = ElemContent; if (doc == null) return 0.0;
            double offset = doc.VerticalOffset;
            double contentHeight = doc.ExtentHeight;
            double viewportHeight = doc.ViewportHeight;
            // Content that fits in the viewport counts as at the bottom.
            if (contentHeight <= viewportHeight)
                return 0.0;
            // Overscroll also counts as the bottom, so the result is never negative.
            if (offset >= (contentHeight - viewportHeight))
                return 0.0;
            // For example, extent 1000, viewport 300 and offset 650 give 50; offset 700 gives 0.
            return contentHeight - viewportHeight - offset;
        }
        /// <summary>
        /// Same calculation as above, but from a scroll event's values, which belong to the moment
        /// of the event.
        /// </summary>
        static double ScrollDistanceFromBottom(ScrollChangedEventArgs elem)
        {
            double offset = elem.VerticalOffset;
            double contentHeight = elem.ExtentHeight;
            double viewportHeight = elem.ViewportHeight;
            if (contentHeight <= viewportHeight)
                return 0.0;
            if (offset >= (contentHeight - viewportHeight))
                return 0.0;
            return contentHeight - viewportHeight - offset;
        }
        //==================================================================
        // update colors in backlog after color change
        //==================================================================
        void RecolorBacklog()
        {
            // Rebuilds paragraphs in place when colours change; without a view there is nothing to
            // do.
            var blocksOpt = ElemContent?.Document?.Blocks; if (blocksOpt == null) return;
            // Works on a snapshot array rather than on the live Blocks collection.
            var blocks = blocksOpt.ToArray(); // copy list
            foreach (var b in blocks) {
                var p = b as Paragraph;
                if (p != null)
                    UpdateParagraph(p);
            }
        }
        //==================================================================
        // enforceLimit
        //==================================================================
        void EnforceLimit()
        {
            // A limit of 0 or below means unlimited; m_backLogLines stays 0 until preferences are
            // first applied.
            if (m_backLogLines > 0) {

                // remove surplus blocks
                var blocks = ElemContent?.Document?.Blocks;
                if (blocks != null) {
                    // Oldest blocks go first: with a limit of 500 and 503 blocks, the first three
                    // are removed.
                    while (blocks.Count > m_backLogLines) {                    
                        blocks.Remove(blocks.FirstBlock);
                    }
                }

                // remove surplus lines
                while (m_lines.Count > m_backLogLines) {
                    // The stored lines are trimmed separately, so the limit also holds while no
                    // view is shown.
                    m_lines.RemoveFirst();
                }
            }
        }
        //==================================================================
        // clear
        //==================================================================
        public void Clear()
        {
            // Drops both the stored lines and the rendered blocks; pending m_incoming lines remain
            // and are flushed later.
            m_lines.Clear();
            ElemContent?.Document?.Blocks?.Clear();
        }
        //==================================================================
        // close this tab
        //==================================================================
        public void Close()
        {
            // Asks the main window to close this page, if the window still exists.
            mainWindow?.ClosePage(this);
        }
        //==================================================================
        // Request logging
        //==================================================================
        public string LogTarget { get {
            // Connection and context come from SetupContext.
            return Connection.LogTargetFor(Context);
        } }

        //==================================================================
        // IRC server disconnected (or connection failed)
        //==================================================================
        public void HandleDisconnection()
        {

        }
        //==================================================================
        // a user has changed away state
        //==================================================================
        public virtual void SetUserAway(string nick, bool isAway, string? reasonOptional) {}
        //==================================================================
        // nick change (rename)
        //==================================================================
        public virtual void HandleNickChange(string oldNick, string newNick, bool clash) {}        
        //==================================================================
        // hint user's user@host, so we wont need to do a WHO lookup
        //==================================================================
        public virtual void UserHostHint(string nick, string userHost) {}
        //==================================================================
        // input text changed
        //==================================================================
        public void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Lets the handler react to edits made between completions.
            m_AC?.OnTextChanging();
        }
        //==================================================================
        // input got focus
        //==================================================================
        public void Input_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus entering and leaving both go to the same handler call.
            m_AC?.OnEnterLeave();
        }
        //==================================================================
        // input lost focus
        //==================================================================
        public void Input_LostFocus(object sender, RoutedEventArgs e)
        {
            m_AC?.OnEnterLeave();
        }
        //==================================================================
        // IRCContent preview MouseDown event
        //==================================================================
        private void IRCContent_PreviewMouseDown(object? sender, System.Windows.Input.MouseEventArgs args)
        {
            // Records whether the left button started this press.
            m_leftClick = args.LeftButton == MouseButtonState.Pressed;
        }
        //==================================================================
        // IRCContent preview MouseUp event
        //==================================================================
        private void IRCContent_PreviewMouseUp(object? sender, System.Windows.Input.MouseEventArgs args)
        {
            // A left click that selected nothing hands focus back to the input box; a drag that
            // selected text leaves it alone.
            if (m_leftClick) {
                if (sender is RichTextBox control) {
                    // Uses the sender's own selection, so the check applies to the box that was
                    // clicked.
                    if (control.Selection.IsEmpty) {
                        SetDefaultFocus();
                    }
                }
            }
        }
        //==================================================================
        // IRCContent lost focus
        //==================================================================
        void IRCContent_LostFocus(object? sender, RoutedEventArgs args)
        {
            if (sender is RichTextBox control) {
                // Collapses the selection to its start when focus leaves, so the highlight does
                // not stay behind.
                control.Selection.Select(control.Selection.Start, control.Selection.Start);
            }
        }
        //==================================================================
        // IRCContent preview size changed event
        //==================================================================
        public void IRCContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // stick to bottom of window when size changes
            if (m_stickToBottom)
                ElemContent?.ScrollToEnd();
        }
        //==================================================================
        // IRCContent ScrollChanged
        //==================================================================
        public void IRCContent_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Ignored while out of sync, between unload and restoreScrollPosition, so scroll
            // events from teardown or rebuild cannot overwrite the saved position.
            if (m_scrollInSync) {
                m_scrollVerticalOffset = e.VerticalOffset;
                double distFromBottom = ScrollDistanceFromBottom(e);
                m_stickToBottom = (distFromBottom == 0.0);
            }
        }
        //==================================================================
        // restoreInputHeight
        //==================================================================
        async void restoreInputHeight()
        {
            // Waits until the current handler has returned, then applies the shared height to this
            // page's row.
            await System.Threading.Tasks.Task.Yield();
            if (g_inputHeight != null) {
                var rowDef = ElemInputRow; if (rowDef == null) return;
                rowDef.Height = g_inputHeight.Value;
            }
        }
        //==================================================================
        // Input SizeChanged Event
        //==================================================================
        public void Input_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Without the input row there is nothing to record.
            if (ElemInputRow == null) return;
            // The first layout, starting from size 0 by 0, is not taken as a user resize.
            if (e.PreviousSize == new Size(0, 0)) return;

            GridLength height = ElemInputRow.Height;

            // does not correspond to current size of input controls,
            // copy to static variable and apply all over again
            if (height == g_inputHeight) return;
            // Static, so one resize changes the input height seen by every conversation page.
            g_inputHeight = height;

            // Only pixel heights are persisted, under the key "InputBox"; star or auto heights
            // stay in memory.
            if (height.GridUnitType == GridUnitType.Pixel) {
                Layout.Set("InputBox", height.Value);
            }
        }
        //==================================================================
        // apply layout
        //==================================================================
        protected virtual void ApplyLayout()
        {
            // Loads the persisted height only once per process; after that the static value is
            // reused.
            if (g_inputHeight == null) {
                double? optHeight = Layout.Get("InputBox");
                if (optHeight != null)
                    g_inputHeight = new GridLength((double)optHeight, GridUnitType.Pixel);
            }
            // Applies the shared height to this view's input row when one is known.
            if (g_inputHeight != null) {
                var rowDef = ElemInputRow; if (rowDef == null) return;
                rowDef.Height = g_inputHeight.Value;
            }
        }
        //==================================================================
        // PrepareView
        //==================================================================
        protected virtual UserControl PrepareViewInternal()
        {
            // Derived pages override this to supply a different view; the element getters must
            // match that view.
            return new PageConversationContent();
        }
        //==================================================================
        // OnViewLoaded
        //==================================================================
        protected virtual void OnViewLoaded()
        {
            // Handlers are attached here and removed in OnViewUnloaded, so a recycled view holds
            // no references to this page.
            var input = ElemInput;
            if (input != null) {
                input.TextChanged += Input_TextChanged;
                input.GotFocus += Input_GotFocus;
                input.LostFocus += Input_LostFocus;
                input.SizeChanged += Input_SizeChanged;
                input.KeyDown += Input_KeyDown;
                input.PreviewKeyDown += Input_PreviewKeyDown;

                // Puts back text that RecycleView saved; a page that sent a command before
                // switching has it cleared.
                if (m_restoreInput != null) {
                    input.Text = m_restoreInput;
                }
            }
            // Cleared either way, so the text is restored only once.
            m_restoreInput = null;

            // The content and scroll handlers are attached in the same way and mirror
            // OnViewUnloaded.
            var content = ElemContent;
            if (content != null) {
                content.SizeChanged += IRCContent_SizeChanged;
                content.PreviewMouseDown += IRCContent_PreviewMouseDown;
                content.PreviewMouseUp += IRCContent_PreviewMouseUp;
                content.LostFocus += IRCContent_LostFocus;
            }

            // The ScrollViewer is found inside the content box, so it can only be hooked after the
            // view exists.
            var scroll = ElemContentScroll;
            if (scroll != null) {
                scroll.ScrollChanged += IRCContent_ScrollChanged;
            }

            // do not draw a delmiter line at the end of the buffer
            if (m_lines.Last?.Value.id == delimitSoft) {
                // If nothing arrived since the unload, the soft mark would sit on the last line,
                // so it is dropped.
                delimitSoft = 0;
            }

            // render backlog
            ApplyLayout();
            // The order matters: preferences need the elements, auto-completion needs the input
            // box, lines are rendered with the current colours, and scrolling comes last, once
            // content exists.
            ApplyPreferences(); // rerender, also applies fonts and colors
            SetupAutoComplete();
            showCurrentLines();
            restoreScrollPosition();
        }
        //==================================================================
        // OnViewUnloaded
        //==================================================================
        protected virtual void OnViewUnloaded()
        {
            // save this, so when we return, scroll position matches elements
            m_scrollInSync = false;

            // disconnect all stuff that references our ui elements 
            var input = ElemInput;
            if (input != null) {
                input.TextChanged -= Input_TextChanged;
                input.GotFocus -= Input_GotFocus;
                input.LostFocus -= Input_LostFocus;
                input.SizeChanged -= Input_SizeChanged;
                input.KeyDown -= Input_KeyDown;
                input.PreviewKeyDown -= Input_PreviewKeyDown;
            }

            // Mirrors OnViewLoaded; each handler added there is removed here.
            var content = ElemContent;
            if (content != null) {
                content.SizeChanged -= IRCContent_SizeChanged;
                content.PreviewMouseDown -= IRCContent_PreviewMouseDown;
                content.PreviewMouseUp -= IRCContent_PreviewMouseUp;
                content.LostFocus -= IRCContent_LostFocus;
            }

            // After unhooking, the id of the last stored line becomes the soft delimiter, or 0
            // when there are no lines, so the reloaded view can mark what was new since then.
            var scroll = ElemContentScroll;
            if (scroll != null) {
                scroll.ScrollChanged -= IRCContent_ScrollChanged;
            }

            // need this when view state is restored
            delimitSoft = m_lines.Last?.Value.id ?? 0;
        }
        //==================================================================
        // bring view scroll position in line with variables in code
        //==================================================================
        private void restoreScrollPosition()
        {
            // Runs once per view load; m_scrollInSync stays true until the next unload.
            var scr = ElemContentScroll;
            // Without a scroll viewer the flag stays false, so scroll events keep being ignored.
            if (scr == null || m_scrollInSync) return;

            // A view pinned to the bottom goes back to the bottom; otherwise the saved offset is
            // used, and offset 0 leaves the view at the top.
            if (m_stickToBottom) {
                scr.ScrollToBottom();
            } else if (m_scrollVerticalOffset > 0.0) {
                scr.ScrollToVerticalOffset(m_scrollVerticalOffset);
            }

            m_scrollInSync = true;
        }
        /// <summary>
        /// A new view is built on each call; its Loaded and Unloaded events drive OnViewLoaded and
        /// OnViewUnloaded.
        /// </summary>
        UserControl IPage.PrepareView()
        {            
            // CurrentView must be set before the events fire, since the handlers compare the
            // sender with it.
            CurrentView = PrepareViewInternal();
            CurrentView.Loaded += CurrentView_Loaded;
            CurrentView.Unloaded += CurrentView_Unloaded;

            return CurrentView;
        }
        /// <summary>
        /// Guards against Loaded firing more than once for one view without an Unloaded in between,
        /// which would attach handlers twice.
        /// </summary>
        bool m_currentViewLoaded;
        /// <summary>
        /// Events from a view that is no longer current are ignored.
        /// </summary>
        private void CurrentView_Unloaded(object sender, RoutedEventArgs e) {
            // Only the current view's unload resets the flag and detaches handlers.
            if (sender == CurrentView) {
                m_currentViewLoaded = false;
                OnViewUnloaded();
            }
        }
        /// <summary>
        /// Loads handle only the current view, and only once until the next unload.
        /// </summary>
        private void CurrentView_Loaded(object sender, RoutedEventArgs e) {
            if (sender == CurrentView) {
                // A second Loaded without an Unloaded is skipped.
                if (!m_currentViewLoaded) {
                    m_currentViewLoaded = true;
                    OnViewLoaded();
                }
            }
        }
        /// <summary>
        /// Whether the scroll fields mirror the live ScrollViewer; see IRCContent_ScrollChanged and
        /// restoreScrollPosition.
        /// </summary>
        bool m_scrollInSync;
        /// <summary>
        /// Input text carried from a recycled view to the next OnViewLoaded.
        /// </summary>
        string? m_restoreInput;
        /// <summary>
        /// Detaches this page from a view handed back for reuse, keeping the unsent input text.
        /// </summary>
        void IPage.RecycleView(UserControl view)
        {
            // Saved before the view goes, since ElemInput becomes null once CurrentView is
            // cleared.
            m_restoreInput = ElemInput?.Text;
            m_currentViewLoaded = false;
            // Unsubscribes first, so no later Loaded or Unloaded from the recycled view reaches
            // this page.
            CurrentView?.Loaded -= CurrentView_Loaded;
            CurrentView?.Unloaded -= CurrentView_Unloaded;
            OnViewUnloaded();
            // The handler wraps the old text box, so it is dropped; the next OnViewLoaded builds a
            // new one.
            m_AC = null;
            CurrentView = null;
        }
        /// <summary>
        /// Forwards the flash to the main window when it still exists.
        /// </summary>
        void IMessageWindow.Flash(int flashLevel)
        {
            // The window decides how to show the flash level for this page.
            mainWindow?.FlashPage(this, flashLevel);
        }
        /// <summary>
        /// Without a main window the page is not read-only.
        /// </summary>
        public bool ReadOnlyMode { get { return mainWindow?.ReadOnlyMode ?? false; } }
        //==================================================================
        // setup context (internal)
        //==================================================================
        protected void SetupContext(ServerConnection connection, string context)
        {
            // Must run before SetupAutoComplete or LogTarget, which use the connection and
            // context.
            m_connection = connection;
            m_context = context;

            // read backlog data from disk
            ReadBacklog(m_connection.NetName, context);            
        }
        /// <summary>
        /// Set on the first call, so the backlog is read at most once per page.
        /// </summary>
        bool didReadBacklog;
        //==================================================================
        // read backlog from disk
        //==================================================================
        protected async void ReadBacklog(string netName, string context)
        {
            // The flag is set before the await, so a second call during the read also returns.
            if (didReadBacklog) return;
            didReadBacklog = true;

            // Preferences are read once for the limit, the prefix list fallback and the timestamp
            // format.
            var prefs = PreferencesManager.Current;
            // With backlog loading off, the page starts empty, but the flag still blocks later
            // reads.
            if (!prefs.loadBacklog)
                return;

            // we want to prepend these lines
            var backList = await Logging.ReadBacklogAsync(netName, context); if (backList.Length == 0) return;
            // The backlog is capped at 1000 lines, and a limit of 0, which means unlimited, uses
            // 1000 too.
            int limit = prefs.lineCountLimit;
            // For example, a limit of 5000 becomes 1000, and a limit of 300 stays 300.
            if (limit == 0 || limit > 1000) limit = 1000;
            // Live lines that arrived during the await count toward the cap; the oldest backlog
            // lines are skipped first.
            int skipLines = (backList.Length + m_lines.Count) - limit;
            if (skipLines < 0) skipLines = 0;
            // Each backlog line is inserted before the first line that existed before the read, so
            // the backlog stays in order ahead of the live lines.
            var walkback = m_lines.First;
            // For example, 1200 log lines, 50 live lines and a cap of 1000 skip 250 and insert
            // 950.
            foreach (var srcLine in backList.Skip(skipLines)) {
                // Without a connection the own nick is empty and the prefix list falls back to
                // "+@".
                var L = this.importLine(TextLine.FromLog(srcLine, m_connection?.ownNick ?? "",
                    m_connection?.InstanceData.ModeSpecs.Prefixes.PrefixList ?? "+@", prefs.loggingTimestampFormat));
                // Ends up as the id of the newest imported log line, which gets the hard
                // delimiter; ids compare only for equality, so backlog lines taking higher ids
                // than live lines does not matter.
                delimitHard = L.id;
                // With no live lines, lines are appended instead.
                if (walkback != null) {
                    m_lines.AddBefore(walkback, L);
                } else {
                    m_lines.AddLast(L);
                }
            }
            
            // Inserted lines sit before ones already rendered, so the whole document is redrawn;
            // without a view this does nothing.
            this.showCurrentLines();
        }
    }
}
