// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.IO.DXF;

namespace ACadSharp.IO
{
	/// <summary>Writes a drawing as an ASCII DXF file.</summary>
	public class DxfWriter : IDisposable
	{
		readonly Stream _stream;
		readonly CadDocument _document;
		readonly bool _ownsStream;

		public event NotificationEventHandler OnNotification;

		/// <summary>A preview image the file carries in its THUMBNAILIMAGE section, or null.</summary>
		public DwgPreview Preview { get; set; }

		public DxfWriter(string filename, CadDocument document) : this(File.Create(filename), document, true) { }

		public DxfWriter(Stream stream, CadDocument document) : this(stream, document, false) { }

		protected DxfWriter(Stream stream, CadDocument document, bool ownsStream)
		{
			_stream = stream;
			_document = document;
			_ownsStream = ownsStream;
		}

		public virtual void Write()
		{
			using var w = new DxfStreamWriter(_stream);
			var c = new DxfContext(_document, this, (s, e) => OnNotification?.Invoke(s, e));
			new DxfDocumentWriter(w, _document, c, Preview).Write();
		}

		public static void Write(string filename, CadDocument document, NotificationEventHandler notification = null)
		{
			using var w = new DxfWriter(filename, document);
			w.OnNotification += notification;
			w.Write();
		}

		public void Dispose()
		{
			if (_ownsStream) _stream.Dispose();
		}
	}
}
