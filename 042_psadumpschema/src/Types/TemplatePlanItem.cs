namespace psadumpschema.Types
{
	/// <summary>
	/// A plan item offered by a plan, by name, with its value as the text.
	/// </summary>
	public class TemplatePlanItem : TextTypeEntity
	{
		public TemplatePlanItem( string name, string Value )
			: base( Value )
		{ this.name = name; }

		[PSAXml]
		public string name;
	}
}
