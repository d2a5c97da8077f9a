using System.Windows.Media;

namespace Melralia.SmartiU.Client.Update
{
	/// <summary>
	/// The program's own look, read from its settings file: MainView shows Logo when Use is set.
	/// </summary>
	static class CustomizeResouce
	{
		public static bool Use { get; set; }

		public static ImageSource Logo { get; set; }
	}
}
