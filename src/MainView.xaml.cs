/*
 * Code-behind for the upgrade window: Loaded starts the view model held in DataContext, each
 * Message change scrolls the log box to its end, and mouse presses drag the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.ComponentModel;

namespace Melralia.SmartiU.Client.Update
{
	public partial class MainView : Window
	{
		public MainView()
		{
			InitializeComponent();
		}

		public MainView(object[] args)
			: this()
		{ 
		}

		void OnLoaded(object sender, RoutedEventArgs e)
		{
			MainViewModel2 model = this.DataContext as MainViewModel2;
			model.Start();

			model.PropertyChanged += new PropertyChangedEventHandler(OnPropertyChanged);

			// Start runs Initialize first, and Initialize is what fills CustomizeResouce, so this
			// check must stay after model.Start().
			if (CustomizeResouce.Use && CustomizeResouce.Logo != null)
				_logo.Source = CustomizeResouce.Logo;
		}

		void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Message")
			{
				_textbox.CaretIndex = _textbox.Text.Length;
				_textbox.ScrollToEnd();
			}
		}

		private void OnGridLoaded(object sender, RoutedEventArgs e)
		{
			this.MouseDown +=
			(a, ad) =>
			{
				try
				{
					DragMove();
				}
				catch
				{
				}
			};
		}
	}
}
