/*
 * Base page for one IRC chat window. It renders chat lines into a rich text box, applies user
 * preferences for fonts, colors and backlog size, and handles the input box: history, scrolling,
 * window switching, sending and autocomplete. Each printed TextLine becomes a Paragraph whose Tag
 * holds the line, so UpdateParagraph can rebuild its runs later when colors change. Derived pages
 * assign the Elem* controls and override OnInput; SetupAutoComplete works only after ElemInput and
 * m_connection are set. The constructor subscribes to preference notifications and PageClosing
 * unsubscribes, and the input row height is shared by all pages through a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static monochrome.IRCUtils;

namespace monochrome
{
    /// <summary>
    /// The Elem* controls stay null until a derived page assigns them; most members check for null
    /// before using them, but the font calls in ApplyPreferences do not.
    /// </summary>
    public class PageCommonIRC : PageCommon, IMessageWindow
    {
        /// <summary>
        /// The context name passed to the connection for autocomplete and for WindowClosed; when it
        /// is null, closing the page sends no notification.
        /// </summary>
        public string Context
        {
            get { return m_context; }
        }

        public ServerConnection Connection
        {
            get { return m_connection; }
        }

        protected ServerConnection m_connection = null;
        protected string m_context = null;

        /// <summary>
        /// Created only by SetupAutoComplete, so until then the Tab, text and focus handlers do
        /// nothing for autocomplete.
        /// </summary>
        AutoCompleteHandler m_AC = null;

        protected RichTextBox ElemIRCContent;
        protected TextBox ElemInput;
        protected ListBox ElemUserList;
        protected TextBox ElemTopic;
        protected RowDefinition ElemInputRow;

        /// <summary>
        /// Maximum number of chat paragraphs kept; EnforceLimit trims only when this is above zero,
        /// so 0 means unlimited.
        /// </summary>
        int m_backLogLines = 0;
        /// <summary>
        /// A null color means the preferences set none, and resolveColor falls back to system or UI
        /// colors.
        /// </summary>
        ColorDesc? m_colorText, m_colorBackground, m_colorHighlight, m_colorUserJoin, m_colorUserPart;
        bool m_useNickColors;

        /// <summary>
        /// Stored and returned for callers; nothing in this class reads it otherwise.
        /// </summary>
        object m_logTarget;

        /// <summary>
        /// Normalizes one preference color into a field. Alpha 0 becomes null, and changed is set
        /// only when the value differs. It is never set back to false, so a run of calls reports
        /// whether any of them changed. For example, alpha 0 with the field already null changes
        /// nothing.
        /// </summary>
        static void GrabColor(ref ColorDesc? member, ColorDesc opt, ref bool changed)
        {
            ColorDesc? c = null;

            // Treat alpha 0 as no color.  It's not something we can choose in UI so pre 1.8 configs don't have that.
            if (opt.Alpha > 0)
            {
                c = opt;
            }

            if (c != member)
            {
                member = c;
                changed = true;
            }
        }

        /// <summary>
        /// Applies fonts, backlog limit, colors and brushes. The whole backlog is recolored only
        /// when the nick-color flag or a color changed, because that rebuilds every paragraph.
        /// </summary>
        protected virtual void ApplyPreferences(PreferencesData p)
        {
            var desc = p.fontDesc;

            desc.apply(ElemInput);
            desc.apply(ElemIRCContent);
            desc.apply(ElemTopic);

            desc = p.listFontDesc;
            desc.apply(ElemUserList);

            // Lowering the limit trims old lines right away instead of waiting for the next
            // printed line.
            if (p.lineCountLimit != m_backLogLines)
            {
                m_backLogLines = p.lineCountLimit;
                EnforceLimit();
            }

            bool changed = false;

            // Unlike colors, no alpha magic and existing predating versions do have explicit false
            if (m_useNickColors != p.useNickColors)
            {
                m_useNickColors = p.useNickColors;
                changed = true;
            }

            GrabColor(ref m_colorText, p.colorText, ref changed);
            GrabColor(ref m_colorBackground, p.colorBackground, ref changed);
            GrabColor(ref m_colorHighlight, p.colorHighlight, ref changed);
            GrabColor(ref m_colorUserJoin, p.colorUserJoin, ref changed);
            GrabColor(ref m_colorUserPart, p.colorUserPart, ref changed);

            // Brushes set on the controls below affect only inherited colors; runs that got an
            // explicit Foreground in UpdateParagraph keep it.
            if (changed)
            {
                RecolorBacklog();
            }

            var foreground = p.Foreground;
            var background = p.Background;

            if (ElemTopic != null)
            {
                ElemTopic.Foreground = foreground;
                ElemTopic.Background = background;
            }

            if (ElemUserList != null)
            {
                ElemUserList.Foreground = foreground;
                ElemUserList.Background = background;
            }

            if (ElemInput != null)
            {
                ElemInput.Foreground = foreground;
                ElemInput.Background = background;
            }

            if (ElemIRCContent != null)
            {
                ElemIRCContent.Foreground = foreground;
                ElemIRCContent.Background = background;
            }
        }

        /// <summary>
        /// Reapplies whatever preferences are current.
        /// </summary>
        protected void ApplyPreferences()
        {
            ApplyPreferences(PreferencesManager.Current);
        }

        /// <summary>
        /// Does nothing, leaving m_AC null, when the input box or connection is missing. It must be
        /// called after both are assigned and m_context is known, because the context picks the
        /// completion source.
        /// </summary>
        protected void SetupAutoComplete()
        {
            if (ElemInput != null && m_connection != null)
            {
                m_AC = new AutoCompleteHandler(m_connection.AutoComplete(m_context),
                    new ACTextBoxImpl {
                        m_textBox = ElemInput,
                        m_topicBox = ElemTopic
                        }
                    );
            }
        }

        /// <summary>
        /// PreferencesManager.Notify is reached through the type, so the subscription keeps this
        /// page reachable until PageClosing removes it.
        /// </summary>
        public PageCommonIRC(WeakReference<MainWindow> mainWindow)
            : base(mainWindow)
        {
            PreferencesManager.Notify += ApplyPreferences;
        }

        /// <summary>
        /// Unsubscribes from preferences first, then tells the connection this window is gone, but
        /// only for pages with a context.
        /// </summary>
        public virtual void PageClosing()
        {
            PreferencesManager.Notify -= ApplyPreferences;
            if (m_context != null)
            {
                m_connection?.WindowClosed(m_context, this);
            }
        }

        /// <summary>
        /// Returning true marks the text as consumed: it is then added to history and the box is
        /// cleared. The base returns false, so Enter leaves the text in place.
        /// </summary>
        public virtual bool OnInput(string arg)
        {
            return false;
        }

        LineHistory m_lineHistory = new LineHistory();

        /// <summary>
        /// A negative d steps back in history and any other value steps forward. A null result
        /// leaves the text unchanged and returns false, so the arrow key goes on to the TextBox.
        /// </summary>
        bool inputHistoryDelta(int d)
        {
            if (ElemInput == null)
            {
                return false;
            }

            string s;
            if (d < 0)
            {
                s = m_lineHistory.Previous();
            }
            else
            {
                s = m_lineHistory.Next();
            }

            if (s == null)
            {
                return false;
            }

            ElemInput.Text = s;
            return true;
        }

        /// <summary>
        /// A negative direction pages up and anything else pages down; it does nothing if the chat
        /// box or its scroll viewer cannot be found.
        /// </summary>
        void PageScroll( int direction )
        {
            var chat = ElemIRCContent;
            if (chat == null)
            {
                return;
            }

            var scrollViewer = Platform.FindScrollViewer(chat);
            if (scrollViewer == null)
            {
                return;
            }

            if (direction < 0)
            {
                scrollViewer.PageUp();
            }
            else
            {
                scrollViewer.PageDown();
            }
        }

        /// <summary>
        /// Runs before the TextBox sees the key. PageUp and PageDown never reach the TextBox: with
        /// Ctrl+Shift they move the window up or down, with Ctrl alone they go to the previous or
        /// next window, and otherwise they scroll the chat.
        /// </summary>
        protected void Input_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ElemInput == null)
            {
                return;
            }

            if (e.Key == Key.PageDown || e.Key == Key.PageUp)
            {
                e.Handled = true;

                var d = (e.Key == Key.PageDown) ? 1 : -1;
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (d < 0)
                        {
                            MainWindow.cmdWinUp.Execute(sender, ElemInput);
                        }
                        else
                        {
                            MainWindow.cmdWinDown.Execute(sender, ElemInput);
                        }
                    }
                    else
                    {
                        if (d < 0)
                        {
                            MainWindow.cmdWinPrevious.Execute(sender, ElemInput);
                        }
                        else
                        {
                            MainWindow.cmdWinNext.Execute(sender, ElemInput);
                        }
                    }
                }
                else
                {
                    PageScroll( d );
                }
            }

            // History keys apply only while the input is a single line, so Up and Down still move
            // the caret in multi-line text.
            if (ElemInput.LineCount < 2)
            {
                switch (e.Key)
                {
                    case Key.Up:
                        e.Handled = inputHistoryDelta(-1);
                        break;
                    case Key.Down:
                        e.Handled = inputHistoryDelta(+1);
                        break;
                }
            }

            if (e.Key == Key.Return)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+Enter inserts a line break at the caret. For example, "ab" with the
                    // caret at 1 becomes "a\r\nb" with the caret at 3.
                    var index = ElemInput.CaretIndex;
                    var insert = "\r\n";
                    ElemInput.Text = ElemInput.Text.Insert(index, insert);
                    ElemInput.CaretIndex = index + insert.Length;
                }
                else if (ScrollToEndCheck())
                {
                    // No special action, this sticks to bottom
                    // and additional enter key releases it
                }
                else
                {
                    // Enter while scrolled up only jumps to the bottom; the text is sent by the
                    // next Enter, once the view is already at the end.
                    var text = ElemInput.Text;
                    if (OnInput(text))
                    {
                        m_lineHistory.Add(text);
                        ElemInput.Clear();
                    }
                }
                // Every Return is marked handled, so the TextBox never adds its own line break.
                e.Handled = true;
            }

            // Tab is always swallowed, even with no autocomplete handler, so focus never leaves
            // the input box through Tab.
            if (e.Key == Key.Tab)
            {
                PerformAutoComplete();
                e.Handled = true;
            }
        }

        protected void Input_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Passes along whether Shift is held, so the handler can treat Shift+Tab differently.
        /// </summary>
        void PerformAutoComplete()
        {
            if (m_AC != null)
            {
                var shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                m_AC.OnTriggerAutoComplete(shift);
            }
        }

        public void SwitchTo()
        {
            mainWindow?.SwitchToPage(this);
        }

        public void SetDefaultFocus()
        {
            ElemInput?.Focus();
        }

        /// <summary>
        /// Chooses a brush for a text style and may return null: plain unhighlighted text or an
        /// unknown type with no text color set. UpdateParagraph then leaves the run's color
        /// inherited. With nick colors on, the color is derived from the style's TypeParam, with
        /// the other two arguments chosen by Highlight and by whether the background is dark.
        /// </summary>
        Brush resolveColor( TextStyle style )
        {
            switch (style.Type)
            {
                case TextStyleType.UserName:
                    if (m_useNickColors)
                    {
                        var dark = BackColor.IsDark;
                        var rgb = ColorUtils.RandomColorRGB(style.TypeParam, style.Highlight ? 0.8 : 0.6, dark ? 0.7 : 0.3);
                        return ColorDesc.FromRGB(rgb).MediaBrush;
                    }
                    return m_colorHighlight?.MediaBrush ?? SystemColors.AccentColorBrush;

                case TextStyleType.CustomColor:
                    return new SolidColorBrush(style.CustomColor.MediaColor);

                case TextStyleType.Plain:
                    if (style.Highlight)
                    {
                        // Without a highlight preference, the system accent color is blended with
                        // the foreground so it stays readable on the chosen background.
                        return m_colorHighlight?.MediaBrush ?? ColorDesc.Blend( ColorDesc.FromMediaColor(SystemColors.AccentColor), ForeColor, 0.4).MediaBrush;
                    }
                    return m_colorText?.MediaBrush;

                case TextStyleType.Gray:
                    if (!style.Highlight)
                    {
                        return SystemColors.GrayTextBrush;
                    }
                    return ColorDesc.Blend(ColorDesc.FromMediaColor(SystemColors.GrayTextColor), ForeColor, 0.4).MediaBrush;

                case TextStyleType.UserJoin:
                    // Join and part lines fall back to a blend of background and foreground, with
                    // the weight picked by Highlight.
                    return m_colorUserJoin?.MediaBrush ?? ColorDesc.Blend(BackColor, ForeColor, 
                        style.Highlight ? 0.8 : 0.6).MediaBrush;

                case TextStyleType.UserPart:
                    return m_colorUserPart?.MediaBrush ?? ColorDesc.Blend(BackColor, ForeColor, 
                        style.Highlight ? 0.8 : 0.6).MediaBrush;

                default:
                    return m_colorText?.MediaBrush;
            }
        }

        /// <summary>
        /// Preference text color, else the UI default; used as a base for the blends above.
        /// </summary>
        ColorDesc ForeColor { get { return m_colorText ?? UIColors.ForeColor; } }
        ColorDesc BackColor { get { return m_colorBackground ?? UIColors.BackColor; } }

        /// <summary>
        /// Derived from the foreground, so links follow the text color scheme.
        /// </summary>
        ColorDesc LinkColor { get {
                return ColorDesc.Blend( ForeColor, ColorDesc.FromMediaColor(Colors.Blue), 0.6);
            } }

        /// <summary>
        /// The menu opens or copies the link text as it was shown. Clipboard errors are caught so
        /// the click handler cannot throw.
        /// </summary>
        ContextMenu LinkMenu(string link)
        {
            var m = new ContextMenu();
            {
                MenuItem li = new() { Header = "Open" };
                li.Click += (sender, e) => Platform.OpenLink(link);
                m.Items.Add(li);
            }
            {
                MenuItem li = new() { Header = "Copy" };
                li.Click += (sender, e) => { try { Clipboard.SetText(link); } catch { } };
                m.Items.Add(li);
            }
            return m;
        }

        /// <summary>
        /// Rebuilds a paragraph's runs from the TextLine in its Tag, which is what allows
        /// RecolorBacklog to run it again. Paragraphs without a TextLine tag are left alone.
        /// </summary>
        void UpdateParagraph( Paragraph p )
        {
            var line = p.Tag as TextLine;
            if (line == null)
            {
                return;
            }

            p.Inlines.Clear();
            foreach (var e in line.Elements)
            {
                var r = new Run(e.Text);
                // Resolved even for hyperlinks, because it is still needed if building the link
                // fails and the element falls back to a plain run.
                var c = resolveColor(e.Style);

                if (e.Style.Type == TextStyleType.Hyperlink)
                {
                    try
                    {
                        var prefix = e.Text;
                        if (!prefix.Contains("://"))
                        {
                            // Imply https if this was not an absolute address
                            prefix = "https://" + prefix;
                        }
                        var h = new Hyperlink(r) { NavigateUri = new Uri(prefix) };
                        h.Foreground = LinkColor.MediaBrush;
                        h.TextDecorations = TextDecorations.Underline;
                        // The menu uses the text as shown, while clicking the link opens the
                        // normalized absolute URI.
                        h.ContextMenu = LinkMenu(e.Text);
                        h.RequestNavigate += (s,e) => { Platform.OpenLink(e.Uri.AbsoluteUri); e.Handled = true; };
                        p.Inlines.Add(h);
                        continue;
                    }
                    catch
                    {
                        // Invalid Uri
                    }
                }

                if (c != null)
                {
                    r.Foreground = c;
                }
                if (e.Style.Underline)
                {
                    r.TextDecorations = TextDecorations.Underline;
                }
                if (e.Style.Italic)
                {
                    r.FontStyle = FontStyles.Italic;
                }
                if (e.Style.Bold)
                {
                    r.FontWeight = FontWeights.Bold;
                }
                p.Inlines.Add(r);
            }
        }

        /// <summary>
        /// Order matters: links are detected and the line is stored in the Tag before the runs are
        /// built, then the paragraph is appended, the backlog is trimmed and the view is scrolled
        /// to the end. New output always scrolls to the bottom, even when the user had scrolled up.
        /// </summary>
        public void PrintOutputV2( TextLine line )
        {
            if (ElemIRCContent == null)
            {
                return;
            }

            line = line.DetectHyperlinks();

            var doc = ElemIRCContent.Document;

            var p = new Paragraph();
            p.Margin = new Thickness(0);
            p.Tag = line;

            UpdateParagraph(p);

            doc.Blocks.Add(p);
            EnforceLimit();
            ElemIRCContent.ScrollToEnd();
        }

        /// <summary>
        /// Returns true only if the view was away from the bottom and has now been moved there; at
        /// the bottom, or with no chat box, it returns false.
        /// </summary>
        protected bool ScrollToEndCheck()
        {
            var doc = ElemIRCContent;
            if (doc == null)
            {
                return false;
            }

            var d = ScrollDistanceFromBottom();
            if (d == 0.0)
            {
                return false;
            }

            doc.ScrollToEnd();
            return true;
        }

        /// <summary>
        /// Distance in pixels between the current view and the end. For example, extent 1000,
        /// viewport 300 and offset 600 give 100; offset 700 gives 0. Content shorter than the
        /// viewport also gives 0.
        /// </summary>
        double ScrollDistanceFromBottom()
        {
            var chat = ElemIRCContent;
            if (chat == null)
            {
                return 0;
            }

            var v = chat.VerticalOffset;
            var height = chat.ExtentHeight;
            var viewPort = chat.ViewportHeight;

            if (height <= viewPort)
            {
                return 0;
            }
            if (v >= (height - viewPort))
            {
                return 0;
            }

            var d = height - viewPort - v;
            return d;
        }
        /// <summary>
        /// Same calculation as above, using the values carried by a scroll event instead of the
        /// control.
        /// </summary>
        static double ScrollDistanceFromBottom(ScrollChangedEventArgs elem)
        {
            var v = elem.VerticalOffset;
            var height = elem.ExtentHeight;
            var viewPort = elem.ViewportHeight;

            if (height <= viewPort)
            {
                return 0;
            }
            if (v >= (height - viewPort))
            {
                return 0;
            }

            var d = height - viewPort - v;
            return d;
        }

        /// <summary>
        /// Iterates over a snapshot array of the blocks and rebuilds each paragraph with the
        /// current colors.
        /// </summary>
        void RecolorBacklog()
        {
            var blocks = ElemIRCContent?.Document?.Blocks;
            if (blocks == null)
            {
                return;
            }

            foreach (var block in blocks.ToArray())
            {
                if (block is Paragraph p)
                {
                    UpdateParagraph(p);
                }
            }
        }

        /// <summary>
        /// First drops leading blocks that hold no TextLine, such as an initial empty paragraph.
        /// Untagged blocks further down stay and count toward the limit. Then it removes the oldest
        /// blocks until at most m_backLogLines remain; for example, a limit of 500 with 503 blocks
        /// removes 3.
        /// </summary>
        void EnforceLimit()
        {
            var blocks = ElemIRCContent?.Document?.Blocks;
            if (blocks == null)
            {
                return;
            }

            // non line blocks are usually top or this is empty and we can skip
            while (blocks.Count > 0 && blocks.FirstBlock.Tag is not TextLine)
            {
                blocks.Remove(blocks.FirstBlock);
            }

            if (m_backLogLines > 0)
            {
                while (blocks.Count > m_backLogLines)
                {
                    blocks.Remove(blocks.FirstBlock);
                }
            }
        }

        /// <summary>
        /// Removes all chat content; nothing is kept for recoloring afterwards.
        /// </summary>
        public void Clear()
        {
            ElemIRCContent?.Document?.Blocks?.Clear();
        }

        public void Close()
        {
            mainWindow?.ClosePage(this);
        }

        public object LogTarget { get { return m_logTarget; } }
        public void SetLogTarget( object logTarget )
        {
            m_logTarget = logTarget;
        }

        public override void OnSwitchTo()
        {
            base.OnSwitchTo();
        }

        /// <summary>
        /// Empty here; the other hooks below are virtual and also do nothing in this class.
        /// </summary>
        public void HandleDisconnection()
        {
        }

        public virtual void SetUserAway( string nick, bool isAway, string reasonOptional )
        {
        }


        public virtual void HandleNickChange( string oldNick, string newNick, bool clash )
        {
        }


        public virtual void UserHostHint( string nick, string userHost )
        {
        }

        /// <summary>
        /// Tells the autocomplete handler about every text edit.
        /// </summary>
        protected void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_AC?.OnTextChanging();
        }

        /// <summary>
        /// Focus entering and leaving both go to the same handler method.
        /// </summary>
        protected void Input_GotFocus(object sender, RoutedEventArgs e)
        {
            m_AC?.OnEnterLeave();
        }

        protected void Input_LostFocus(object sender, RoutedEventArgs e)
        {
            m_AC?.OnEnterLeave();
        }

        /// <summary>
        /// When content is resized while pinned to the bottom, the view is pushed back to the end
        /// so the last line stays visible.
        /// </summary>
        protected void IRCContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (m_stickToBottom)
            {
                ElemIRCContent?.ScrollToEnd();
            }
        }

        /// <summary>
        /// False until the first scroll event that moves the view; only scroll events change it.
        /// </summary>
        bool m_stickToBottom;

        protected void IRCContent_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Note, this handler doesn't handles also scroll events that don't change scroll position
            // I'm not quite certain about semantics there but probably did work at some point.
            // Maybe object equality stuff, not important now since all scroll is scroll wheel based now
            // and it's regular enough to handle both ends.

            if (e.VerticalChange != 0)
            {
                // We just scrolled that means that we're attached to wherever it moved to
                // and if we weren't the end snapped to end test used in SizeChanged would
                // detect this as moving off bottom
                var d = ScrollDistanceFromBottom(e);
                // Pinned exactly when the move ended at the bottom; any distance above zero unpins
                // it.
                m_stickToBottom = (d == 0);
            }
            else
            {
                // An event with no movement that reports offset 0 while pinned is treated as a
                // jump to the top and sent back to the end.
                if (m_stickToBottom && e.VerticalOffset == 0)
                {
                    e.Handled = true;
                    ElemIRCContent?.ScrollToEnd();
                }
            }

        }

        /// <summary>
        /// Task.Yield puts the rest of the method back on the dispatcher after the current layout
        /// work, so the stored height is applied after the first sizing pass.
        /// </summary>
        async void restoreInputHeight()
        {
            await Task.Yield();
            // different global resolution probably works better here since we don't need to react extremely
            // promptly to any configure
            if (g_inputHeight != null)
            {
                ElemInputRow?.Height = g_inputHeight.Value;
            }
        }
        protected void Input_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ElemInputRow == null)
            {
                return;
            }

            // A previous size of 0,0 means this is the first layout of the box, so the shared
            // height is restored instead of recorded.
            if (e.PreviousSize == new Size(0,0))
            {
                restoreInputHeight();
            }
            else
            {
                var h = ElemInputRow.Height;
                // Setting other pages' rows below raises their SizeChanged; they find the height
                // already equal to the stored one and return here, which stops it from repeating.
                if (h == g_inputHeight)
                {
                    return;
                }
                g_inputHeight = h;

                // Only pixel heights are saved to the layout store, since they are saved as a
                // plain number.
                if (h.GridUnitType == GridUnitType.Pixel)
                {
                    Layout.Set("InputBox", h.Value);
                }

                // Also change other windows
                foreach (var page in mainWindow?.AllPages ?? [])
                {
                    if (page is PageCommonIRC p && p != this)
                    {
                        p.ElemInputRow?.Height = h;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every page; null until it is read from the layout or the user resizes an input
        /// box.
        /// </summary>
        static GridLength? g_inputHeight = null;

        /// <summary>
        /// Reads the saved "InputBox" height, as pixels, only when no shared height exists yet,
        /// then applies the shared height to this page's input row.
        /// </summary>
        protected virtual void ApplyLayout()
        {
            if (!g_inputHeight.HasValue)
            {
                var fromLayout = Layout.Get("InputBox");
                if (fromLayout.HasValue)
                {
                    g_inputHeight = new GridLength(fromLayout.Value, GridUnitType.Pixel);
                }
            }

            if (g_inputHeight.HasValue)
            {
                ElemInputRow?.Height = g_inputHeight.Value;
            }
        }
    }
}
