// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. The binary DWG codec is a plain stand-in: DwgWriter stores the document as the
// library's own DXF text, opened by a comment that marks it, and DwgReader reads only such files.
using ACadSharp.IO.DXF;

namespace ACadSharp.IO
{
	/// <summary>Saves a drawing to a .dwg path (as the library's own DXF text; see the top of the file).</summary>
	public class DwgWriter : DxfWriter
	{
		readonly Stream _stream;

		public DwgWriter(string filename, CadDocument document) : this(File.Create(filename), document, true) { }

		public DwgWriter(Stream stream, CadDocument document) : this(stream, document, false) { }

		DwgWriter(Stream stream, CadDocument document, bool ownsStream) : base(stream, document, ownsStream) { _stream = stream; }

		public override void Write()
		{
			using (var w = new DxfStreamWriter(_stream)) w.Write(999, DWG.DwgFileCheck.Marker);
			base.Write();
		}

		public static new void Write(string filename, CadDocument document, NotificationEventHandler notification = null)
		{
			using var w = new DwgWriter(filename, document);
			w.OnNotification += notification;
			w.Write();
		}
	}
}
