using System;

namespace Melralia.SmartiU.Client.Update
{
	/// <summary>
	/// How much of the file being downloaded has arrived: Current and Total in KB.
	/// </summary>
	class DownloadChangedEventArgs : EventArgs
	{
		public DownloadChangedEventArgs(long current, long total)
		{
			Current = current;
			Total = total;
		}

		public long Current { get; private set; }

		public long Total { get; private set; }
	}

	class DownloadProgressMessageEventArgs : EventArgs
	{
	}
}
