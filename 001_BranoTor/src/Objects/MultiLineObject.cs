namespace BranoTor.Objects
{
	// A row of a MultiLineText list.
	public class MultiLineObject
	{
		public string Text { get; set; }
	}
}
