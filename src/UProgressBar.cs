using System.Windows.Controls;

namespace Melralia.SmartiU.Client.Update
{
	/// <summary>
	/// The window's progress bar.
	/// </summary>
	class UProgressBar : ProgressBar
	{
	}
}
