// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>The drawing's properties: title, author, dates and custom entries.</summary>
	public class CadSummaryInfo
	{
		public string Title { get; set; } = "";
		public string Subject { get; set; } = "";
		public string Author { get; set; } = "";
		public string Keywords { get; set; } = "";
		public string Comments { get; set; } = "";
		public string LastSavedBy { get; set; } = "";
		public string RevisionNumber { get; set; } = "";
		public DateTime CreatedDate { get; set; } = DateTime.Now;
		public DateTime ModifiedDate { get; set; } = DateTime.Now;
		public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
	}
}
