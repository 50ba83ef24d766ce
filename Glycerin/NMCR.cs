// Class for Nitro MultiCell Reader
namespace Glycerin {
	using System.IO;
	
	class NMCR : NitroFile {
		/// <summary>
		/// Only the header is checked against "RCMN", and no sections are parsed.
		/// </summary>
		public NMCR (BinaryReader reader) : base(reader, "RCMN") {
		}
	}
}
