/*
 * A WPF page that offers an incoming DCC file transfer and lets the user accept it, resume it or
 * open the received file. The constructor builds a DCCReceive with this page as its delegate.
 * Accepting through a save dialog, or resuming through an open dialog, stores the chosen path and
 * starts the transfer. CreateFile or AppendFile later open that path, and they throw if no path
 * has been chosen yet. Progress and text reach the bound controls through PropertyChanged, and a
 * successful OnFinished turns the button into Close, disposes the receiver and raises FileReady.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Markup;
using static IRCUtils.DCC;

namespace monochrome;

public partial class DCCReceivePage: UserControl, IDCCReceiveDelegate, IDisposable, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Held weakly so the page does not keep its server page alive; OnFinished and OnCancel resolve
    /// it and do nothing once it is gone.
    /// </summary>
    private readonly WeakReference<PageServer> m_owner;
    private readonly PreferencesData m_prefs;
    private readonly UInt64 m_fileSize;
    /// <summary>
    /// Set to null by cleanup; OnAccept and OnResume return early when it is null.
    /// </summary>
    private DCCReceive? m_receive;

    public String ButtonText {get; set; } = "Cancel";

    private String m_mainText = "";
    private String m_statusText = "";

    /// <summary>
    /// Stays null until a path is chosen by a dialog or by auto-accept; until then browse and open
    /// do nothing.
    /// </summary>
    private String? m_saveFileName;

    /// <summary>
    /// Cleared by Accept and OnResume so a second click cannot start the transfer twice.
    /// </summary>
    public bool PendingAccept {get; set;} = true;

    // Receiver
    public DCCReceivePage(PageServer owner, DCCDescription desc, UInt64 fileSize, PreferencesData prefs, bool _autoAcceptTrigger)
    {
        m_owner = new(owner);
        m_prefs = prefs;
        m_fileSize = fileSize;

        InitializeComponent();

        m_receive = new DCCReceive(owner.Connection, desc, this, prefs);

        // Auto accept?
        if(_autoAcceptTrigger)
        {
            // Auto-accept happens only when the receiver supplies a path; otherwise the page waits
            // for the user like a manual offer.
            String? savePath = m_receive.AutoAcceptFileName;
            if(savePath != null)
            {
                // This runs after m_receive is assigned, so the non-null assertion inside Accept
                // holds here.
                Accept(savePath);
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly because the field is nulled after the first dispose.
    /// </summary>
    void cleanup()
    {
        if(m_receive != null)
        {
            m_receive.Dispose();
            m_receive = null;
        }
    }

    public void Dispose()
    {
        cleanup();
    }

    public UInt64 FileSize => m_fileSize;

    public async Task<IDCCFileWriter> CreateFile()
    {
        String? fn = m_saveFileName;
        if(fn == null)
        {
            throw new InvalidOperationException();
        }

        // The file is created inside Task.Run so the caller's thread does not block on disk
        // access; File.Create truncates an existing file to zero length.
        return await Task.Run(() => { return new FileWriterImpl(System.IO.File.Create(fn)); });
    }

    public async Task<IDCCFileWriter> AppendFile()
    {
        String? fn = m_saveFileName;
        if(fn == null)
        {
            throw new InvalidOperationException();
        }

        // Append mode writes after the existing bytes, which matches the offset OnResume took from
        // this same file's length.
        return await Task.Run(() => { return new FileWriterImpl(System.IO.File.Open(fn, System.IO.FileMode.Append)); });
    }

    public void SetPercentDone(UInt32 percentDone)
    {
        this.PercentDone = percentDone;
        NotifyPropertyChanged("PercentDone");
    }

    public UInt32 PercentDone {get; set;}

    public String MainText
    {
        get
        {
            return m_mainText;
        }
        set
        {
            if(m_mainText != value)
            {
                m_mainText = value;
                NotifyPropertyChanged("MainText");
            }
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
            if(m_statusText != value)
            {
                m_statusText = value;
                NotifyPropertyChanged("StatusText");
            }
        }
    }

    public void OnFinished(Exception? e)
    {
        // The page flashes whether the transfer succeeded or failed; on failure nothing else
        // changes.
        Getters.Get<PageServer>(m_owner)?.mainWindow?.FlashPage(this, 2);
        if(e == null)
        {
            ButtonText = "Close";
            NotifyPropertyChanged("ButtonText");
            cleanup();

            FileReady = true;
            NotifyPropertyChanged("FileReady");
        }
    }

    public void SetProgress(UInt64 bytesTransferred)
    {

    }
    public void ToggleRunning(bool bRunning)
    {

    }

    public bool CanAcceptResume {get; set;}
    public bool FileReady {get; set;}

    public new event PropertyChangedEventHandler? PropertyChanged;
    private void NotifyPropertyChanged(String propertyName = "")
    {
        if(PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        if(m_receive == null || !PendingAccept)
        {
            return;
        }
        // The dialog is prefilled with the file name suggested by the receiver.
        SaveFileDialog sfd = new SaveFileDialog {FileName = m_receive.SaveDialogFileName};
        if(sfd.ShowDialog() == true)
        {
            Accept(sfd.FileName);
        }
    }

    private void Accept(String fn)
    {
            // The path is stored before Start so that CreateFile can find it when the receiver
            // asks for a file.
            m_saveFileName = fn;
            m_receive!.Start();
            PendingAccept = false;
            NotifyPropertyChanged("PendingAccept");
    }

    private void OnResume(object sender, RoutedEventArgs e)
    {
        if(m_receive == null || !PendingAccept)
        {
            return;
        }

        OpenFileDialog ofd = new OpenFileDialog
        {
            FileName = m_receive.SaveDialogFileName,
            CheckFileExists = true
        };
        if(ofd.ShowDialog() == true)
        {
            String filename = ofd.FileName;
            m_saveFileName = filename;

            Int64 size = 0;
            // The dialog requires an existing file, so Length is the count of bytes already
            // received; a 4096-byte partial file resumes from offset 4096.
            using(var f = System.IO.File.Open(filename, System.IO.FileMode.Append))
            {
                size = f.Length;
            }


            // Length is never negative, so the cast to unsigned keeps the value.
            m_receive.InitiateResume((UInt64) size);
            PendingAccept = false;
            NotifyPropertyChanged("PendingAccept");
        }

    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        if(m_saveFileName != null)
        {
            try
            {
                Shell.OpenContainingFolder(m_saveFileName);
            }
            catch(Exception ex)
            {
                // Shell errors are shown in the main text instead of escaping the click handler.
                MainText = ex.Message;
            }
        }
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        if(m_saveFileName != null)
        {
            try
            {
                Shell.OpenFile(m_saveFileName);
            }
            catch(Exception ex)
            {
                MainText = ex.Message;
            }

        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Closing goes through the owner's main window, so nothing happens if the owner has been
        // collected.
        Getters.Get<PageServer>(m_owner)?.mainWindow?.ClosePage(this);
    }

}
