// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.IO.DXF;

namespace ACadSharp.IO
{
	/// <summary>Reads a drawing from an ASCII DXF file.</summary>
	public class DxfReader : IDisposable
	{
		readonly Stream _stream;

		public DxfReaderConfiguration Configuration { get; set; } = new DxfReaderConfiguration();

		public event NotificationEventHandler OnNotification;

		public DxfReader(string filename) { _stream = File.OpenRead(filename); }

		public CadDocument Read()
		{
			var reader = new DxfDocumentReader(new DxfStreamReader(_stream), Configuration, this, (s, e) => OnNotification?.Invoke(s, e));
			reader.ReadRecords();
			return reader.Build();
		}

		public static CadDocument Read(string filename, NotificationEventHandler notification = null)
		{
			using var r = new DxfReader(filename);
			r.OnNotification += notification;
			return r.Read();
		}

		public void Dispose() => _stream.Dispose();
	}
}
