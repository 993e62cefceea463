/*
 * Holds one channel member's nick, prefix, host and away state for data binding, and raises
 * PropertyChanged so bound views refresh the combined display text and the brush picked by the
 * away state.
 */
using System.ComponentModel;
using System.Numerics;
using System.Windows;
using System.Windows.Media;


namespace monochrome
{
    internal class ChannelUserData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public required string Nick { get; set;}
        public required string Prefix { get; set;}
        public string? UserHost { get; set; }
        public string Display => Prefix + Nick;
        public bool Enabled => true;
        public bool Away { get; set; } = false;
        /// <summary>
        /// Both brushes must be set at creation; Foreground switches between them.
        /// </summary>
        public required Brush BrushNormal;
        public required Brush BrushAway;
        public Brush Foreground => Away ? BrushAway : BrushNormal;
        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The Nick and Prefix setters do not notify, so callers must call this after changing
        /// either one for Display to refresh.
        /// </summary>
        public void displayChanged()
        {
            NotifyPropertyChanged("Display");
        }
        /// <summary>
        /// Notifies only when the state actually changes; Foreground is raised as well because it
        /// is computed from Away and has no setter of its own.
        /// </summary>
        public void setAway(bool isAway)
        {
            if (isAway != Away)
            {
                Away = isAway;
                NotifyPropertyChanged("Away");
                NotifyPropertyChanged("Foreground");
            }
        }
    }
}
