namespace Briderix.Mail
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// Defines the Content-Disposition data for a part.
	/// </summary>
	public class ContentDisposition : System.Net.Mime.ContentDisposition, ICloneable {
		#region Constructor
		/// <summary>
		/// Constructs a ContentDisposition object.
		/// </summary>
		public ContentDisposition() {}

		/// <summary>
		/// Constructs a ContentDisposition object based on the string representation of a content-disposition.
		/// </summary>
		/// <param name="body">The body of the Content-Disposition header.</param>
		public ContentDisposition(string body) : base(body){}
		#endregion
		#region Properties
		/// <summary>
		/// Gets or sets the file name property.
		/// </summary>
		public string FileName{
			get{
				// The getter decodes encoded words, while the setter stores the raw value given.
				return HeaderField.DecodeWords(base.FileName);
			}

			set{
				base.FileName=value;
			}
		}



		#endregion
		#region Methods
		/// <summary>
		/// Creates a formatted header-field value.
		/// </summary>
		/// <returns>A string ContentDisposition.</returns>
		public override string ToString(){
			// The stored text is passed through the encoded-word decoder before it is returned.
			return HeaderField.DecodeWords(StringRepresentation);
		}


		/// <summary>
		/// Creates an object that is a copy of the current instance. 
		/// </summary>
		/// <returns>An object that is a copy of the current instance. </returns>
		public object Clone(){

			// Builds the copy from the undecoded text, so the file name is reparsed as stored.
			return new ContentDisposition(StringRepresentation);
		}

		private string StringRepresentation{
			get{
				StringBuilder den=new StringBuilder();
				den.Append(this.DispositionType.ToString());
				// The filename parameter is written only when a name is set, always in quotes.
				if(!String.IsNullOrEmpty(base.FileName))
					den.Append("; filename=\""+base.FileName+"\"");
				//otherparams:
				if(CreationDate.Ticks!=0)//Default
					den.Append("; creation-date=\""+HeaderDictionary.FormatDate(CreationDate)+"\"");
				// The base class reports -1 when no size was given, so size is written only when
				// one was set.
				if(Size!=-1)//Default
					den.Append("; size="+Size.ToString());
				// A zero tick count means the date was never set.
				if(ModificationDate.Ticks!=0)//Default
					den.Append("; modification-date=\""+HeaderDictionary.FormatDate(ModificationDate)+"\"");
				return den.ToString();
			}
		}
		#endregion
	}
}
