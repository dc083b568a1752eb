/*
 * Builds a serializable product assembly from a parsed part file. FromPartFile copies the file's
 * name, ID and quantity, then AddComponentsFromPartList turns each part into a ProductComponent
 * through FromPart and appends it with AddComponent. Null components are skipped, so the list
 * holds only built components.
 */
using SOLRIRO.CO;
using SOLRIRO.Final;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SOLRIRO.ASMS2 {
	class ProductAssembly {
		public string Name { get; set;}
		public string Icon { get; set; }
		public string ExternalRef { get; set; }
		public int Quantity { get; set; }
		/// <summary>
		/// With XmlElement on a list, XmlSerializer writes each component as a repeated Components
		/// element with no wrapping element.
		/// </summary>
		[XmlElement(ElementName = "Components")]
		public List<ProductComponent> Components { get; set; }
		public static ProductAssembly FromPartFile( PartFile partf ) {
            if (partf != null && partf.PartFileProperties != null && partf.PartList != null ) {
				// A parsed quantity below 1, such as 0 or -2, is raised to 1.
				int nquantity = SF.Int( partf.PartFileProperties.PartFQty ); if ( nquantity < 1 ) nquantity = 1;
                ProductAssembly pa = new ProductAssembly { Name = partf.PartFileProperties.PartFName, ExternalRef = partf.ID, Quantity = nquantity };
				pa.AddComponentsFromPartList( partf.PartList );
				return pa;
			}
			return null;
		}
		public int AddComponentsFromPartList( PartList partList ) {
			int nret = 0;
			foreach ( Part p in partList.parts ) {
				ProductComponent pc = ProductComponent.FromPart( p );
				// Only components AddComponent accepts are counted, so a rejected part adds 0.
				if ( AddComponent(pc) > 0) nret++;
			}
			return nret;
		}
		int AddComponent( ProductComponent c ) {
			if ( c != null  ) {
				if ( Components == null ) Components = new List<ProductComponent>();
				Components.Add( c );
				return Components.Count;
			}
			return 0;
		}
	}
	class ProductComponent {
		public string Name { get; set; }
		public string ExternalRef { get; set; }
		public string Quantity { get; set; }
		public string Width { get; set; }
		public string Length { get; set; }
		public string Thickness { get; set; }
		public string Type { get; set; }
		[XmlElement(ElementName = "Operations")]
		public List<string> Operations { get; set; }
		public static ProductComponent FromPart(Part part) {
			if ( part != null && part.IsEmpty == false ) {
                ProductComponent pc = new ProductComponent { Name = part.Ref, ExternalRef = part.ID, Length = part.L, Width = part.W, Thickness = part.LPZ, Quantity = part.Qty, Type = "PART"   };
				// Every component gets CUTTING; EDGEBANDING is added only for parts with edging.
				pc.Operations = new List<string> { "CUTTING" };
				if ( part.HasEdging ) pc.Operations.Add( "EDGEBANDING" );
				return pc;
			}
			return null;
		}
	}
}
