// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. The binary DWG codec is a plain stand-in: DwgWriter stores the document as the
// library's own DXF text, marked as such on its first line, and DwgReader reads that back; any
// other file (a real binary DWG, recognised by its AC10xx magic, or a foreign DXF) is refused
// with a clear error.
using ACadSharp.IO.DWG;
using ACadSharp.IO.DXF;

namespace ACadSharp.IO
{
	/// <summary>A preview image a drawing file carries: a BMP (device-independent bitmap) or a PNG.</summary>
	public class DwgPreview
	{
		public enum PreviewType
		{
			Bmp = 2,
			Png = 6,
		}

		public PreviewType Code { get; }

		public byte[] RawImage { get; }

		public DwgPreview(PreviewType code, byte[] rawImage)
		{
			Code = code;
			RawImage = rawImage;
		}
	}

	/// <summary>Reads a drawing saved by <see cref="DwgWriter"/>.</summary>
	public class DwgReader : IDisposable
	{
		readonly Stream _stream;
		readonly string _name;

		public DwgReaderConfiguration Configuration { get; set; } = new DwgReaderConfiguration();

		public event NotificationEventHandler OnNotification;

		public DwgReader(string filename)
		{
			_stream = File.OpenRead(filename);
			_name = filename;
		}

		public static CadDocument Read(string filename, DwgReaderConfiguration configuration = null, NotificationEventHandler notification = null)
		{
			using var r = new DwgReader(filename);
			if (configuration != null) r.Configuration = configuration;
			r.OnNotification += notification;
			return r.Read();
		}

		public CadDocument Read()
		{
			var reader = Open();
			reader.ReadRecords();
			var doc = reader.Build();
			if (Configuration.IgnoreProxyGraphics)
				foreach (var b in doc.BlockRecords)
					foreach (var e in b.Entities) e.ProxyGeometries.Clear();
			return doc;
		}

		/// <summary>The preview image the file carries, or null when it has none.</summary>
		public DwgPreview ReadPreview()
		{
			var reader = Open();
			reader.ReadRecords();
			var t = reader.Thumbnail?.FirstOrDefault();
			if (t == null) return null;
			var bytes = t.Pairs.Where(p => p.Code == 310).SelectMany(p => p.AsBinary).ToArray();
			bool png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G';
			return new DwgPreview(png ? DwgPreview.PreviewType.Png : DwgPreview.PreviewType.Bmp, bytes);
		}

		/// <summary>Checks the file's first bytes and opens its text; a file of another kind is refused.</summary>
		DxfDocumentReader Open()
		{
			var head = new byte[128];
			int n = _stream.Read(head, 0, head.Length);
			DwgFileCheck.Check(head, n, _name);
			var rest = new MemoryStream();
			rest.Write(head, 0, n);
			_stream.CopyTo(rest);
			rest.Position = 0;
			return new DxfDocumentReader(new DxfStreamReader(rest), Configuration, this, (s, e) => OnNotification?.Invoke(s, e));
		}

		public void Dispose() => _stream.Dispose();
	}
}
