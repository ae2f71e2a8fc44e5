// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.IO.DXF;

namespace ACadSharp.IO
{
	/// <summary>Reads a drawing from an ASCII DXF file.</summary>
	public class DxfReader : IDisposable
	{
		readonly Stream _stream;
		readonly bool _ownsStream;

		public DxfReaderConfiguration Configuration { get; set; } = new DxfReaderConfiguration();

		public event NotificationEventHandler OnNotification;

		public DxfReader(string filename) : this(File.OpenRead(filename)) { _ownsStream = true; }

		public DxfReader(Stream stream) { _stream = stream; }

		public DxfReader(string filename, NotificationEventHandler notification) : this(filename) { OnNotification += notification; }

		public CadDocument Read()
		{
			var reader = new DxfDocumentReader(new DxfStreamReader(_stream), Configuration, this, (s, e) => OnNotification?.Invoke(s, e));
			reader.ReadRecords();
			return reader.Build();
		}

		public static CadDocument Read(string filename, NotificationEventHandler notification = null)
		{
			using var r = new DxfReader(filename, notification);
			return r.Read();
		}

		public void Dispose()
		{
			if (_ownsStream) _stream.Dispose();
		}
	}
}
