// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.IO
{
	/// <summary>Receives the messages a reader or writer gives while it works.</summary>
	public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

	/// <summary>How serious a message of a reader or writer is.</summary>
	public enum NotificationType
	{
		None,
		NotImplemented,
		Warning,
		Error,
	}

	/// <summary>One message of a reader or writer, with the fault that caused it, if any.</summary>
	public class NotificationEventArgs : EventArgs
	{
		public string Message { get; }

		public NotificationType NotificationType { get; }

		public Exception Exception { get; }

		public NotificationEventArgs(string message, NotificationType notificationType = NotificationType.None, Exception exception = null)
		{
			Message = message;
			NotificationType = notificationType;
			Exception = exception;
		}
	}

	/// <summary>The options of a drawing reader.</summary>
	public class CadReaderConfiguration
	{
		/// <summary>Keep the records of entities of an unknown kind, so that a save writes them back out.</summary>
		public bool KeepUnknownEntities { get; set; }

		/// <summary>Keep the records of objects of an unknown kind, so that a save writes them back out.</summary>
		public bool KeepUnknownNonGraphicalObjects { get; set; }
	}

	public class DxfReaderConfiguration : CadReaderConfiguration
	{
	}

	public class DwgReaderConfiguration : CadReaderConfiguration
	{
		/// <summary>Leave out the proxy graphics that an entity carries (groups 92/310).</summary>
		public bool IgnoreProxyGraphics { get; set; }
	}

	/// <summary>Switches of the readers that are global to the process.</summary>
	public static class DalmerixReadOptions
	{
		/// <summary>Build the objects of a file on several threads once its records are read.</summary>
		public static bool ParallelObjects { get; set; } = true;
	}

	/// <summary>Progress of the readers and writers: stage ("read", "build", "write"), done, total.</summary>
	public static class DalmerixProgress
	{
		public static Action<string, long, long> Step { get; set; }

		internal static void Report(string stage, long done, long total) => Step?.Invoke(stage, done, total);
	}
}
