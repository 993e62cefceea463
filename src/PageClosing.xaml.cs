using System;
using System.Windows;
using System.Windows.Controls;

namespace monochrome
{
	/// <summary>
	/// This object can be created by MainWindow.CreateClosingPage.
	/// This object can be constructed directly as well.
	/// </summary>
	public partial class PageClosing : UserControl
	{
		/// <summary>
		/// The window this page belongs to.
		/// </summary>
		public required WeakReference<MainWindow> m_window;

		/// <summary>
		/// Construct instance using XAML.
		/// </summary>
		public PageClosing()
		{
			this.InitializeComponent();
		}

		private void OnButtonClose(object sender, RoutedEventArgs e)
		{
			// If the window has already been collected, both buttons do nothing.
			if (this.m_window.TryGetTarget(out MainWindow? w))
				w.Close();
		}

		private void OnButtonCancel(object sender, RoutedEventArgs e)
		{
			if (this.m_window.TryGetTarget(out MainWindow? w))
				w.ClosePage(this);
		}

		/// <summary>
		/// Focusing Close lets Enter confirm closing at once.
		/// </summary>
		public void SetDefaultFocus()
		{
			btnClose.Focus();
		}
	}
}
