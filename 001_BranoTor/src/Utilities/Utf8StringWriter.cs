/*
 * A StringWriter reporting UTF-8, so XML written through it declares utf-8 instead of utf-16.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace BranoTor.Utilities
{
	public class Utf8StringWriter : StringWriter {
		public override Encoding Encoding {
			get { return Encoding.UTF8; }
		}
	}
}
