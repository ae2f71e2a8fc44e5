// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls. The binary DWG codec is a plain stand-in (see DwgReader): this check lets
// through only the DXF text that DwgWriter writes and refuses a real binary DWG with a clear error.
using System.Text;
using ACadSharp.Exceptions;

namespace ACadSharp.IO.DWG
{
	internal static class DwgFileCheck
	{
		/// <summary>The comment that opens every file <see cref="DwgWriter"/> writes.</summary>
		public const string Marker = "DWG stand-in of the drawing library: DXF text";

		/// <summary>Refuses the start of a file that is not the stand-in's DXF text.</summary>
		public static void Check(byte[] head, int count, string name)
		{
			string start = Encoding.ASCII.GetString(head, 0, count);
			if (start.StartsWith("AC10") || start.StartsWith("AC1."))
				throw new DwgNotSupportedException($"{name} is a binary DWG file ({start.Substring(0, Math.Min(6, start.Length))}): this build reads only drawings saved by the program itself (DWG stand-in, DXF text); open a DXF export of it instead.");
			if (!start.Contains(Marker))
				throw new DwgNotSupportedException($"{name} is not a drawing saved by the program (DWG stand-in, DXF text); open DXF files as .dxf.");
		}
	}
}
