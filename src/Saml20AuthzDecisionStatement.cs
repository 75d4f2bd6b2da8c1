/*
 * Models a SAML 2.0 authorization decision statement: a resource, a decision, one or more actions,
 * and optional evidence given as assertions, encrypted assertions, assertion ID references or
 * assertion URI references. ReadXml fills the fields from a reader positioned on the statement
 * element, and WriteXml writes them back, first checking that a resource and an action exist.
 * MakeReadOnly freezes the five lists and makes the Resource and Decision setters throw. The list
 * properties hand out the backing collections themselves, so callers fill a new statement by
 * adding to them. CreatePolicy passes straight to CreateSubjectPolicy.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;

namespace MinoTia.Security.Saml20
{
	// saml-schema-assertion-2.0.xsd
	//<element name="AuthzDecisionStatement" type="saml:AuthzDecisionStatementType"/>
	//<complexType name="AuthzDecisionStatementType">
	//  <complexContent>
	//    <extension base="saml:StatementAbstractType">
	//      <sequence>
	//        <element ref="saml:Action" maxOccurs="unbounded"/>
	//        <element ref="saml:Evidence" minOccurs="0"/>
	//      </sequence>
	//      <attribute name="Resource" type="anyURI" use="required"/>
	//      <attribute name="Decision" type="saml:DecisionType" use="required"/>
	//    </extension>
	//  </complexContent>
	//</complexType>        

	public class Saml20AuthzDecisionStatement : Saml20Statement
	{
		private string									resource;
		private DecisionType							decisionType;
		/// <summary>
		/// ReadXml throws if no action is read, and WriteXml throws if this list is empty.
		/// </summary>
		private readonly ImmutableCollection<Saml20Action>		actions					= new ImmutableCollection<Saml20Action>();
		/// <summary>
		/// These four evidence lists are exclusive while reading: ReadXml throws as soon as a
		/// second kind of child appears inside Evidence.
		/// </summary>
		private readonly ImmutableCollection<Saml20Assertion>	assertionList			= new ImmutableCollection<Saml20Assertion>();
		private readonly ImmutableCollection<string>				assertionIDRefList		= new ImmutableCollection<string>();
		private readonly ImmutableCollection<Uri>				assertionURIRefList		= new ImmutableCollection<Uri>();
		private readonly ImmutableCollection<Saml20EncryptedAssertion>	encryptedAssertionList	= new ImmutableCollection<Saml20EncryptedAssertion>();
		/// <summary>
		/// Once set, it is never cleared, so the setters throw for the rest of the object's life.
		/// </summary>
		private bool									isReadOnly;

		/// <summary>
		/// Leaves resource null and the decision at Permit, the enum's zero member, so WriteXml
		/// throws until Resource is set and an action is added.
		/// </summary>
		public Saml20AuthzDecisionStatement()
		{
		}

		public Saml20AuthzDecisionStatement(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
		{
			ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
		}

		public override void MakeReadOnly()
		{
			// The guard makes a second call a no-op.
			if (!isReadOnly)
			{
				actions.MakeReadOnly();
				assertionList.MakeReadOnly();
				assertionIDRefList.MakeReadOnly();
				assertionURIRefList.MakeReadOnly();
				encryptedAssertionList.MakeReadOnly();

				isReadOnly = true;
			}
		}

		public string Resource
		{
			get {return this.resource;}
			set
			{
				if (isReadOnly)
				{
					throw new InvalidOperationException("The object is read-only.");
				}
				// ReadXml assigns the field directly, so this check covers only values set through
				// the property.
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentException("Resource value cannot be null or empty string.");
				}
				resource = value;
			}
		}

		public DecisionType Decision
		{
			get {return this.decisionType;}
			set
			{
				if (isReadOnly)
				{
					throw new InvalidOperationException("The object is read-only.");
				}
				decisionType = value;
			}
		}

		public IList<Saml20Action> Actions
		{
			// Returns the backing list, so additions land in the statement itself.
			get {return this.actions;}
		}

		public IList<Saml20Assertion> EvidenceAssertions
		{
			get {return this.assertionList;}
		}

		public IList<string> EvidenceAssertionIDs
		{
			get {return this.assertionIDRefList;}
		}

		public IList<Uri> EvidenceAssertionURIs
		{
			get {return this.assertionURIRefList;}
		}

		/// <summary>
		/// The policy holds the subject key claim sets and the subject's primary identity.
		/// </summary>
		public override IAuthorizationPolicy CreatePolicy(ClaimSet issuer, Saml20Assertion assertion, Saml20SecurityTokenAuthenticator tokenAuthenticator)
		{
			return CreateSubjectPolicy(issuer, assertion, tokenAuthenticator);
		}

		/// <summary>
		/// Called by WriteXml so that no partial element is written for an incomplete statement.
		/// </summary>
		private void CheckObjectValidity()
		{
			if (string.IsNullOrEmpty(this.resource))
			{
				throw new InvalidOperationException("saml:AuthzDecisionStatement must have a Resource specified.");
			}
			if (this.Actions.Count==0)
			{
				throw new InvalidOperationException("saml:AuthzDecisionStatement must have at least on Action specified.");
			}
		}

		public override void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
		{
			if (reader==null)
			{
				throw new ArgumentNullException("reader");
			}

			//<element name="AuthzDecisionStatement" type="saml:AuthzDecisionStatementType"/>
			//<complexType name="AuthzDecisionStatementType">
			//  <complexContent>
			//    <extension base="saml:StatementAbstractType">
			//      <sequence>
			//        <element ref="saml:Action" maxOccurs="unbounded"/>
			//        <element ref="saml:Evidence" minOccurs="0"/>
			//      </sequence>
			//      <attribute name="Resource" type="anyURI" use="required"/>
			//      <attribute name="Decision" type="saml:DecisionType" use="required"/>
			//    </extension>
			//  </complexContent>
			//</complexType>        

			// get attributes
			resource = reader.GetAttribute("Resource");
			// The attribute text is matched against the member names, e.g. "Deny" yields
			// DecisionType.Deny; text that matches none throws.
			EnumConverter c = new EnumConverter(typeof(DecisionType));
			decisionType = (DecisionType) c.ConvertFromString(reader.GetAttribute("Decision"));
			
			// Moves off the start tag so the loop below sees the first child element.
			reader.Read();
			
			// get action elements
			while (reader.IsStartElement(Saml20Constants.Elements.Action, Saml20Constants.ASSERTION))
			{
				// The loop advances only if constructing the Saml20Action moves the reader past
				// its element.
				actions.Add(new Saml20Action(reader,serializer,keyInfoSerializer,outOfBandTokenResolver));
			}

			// check that at least one action has been read
			if (actions==null || actions.Count==0)
			{
				throw new SecurityTokenException("<saml:AuthZStatement> must contain at least one <saml:Action> element.");
			}

			// get evidence element
			if (reader.IsStartElement(Saml20Constants.Elements.Evidence, Saml20Constants.ASSERTION))
			{
				// Captured before ReadStartElement because afterwards the reader no longer sits on
				// Evidence; an empty Evidence has no end tag, which is why ReadEndElement is
				// skipped below for it.
				bool isEmptyEvidence = reader.IsEmptyElement;
				reader.ReadStartElement();
				while (reader.IsStartElement())
				{
					if (reader.IsStartElement(Saml20Constants.Elements.Assertion, Saml20Constants.ASSERTION))
					{
						// For example, an Assertion that follows an AssertionIDRef lands here and
						// throws.
						if (encryptedAssertionList.Count > 0  || assertionIDRefList.Count > 0 || assertionURIRefList.Count > 0)
						{
							throw new SecurityTokenException("saml:Evidence has more than one element type as the child element.");
						}
						this.assertionList.Add(serializer.LoadAssertion(reader, keyInfoSerializer, outOfBandTokenResolver));
					}
					else if (reader.IsStartElement(Saml20Constants.Elements.EncryptedAssertion, Saml20Constants.ASSERTION))
					{
						if (assertionList.Count > 0  || assertionIDRefList.Count > 0 || assertionURIRefList.Count > 0)
						{
							throw new SecurityTokenException("saml:Evidence has more than one element type as the child element.");
						}
						this.encryptedAssertionList.Add(serializer.LoadEncryptedAssertion(reader, keyInfoSerializer, outOfBandTokenResolver));
					}
					else if (reader.IsStartElement(Saml20Constants.Elements.AssertionIDRef, Saml20Constants.ASSERTION))
					{
						if (assertionList.Count > 0 || encryptedAssertionList.Count > 0 || assertionURIRefList.Count > 0)
						{
							throw new SecurityTokenException("saml:Evidence has more than one element type as the child element.");
						}
						// ReadElementString returns the text and leaves the reader after the
						// element, which keeps the loop moving.
						this.assertionIDRefList.Add(reader.ReadElementString());
					}
					else if (reader.IsStartElement(Saml20Constants.Elements.AssertionURIRef, Saml20Constants.ASSERTION))
					{
						if (encryptedAssertionList.Count > 0 || assertionIDRefList.Count > 0 || assertionList.Count > 0)
						{
							throw new SecurityTokenException("saml:Evidence has more than one element type as the child element.");
						}
						// The Uri constructor throws on text that is not an absolute URI.
						this.assertionURIRefList.Add(new Uri(reader.ReadElementString()));
					}
					else
					{
						// Any other child, including one in another namespace, ends the read with
						// an exception.
						throw new SecurityTokenException("Unknown child element inside saml:Evidence element.");
					}
				}
				// Reached with all four lists at zero for an empty Evidence element or one without
				// children, which is rejected.
				if (assertionList == null || assertionList.Count == 0)
				{
					if (assertionIDRefList == null || assertionIDRefList.Count == 0)
					{
						if (assertionURIRefList == null || assertionURIRefList.Count == 0)
						{
							if (encryptedAssertionList == null || encryptedAssertionList.Count == 0)
							{
								throw new SecurityTokenException("<saml:Evidence> requires at least on Assertion or AssertionId or AssertionURI to be specified.");
							}
						}
					}
				}
				if (!isEmptyEvidence)
				{
					reader.ReadEndElement();
				}
			}
			// Consumes the statement's own end tag, leaving the reader on whatever follows.
			reader.ReadEndElement();
		}

		public override void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
		{
			// Runs before the null check on writer, so an incomplete statement throws
			// InvalidOperationException even when writer is null.
			CheckObjectValidity();

			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			writer.WriteStartElement("AuthzDecisionStatement", Saml20Constants.ASSERTION);
			writer.WriteAttributeString("Resource", resource);
			// ToString gives the member name, e.g. "Indeterminate", which is the same text ReadXml
			// parses.
			writer.WriteAttributeString("Decision", decisionType.ToString());

			// write action elements
			for (int actionIndex = 0; actionIndex < actions.Count; actionIndex++)
			{
				actions[actionIndex].WriteXml(writer, tokenSerializer);
			}

			// write evidence element
			bool hasEvidence = assertionList.Count > 0 || encryptedAssertionList.Count > 0 || assertionIDRefList.Count > 0 || assertionURIRefList.Count > 0;
			// With all four lists empty no Evidence element is written, matching its minOccurs of
			// zero.
			if (hasEvidence)
			{
				writer.WriteStartElement(Saml20Constants.Elements.Evidence, Saml20Constants.ASSERTION);
				// Only the first non-empty list is written, in the order assertions, encrypted
				// assertions, IDs, URIs; a parsed statement holds only one kind, but if a caller
				// fills two lists the later one is dropped.
				if (assertionList.Count > 0)
				{
					for (int assertionIndex = 0; assertionIndex < assertionList.Count; assertionIndex++)
					{
						assertionList[assertionIndex].WriteTo(writer, tokenSerializer);
					}
				}
				else if (encryptedAssertionList.Count > 0)
				{
					for (int encryptedIndex = 0; encryptedIndex < encryptedAssertionList.Count; encryptedIndex++)
					{
						encryptedAssertionList[encryptedIndex].WriteXml(writer, tokenSerializer);
					}
				}
				else if (assertionIDRefList.Count > 0)
				{
					for (int idIndex = 0; idIndex < assertionIDRefList.Count; idIndex++)
					{
						writer.WriteStartElement(Saml20Constants.Elements.AssertionIDRef, Saml20Constants.ASSERTION);
						writer.WriteString(assertionIDRefList[idIndex]);
						writer.WriteEndElement();
					}
				}
				else if (assertionURIRefList.Count > 0)
				{
					for (int uriIndex = 0; uriIndex < assertionURIRefList.Count; uriIndex++)
					{
						writer.WriteStartElement(Saml20Constants.Elements.AssertionURIRef, Saml20Constants.ASSERTION);
						// AbsoluteUri writes the full form, which the Uri constructor in ReadXml
						// accepts again.
						writer.WriteString(assertionURIRefList[uriIndex].AbsoluteUri);
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Values are written by name, so renaming a member changes the XML text and what ReadXml
		/// accepts.
		/// </summary>
		public enum DecisionType
		{
			Permit,
			Deny,
			Indeterminate
		}
	}
}
