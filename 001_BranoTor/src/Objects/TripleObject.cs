namespace BranoTor.Objects
{
	// A row of a TripleRowCell list.
	public class TripleObject
	{
		public string One { get; set; }
		public string Two { get; set; }
		public string Three { get; set; }
	}
}
