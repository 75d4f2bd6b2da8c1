/*
 * Abstract base that a condition type, such as the audience restriction, extends to make itself
 * read-only, parse itself from XML and write itself back.
 */
using System.Xml;
using System.IdentityModel.Selectors;

namespace MinoTia.Security.Saml20
{
    public abstract class Saml20Condition
    {
        public abstract void MakeReadOnly();
        /// <summary>
        /// Saml20AudienceRestriction reads its element from start tag through end tag, leaving the
        /// reader just past it.
        /// </summary>
        public abstract void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver);
        public abstract void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer);
    }
}
