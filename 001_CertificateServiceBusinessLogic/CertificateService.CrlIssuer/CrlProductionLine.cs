using System;
using System.Collections.Specialized;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
using BcAlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;

namespace CertificateService.CrlIssuer
{
    /// <summary>
    /// Issues the base and delta CRLs of one CA certificate: builds the TBSCertList from what the
    /// mediator reports, has the mediator sign it and stores the signed CRL in a new CRL row.
    /// Every CRL of one production line carries the number the mediator gives, so a base and a
    /// delta issued together share it (RFC 5280, 5.2.3).
    /// </summary>
    public class CrlProductionLine
    {
        /// <summary>szOID_CRL_NEXT_PUBLISH.</summary>
        private const string NextPublishOid = "1.3.6.1.4.1.311.21.4";

        /// <summary>CRL_REASON_REMOVE_FROM_CRL: a certificate released from hold, listed in a delta CRL.</summary>
        private const int RemoveFromCrlReason = 8;

        private readonly ICrlIssuerInstanceMediator mediator;

        public CrlProductionLine(ICrlIssuerInstanceMediator mediator)
        {
            Guard.IsNotNull(mediator, "mediator");
            this.mediator = mediator;
        }

        /// <param name="nextUpdate">The nextUpdate to give the CRL instead of the one the schedule and overlap make.</param>
        public ICrlRow CreateBaseCrl(DateTimeOffset? nextUpdate)
        {
            return this.CreateCrl(false, nextUpdate);
        }

        /// <param name="nextUpdate">The nextUpdate to give the CRL instead of the one the schedule and overlap make.</param>
        public ICrlRow CreateDeltaCrl(DateTimeOffset? nextUpdate)
        {
            return this.CreateCrl(true, nextUpdate);
        }

        private ICrlRow CreateCrl(bool delta, DateTimeOffset? explicitNextUpdate)
        {
            ICACertificateInfo caCertificate = this.mediator.QueryCACertificate();
            Guard.IsNotNull(caCertificate, "caCertificate");

            // Every delta is read together with the oldest base CRL that is still valid, so it lists
            // what changed since that base was issued.
            int baseCrlNumber = 0;
            if (delta)
            {
                ICrlRow baseCrl = this.mediator.QueryOldestUnexpiredBaseCrl();
                if (baseCrl == null)
                {
                    throw new InvalidOperationException("Изготовление разностного CRL невозможно: нет действующего базового CRL");
                }

                baseCrlNumber = baseCrl.CrlNumber;
            }

            // Times go into the CRL to the second; the row keeps the same values. thisUpdate is put
            // back by the clock skew, so that relying parties with slow clocks accept the CRL.
            DateTimeOffset currentTime = this.mediator.QueryCurrentTime();
            DateTimeOffset now = Truncate(currentTime);
            TimeSpan clockSkew = this.mediator.QueryClockSkew();
            DateTimeOffset thisUpdate = Max(now - clockSkew, caCertificate.NotBefore);
            TimeSpan validityPeriod = this.mediator.QueryCrlValidityPeriod(delta);
            DateTimeOffset nextPublish = Truncate(currentTime + validityPeriod);
            DateTimeOffset nextUpdate = Truncate(explicitNextUpdate ?? currentTime + validityPeriod + this.mediator.QueryCrlOverlapPeriod(delta));
            nextUpdate = Min(nextUpdate, caCertificate.NotAfter);
            nextPublish = Min(nextPublish, nextUpdate);
            int crlNumber = this.mediator.QueryNextCrlNumber();

            var tbs = new V2TbsCertListGenerator();
            tbs.SetSignature(ToBouncyCastle(this.mediator.QuerySignatureAlgorithm()));
            tbs.SetIssuer(X509Name.GetInstance(Asn1Object.FromByteArray(caCertificate.Subject.RawData)));
            tbs.SetThisUpdate(new Time(thisUpdate.UtcDateTime));
            tbs.SetNextUpdate(new Time(nextUpdate.UtcDateTime));

            int count = 0;
            foreach (IRevokedCertificateRow row in this.mediator.QueryRevokedCertificateList(delta))
            {
                // The serial number comes little-endian, as CryptoAPI keeps it.
                byte[] serialNumber = row.GetSerialNumber().Reverse().ToArray();
                int reason = row.DBDisposition == DBDispositionId.Revoked ? row.RevokedReason : RemoveFromCrlReason;
                tbs.AddCrlEntry(new DerInteger(new BigInteger(1, serialNumber)), new Time(row.RevocationDate.UtcDateTime), reason);
                count++;
            }

            var extensions = new X509ExtensionsGenerator();
            string keyIdentifier = caCertificate.SubjectKeyIdentifier;
            if (!string.IsNullOrEmpty(keyIdentifier))
            {
                extensions.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(keyIdentifier)));
            }

            extensions.AddExtension(new DerObjectIdentifier(CryptoPro.CertEncode.X509CAVersionExtension.CAVersionOid), false, new DerInteger(this.mediator.QueryCAVersion()));
            extensions.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(crlNumber)));
            if (!this.mediator.IsNextPublishDisabled())
            {
                extensions.AddExtension(new DerObjectIdentifier(NextPublishOid), false, new Time(nextPublish.UtcDateTime));
            }

            // A delta carries the IDP of its base: the two combine only when their scopes are the same (RFC 5280, 5.2.4).
            GeneralNames idp = ToGeneralNames(this.mediator.QueryIdpEntryList());
            if (idp != null)
            {
                extensions.AddExtension(X509Extensions.IssuingDistributionPoint, true, new IssuingDistributionPoint(new DistributionPointName(idp), false, false, null, false, false));
            }

            if (delta)
            {
                extensions.AddExtension(X509Extensions.DeltaCrlIndicator, true, new CrlNumber(BigInteger.ValueOf(baseCrlNumber)));
            }
            else
            {
                GeneralNames freshestCrl = this.mediator.IsDeltaEnabled() ? ToGeneralNames(this.mediator.QueryFreshestCrlEntryList()) : null;
                if (freshestCrl != null)
                {
                    extensions.AddExtension(X509Extensions.FreshestCrl, false, new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(freshestCrl), null, null) }));
                }
            }

            tbs.SetExtensions(extensions.Generate());
            byte[] rawCrl = this.mediator.SignAndEncode(tbs.GenerateTbsCertList().GetDerEncoded());

            ICrlRow crl = this.mediator.CreateCrlTableRow();
            crl.CrlNumber = crlNumber;
            crl.MinBase = baseCrlNumber;
            crl.Count = count;
            crl.ThisUpdate = thisUpdate;
            crl.NextUpdate = nextUpdate;
            crl.ThisPublish = now;
            crl.NextPublish = nextPublish;
            crl.Effective = now;
            // By then every clock within the skew sees the new CRL as current.
            crl.PropagationComplete = now + clockSkew;
            crl.SetRawCrl(rawCrl);
            crl.AcceptChanges();
            return crl;
        }

        private static BcAlgorithmIdentifier ToBouncyCastle(System.Security.Cryptography.Pkcs.AlgorithmIdentifier algorithm)
        {
            Guard.IsNotNull(algorithm, "algorithm");
            var oid = new DerObjectIdentifier(algorithm.Oid.Value);
            return algorithm.Parameters == null || algorithm.Parameters.Length == 0
                ? new BcAlgorithmIdentifier(oid)
                : new BcAlgorithmIdentifier(oid, Asn1Object.FromByteArray(algorithm.Parameters));
        }

        /// <summary>The URLs as URI general names; null when there are none.</summary>
        private static GeneralNames ToGeneralNames(StringCollection urls)
        {
            if (urls == null || urls.Count == 0)
            {
                return null;
            }

            return new GeneralNames(urls.Cast<string>().Select(url => new GeneralName(GeneralName.UniformResourceIdentifier, url)).ToArray());
        }

        private static DateTimeOffset Truncate(DateTimeOffset value)
        {
            return new DateTimeOffset(value.UtcTicks - (value.UtcTicks % TimeSpan.TicksPerSecond), TimeSpan.Zero);
        }

        private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right)
        {
            return left < right ? left : right;
        }

        private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right)
        {
            return left > right ? left : right;
        }
    }
}
