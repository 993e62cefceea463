using System;
using System.Windows.Controls;

namespace monochrome
{
	/// <summary>
	/// This class allows a UserControl to be used as an IPage.
	/// </summary>
	internal class WrapPage : IPage, IDisposable
	{
		private UserControl m_page;

		public UserControl Page { get { return m_page; } }

		public WrapPage(UserControl p)
		{
			this.m_page = p;
		}

		/// <summary>
		/// The same control is returned every time; no new view is built.
		/// </summary>
		UserControl IPage.PrepareView()
		{
			return this.m_page;
		}

		/// <summary>
		/// Nothing to do, since the view is owned by this wrapper.
		/// </summary>
		void IPage.RecycleView(UserControl view)
		{
		}

		/// <summary>
		/// Disposes the wrapped control only if it implements IDisposable.
		/// </summary>
		void IDisposable.Dispose()
		{
			(this.m_page as IDisposable)?.Dispose();
		}
	}
}
