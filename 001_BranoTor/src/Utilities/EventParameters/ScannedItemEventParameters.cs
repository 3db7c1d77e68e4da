/*
 * Event data for a scan: the barcode text and a string naming where it came from.
 */
using System;

namespace BranoTor.Utilities.EventParameters
{
	public class ScannedItemEventParameters : EventArgs
	{
		public string Source { get; }
		public string Barcode { get; }

		public ScannedItemEventParameters(string source, string barcode)
		{
			Source = source;
			Barcode = barcode;
		}
	}
}
