/*
 * Base for view models that raises property-change notifications and reads the active theme from
 * an application resource.
 */
using System.ComponentModel;
using System.Windows;

namespace Circuit.Metro.ViewModels
{
	/// <summary>
	/// Simple base for common NotifyPropertyChanged boilerplate.
	/// </summary>
	public abstract class ViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(string propertyName)
		{
			// The local copy keeps a concurrent unsubscribe from nulling the handler between the
			// check and the call.
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		public bool IsLightTheme
		{
			get
			{
				var visibility =
					(Visibility)Application.Current.Resources["PhoneLightThemeVisibility"];
				return visibility == Visibility.Visible;
			}
		}
	}
}
