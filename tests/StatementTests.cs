/*
 * Round-trips SAML 2.0 authentication and authorization decision statements through the host's
 * writer and reader. Each test then checks that the read statement keeps its fields and that
 * validation yields exactly one UnconditionalPolicy. WithStatement reduces the default assertion
 * to the one statement under test, so Assert.Single on Statements sees only that statement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IO;
using System.Xml;
using Xunit;

namespace MinoTia.Security.Saml20.Tests
{
    public class StatementTests
    {
        /// <summary>
        /// The context class URI is used both to build the statement and inside the hand-written
        /// XML below.
        /// </summary>
        private const string PasswordClass = "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport";

        private readonly Host host = new Host();

        private static Saml20Assertion WithStatement(Saml20Statement statement)
        {
            Saml20Assertion assertion = Host.Assertion();
            assertion.Statements.Clear();
            assertion.Statements.Add(statement);
            return assertion;
        }

        [Fact]
        public void AuthnStatementWithOnlyAClassReferenceRoundTripsAndValidates()
        {
            // This is the expected UTC instant; the statement is built from its local-time
            // equivalent, so the writer has to convert it back to UTC.
            DateTime instant = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
            string xml = null;
            Saml20SecurityToken token = null;

            // Made, written and read in Tokyo, with the instant in local time.
            Host.InZone("Asia/Tokyo", () =>
            {
                xml = this.host.Write(new Saml20SecurityToken(WithStatement(
                    new Saml20AuthnStatement(instant.ToLocalTime(), new Uri(PasswordClass), null, new Uri[0]))));
                token = this.host.Read(xml);
            });

            // The written instant must be UTC with a Z suffix and milliseconds: 08:30 UTC is 17:30
            // in Tokyo, yet it is written as 08:30:00.000Z.
            Assert.Contains("AuthnInstant=\"2026-12-01T08:30:00.000Z\"", xml);
            Saml20AuthnStatement read = (Saml20AuthnStatement)Assert.Single(token.Assertion.Statements);
            Assert.Equal(new Uri(PasswordClass), read.AuthnContextClassRef);
            // DateTime equality compares ticks, so this passes only if the read value carries the
            // UTC clock time, not the Tokyo time used on the way in.
            Assert.Equal(instant, read.AuthInstance);
            Assert.IsType<UnconditionalPolicy>(Assert.Single(this.host.Validate(token)));

            // The hand-built XML adds a SubjectLocality with a DNSName and leaves out milliseconds
            // in AuthnInstant, and the constructor must still accept it.
            XmlReader reader = XmlReader.Create(new StringReader("<AuthnStatement xmlns='urn:oasis:names:tc:SAML:2.0:assertion' AuthnInstant='2026-12-01T08:30:00Z'>"
                + "<SubjectLocality DNSName='client.example'></SubjectLocality><AuthnContext><AuthnContextClassRef>" + PasswordClass + "</AuthnContextClassRef></AuthnContext></AuthnStatement>"));
            // MoveToContent puts the reader on the AuthnStatement element before the constructor
            // reads it.
            reader.MoveToContent();
            Assert.Equal("client.example", new Saml20AuthnStatement(reader, new Saml20Serializer(), this.host.Serializer, this.host.Resolver).DNSName);
        }

        [Fact]
        public void AuthzDecisionStatementWithEvidenceRoundTripsAndValidates()
        {
            Saml20Assertion evidence = Host.Assertion();
            Saml20AuthzDecisionStatement statement = new Saml20AuthzDecisionStatement();
            statement.Resource = "https://sp.example/orders";
            statement.Decision = Saml20AuthzDecisionStatement.DecisionType.Permit;
            statement.Actions.Add(new Saml20Action("Read", "urn:oasis:names:tc:SAML:1.0:action:rwedc"));
            // A whole assertion is nested as evidence; after the round trip only its AssertionID
            // is compared.
            statement.EvidenceAssertions.Add(evidence);

            Saml20SecurityToken token = this.host.RoundTrip(WithStatement(statement));

            Saml20AuthzDecisionStatement read = (Saml20AuthzDecisionStatement)Assert.Single(token.Assertion.Statements);
            Assert.Equal("https://sp.example/orders", read.Resource);
            Assert.Equal("Read", Assert.Single(read.Actions).Name);
            Assert.Equal(evidence.AssertionID, Assert.Single(read.EvidenceAssertions).AssertionID);
            Assert.IsType<UnconditionalPolicy>(Assert.Single(this.host.Validate(token)));
        }
    }
}
