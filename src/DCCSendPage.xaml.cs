/*
 * A WPF page for an outgoing DCC file transfer that owns an already-open FileStream. The
 * constructor creates a DCCSend with this page as its delegate and the stream's length as the
 * size. OpenFile hands that stream to the sender. A successful finish disposes both the sender and
 * the stream and relabels Cancel as Close, while a failure enables Resend, which reuses the same
 * DCCSend.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Markup;
using static IRCUtils.DCC;

namespace monochrome;

public partial class DCCSendPage: UserControl, IDisposable, IDCCSendDelegate, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Weak, so the page does not keep the server page alive.
    /// </summary>
    private readonly WeakReference<PageServer>? m_owner;
    /// <summary>
    /// Owned by the page; it stays open after a failed send so a resend can read it again.
    /// </summary>
    private System.IO.FileStream? m_file;
    private DCCSend? m_send;

    public String CancelText {get; set; } = "Cancel";

    String m_statusText = "";
    String m_mainText = "";

    // Sender
    public DCCSendPage(PageServer owner, System.IO.FileStream file, DCCDescription desc)
    {
        m_owner = new(owner);
        m_file = file;

        InitializeComponent();

        this.m_send = new DCCSend(owner.Connection, desc, this, (UInt64) file.Length);
    }

    void cleanup()
    {
        if(m_send != null)
        {
            // The sender is disposed before the stream it reads from.
            m_send.Dispose();
            m_send = null;
        }

        if(m_file != null)
        {
            m_file.Dispose();
            m_file = null;
        }

    }

    public void Dispose()
    {
        cleanup();
    }

    public async Task<IDCCFileReader> OpenFile()
    {
        if(m_file == null)
        {
            // After a successful finish, cleanup has nulled the stream, so later calls throw.
            throw new InvalidOperationException();
        }
        return FileReaderImpl.Wrap(m_file);
    }

    public void OnFinished(Exception? e)
    {
        if(e == null)
        {
            this.cleanup();
            CancelText = "Close";
            NotifyPropertyChanged("CancelText");
        }
        else
        {
            this.CanResend = true;
            NotifyPropertyChanged("CanResend");
        }
    }

    public String StatusText
    {
        get
        {
            return m_statusText;
        }
        set
        {
            // Unlike the receive page, this setter raises the notification even when the value is
            // unchanged.
            m_statusText = value;
            NotifyPropertyChanged("StatusText");
        }
    }

    public String MainText
    {
        get
        {
            return m_mainText;
        }
        set
        {
            m_mainText = value;
            NotifyPropertyChanged("MainText");
        }
    }

    public UInt32 PercentDone {get; set;}

    public void SetPercentDone(UInt32 percentDone)
    {
        PercentDone = percentDone;
        NotifyPropertyChanged("PercentDone");
    }

    public void SetProgress(UInt64 bytesTransferred)
    {

    }
    public void ToggleRunning(bool bRunning)
    {

    }

    public new event PropertyChangedEventHandler? PropertyChanged;
    private void NotifyPropertyChanged(String propertyName = "")
    {
        if(PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Getters.Get<PageServer>(m_owner)?.mainWindow?.ClosePage(this);
    }

    // resending
    public bool CanResend {get; set;}
    private void OnResend(object sender, RoutedEventArgs e)
    {
        if(CanResend)
        {
            // The flag is cleared before Resend, so a second click cannot start a second resend.
            CanResend = false;
            NotifyPropertyChanged("CanResend");
            m_send?.Resend();
        }
    }
}
