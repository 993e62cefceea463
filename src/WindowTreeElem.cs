/*
 * A node in the window tree shown by data binding, holding a display name, its page, a brush and
 * child nodes. Select, Rename and Recolor raise PropertyChanged so the tree view updates. AddChild
 * links a child to its parent through a weak reference.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.ComponentModel;
using System.Windows.Media;

namespace monochrome;

public class WindowTreeElem: System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Weak, so a child does not keep its parent alive; it is null for root nodes.
    /// </summary>
    private WeakReference<WindowTreeElem>? refParent;

    /// <summary>
    /// A plain field, so changing it raises no notification.
    /// </summary>
    public int FlashLevel;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void NotifyPropertyChanged(String propertyName = "")
    {
        if(PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public required String Name {get; set;}
    public required IPage Content {get; set;}
    public required Brush Foreground {get; set;}

    public WindowTreeElem? Parent
    {
        get
        {
            WindowTreeElem? target = null;
            refParent?.TryGetTarget(out target);
            return target;
        }
    }
    
    public ObservableCollection<WindowTreeElem> Items {get; set;} = new ObservableCollection<WindowTreeElem>();

    /// <summary>
    /// Setting this property directly does not notify; Select does, and only when it turns false to
    /// true.
    /// </summary>
    public bool IsSelected {get; set;}
    public void Select()
    {
        if(IsSelected)
        {
            return;
        }
        IsSelected = true;
        NotifyPropertyChanged("IsSelected");
    }

    public void Rename(String newName)
    {
        if(newName == Name)
        {
            return;
        }
        Name = newName;
        NotifyPropertyChanged("Name");
    }

    public void Recolor(Brush b)
    {
        Foreground = b;
        NotifyPropertyChanged("Foreground");
    }

    public void AddChild(WindowTreeElem elem)
    {
        // Parent is set only here, so a node added straight to Items reports a null Parent.
        elem.refParent = new WeakReference<WindowTreeElem>(this);
        Items.Add(elem);
    }
}
