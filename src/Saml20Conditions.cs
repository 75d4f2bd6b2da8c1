using System;
using System.Xml;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.Globalization;

namespace MinoTia.Security.Saml20
{
	// Mapped to saml:ConditionsType
	//<complexType name="ConditionsType">
	//  <choice minOccurs="0" maxOccurs="unbounded">
	//    <element ref="saml:Condition"/>
	//    <element ref="saml:AudienceRestriction"/>
	//  </choice>
	//  <attribute name="NotBefore" type="dateTime" use="optional"/>
	//  <attribute name="NotOnOrAfter" type="dateTime" use="optional"/>
	//</complexType>  
	public class Saml20Conditions
	{
		/// <summary>
		/// Defaults are MinValue and MaxValue, meaning no lower or upper time limit; WriteXml omits
		/// an attribute still at its default.
		/// </summary>
		private DateTime		notBefore;
		private DateTime		notOnOrAfter;
		private bool			isReadOnly;
		private readonly ImmutableCollection<Saml20Condition> conditions;

		public Saml20Conditions()
		{
			notBefore	= DateTime.MinValue.ToUniversalTime();
			notOnOrAfter= DateTime.MaxValue.ToUniversalTime();

			conditions	= new ImmutableCollection<Saml20Condition>();
		}

		public Saml20Conditions(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
		{
			notBefore	= DateTime.MinValue.ToUniversalTime();
			notOnOrAfter= DateTime.MaxValue.ToUniversalTime();

			conditions	= new ImmutableCollection<Saml20Condition>();

			ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
		}

		public DateTime NotBefore
		{
			get { return this.notBefore; }
			set
			{
				if (isReadOnly)
				{
					throw new InvalidOperationException("Object is Read-Only");
				}

				this.notBefore = value;
			}
		}

		public DateTime NotOnOrAfter
		{
			get { return this.notOnOrAfter; }
			set
			{
				if (isReadOnly)
				{
					throw new InvalidOperationException("Object is Read-Only");
				}

				this.notOnOrAfter = value;
			}
		}

		public IList<Saml20Condition> Conditions
		{
			get { return this.conditions; }
		}

		/// <summary>
		/// Freezes each condition and the condition list; the two time setters also check the flag.
		/// </summary>
		public void MakeReadOnly()
		{
			if (!isReadOnly)
			{
				foreach (Saml20Condition condition in conditions)
				{
					condition.MakeReadOnly();
				}
				conditions.MakeReadOnly();

				isReadOnly = true;
			}
		}

		public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// <element name="Conditions" type="saml:ConditionsType"/>
			// <complexType name="ConditionsType">
			// <choice minOccurs="0" maxOccurs="unbounded">
			// <element ref="saml:Condition"/>
			// <element ref="saml:AudienceRestriction"/>
			// </choice>
			// <attribute name="NotBefore" type="dateTime" use="optional"/>
			// <attribute name="NotOnOrAfter" type="dateTime" use="optional"/>
			// </complexType>

			string notBeforeAttribute = reader.GetAttribute(Saml20Constants.Attributes.NotBefore);
			if (!string.IsNullOrEmpty(notBeforeAttribute))
			{
				// Parsed with the invariant culture, a "Z" value straight to UTC; ToUniversalTime
				// treats a value without a zone as local time.
				this.notBefore = DateTime.Parse(notBeforeAttribute, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal).ToUniversalTime();
			}
			string notOnOrAfterAttribute = reader.GetAttribute(Saml20Constants.Attributes.NotOnOrAfter);
			if (!string.IsNullOrEmpty(notOnOrAfterAttribute))
			{
				this.notOnOrAfter = DateTime.Parse(notOnOrAfterAttribute, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal).ToUniversalTime();
			}

			// Treat the <Conditions/> as Always True
			if (reader.IsEmptyElement)
			{
				reader.MoveToContent();
				reader.Read();
				return;
			}

			// advance to first possible child element
			reader.MoveToContent();
			reader.Read();

			string elementName;
			Saml20Condition condition;
			while (reader.IsStartElement())
			{
				// Captured before loading, because a successful load moves the reader and the name
				// is needed for the error text.
				elementName = reader.LocalName;

				condition = serializer.LoadCondition(reader, keyInfoSerializer, outOfBandTokenResolver);
				// A null from the serializer means an unrecognised condition element; the whole
				// Conditions block is rejected rather than dropping it.
				if (condition == null)
				{
					throw new SecurityTokenException(string.Format("Unable to load '<{0}>' element inside the <saml:Conditions> element.", elementName));
				}

				this.conditions.Add(condition);
			}

			reader.ReadEndElement();
		}

		public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			writer.WriteStartElement("Conditions", Saml20Constants.ASSERTION);

			if (this.notBefore != DateTime.MinValue.ToUniversalTime())
			{
				// Written in UTC with millisecond precision, e.g. 2:05:09.5 PM UTC becomes
				// "...T14:05:09.500Z"; a local time is converted first.
				writer.WriteAttributeString(Saml20Constants.Attributes.NotBefore, this.notBefore.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", DateTimeFormatInfo.InvariantInfo));
			}
			if (this.notOnOrAfter != DateTime.MaxValue.ToUniversalTime())
			{
				writer.WriteAttributeString(Saml20Constants.Attributes.NotOnOrAfter, this.notOnOrAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", DateTimeFormatInfo.InvariantInfo));
			}

			for (int index = 0; index < this.conditions.Count; index++)
			{
				this.conditions[index].WriteXml(writer, tokenSerializer);
			}

			writer.WriteEndElement();
		}
	}
}
