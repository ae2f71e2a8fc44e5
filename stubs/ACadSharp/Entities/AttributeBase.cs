// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
	/// <summary>What attribute definitions and attributes share: a tag, flags and, for multi-line ones, an MText.</summary>
	public abstract partial class AttributeBase : TextEntity
	{
		public string Tag { get; set; } = string.Empty;

		public AttributeFlags Flags { get; set; }

		public AttributeType AttributeType { get; set; } = AttributeType.SingleLine;

		public string Prompt { get; set; } = string.Empty;

		/// <summary>The text of a multi-line attribute.</summary>
		public MText MText { get; set; }

		public override CadObject Clone()
		{
			var c = (AttributeBase)base.Clone();
			c.MText = (MText)MText?.Clone();
			return c;
		}
	}

	/// <summary>The tag, prompt and default value of an attribute in a block.</summary>
	public partial class AttributeDefinition : AttributeBase
	{
		public override string ObjectName => "ATTDEF";
	}

	/// <summary>The value of an attribute on one insert.</summary>
	public partial class AttributeEntity : AttributeBase
	{
		public AttributeEntity() { }

		/// <summary>An attribute that takes the text, placement and properties of a definition.</summary>
		public AttributeEntity(AttributeDefinition definition)
		{
			Layer = definition.Layer; Color = definition.Color; LineType = definition.LineType;
			LineTypeScale = definition.LineTypeScale; LineWeight = definition.LineWeight;
			Transparency = definition.Transparency; IsInvisible = definition.IsInvisible;
			Value = definition.Value; InsertPoint = definition.InsertPoint; AlignmentPoint = definition.AlignmentPoint;
			Height = definition.Height; Rotation = definition.Rotation; WidthFactor = definition.WidthFactor;
			ObliqueAngle = definition.ObliqueAngle; Style = definition.Style; Mirror = definition.Mirror;
			HorizontalAlignment = definition.HorizontalAlignment; VerticalAlignment = definition.VerticalAlignment;
			Normal = definition.Normal; Thickness = definition.Thickness;
			Tag = definition.Tag;
			Flags = definition.Flags;
			AttributeType = definition.AttributeType;
			MText = (MText)definition.MText?.Clone();
		}

		public override string ObjectName => "ATTRIB";
	}

	[Flags]
	public enum AttributeFlags
	{
		None = 0,
		Hidden = 1,
		Invisible = Hidden,
		Constant = 2,
		Verify = 4,
		Verification = Verify,
		Preset = 8,
	}

	public enum AttributeType
	{
		SingleLine = 1,
		MultiLine = 2,
		ConstantMultiLine = 4,
	}
}
