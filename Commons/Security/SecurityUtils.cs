using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Checks on the publisher of the code that calls into protected settings.
    /// </summary>
    public static class SecurityUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SecurityUtils));

        /// <summary>
        /// Organisation the publisher certificate must name in its subject.
        /// </summary>
        private const string PUBLISHER = "IXVEVO";

        /// <summary>
        /// Tells whether the assembly that calls this method carries an Authenticode signature
        /// whose certificate names the publisher as its organisation (O=) and chains to a trusted
        /// root. Revocation is checked against what the machine already holds, so the check
        /// contacts no server. An unsigned assembly, one loaded without a file, or any failure
        /// answers false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ValidateHPAssembly()
        {
            // NoInlining keeps this frame, so the calling assembly is the one that called us.
            var assembly = Assembly.GetCallingAssembly();
            try
            {
                if (string.IsNullOrEmpty(assembly.Location))
                {
                    LOG.WarnFormat("Assembly {0} was not loaded from a file, its signature can't be checked", assembly.FullName);
                    return false;
                }

                // Throws when the file carries no Authenticode signature.
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(assembly.Location));

                var organisation = certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(part => part.StartsWith("O=", StringComparison.Ordinal))
                    .Select(part => part.Substring(2).Trim('"', ' '))
                    .FirstOrDefault();
                if (organisation != PUBLISHER)
                {
                    LOG.WarnFormat("Assembly {0} is signed by '{1}', not by {2}", assembly.Location, certificate.Subject, PUBLISHER);
                    return false;
                }

                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown
                        | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                        | X509VerificationFlags.IgnoreRootRevocationUnknown;
                    if (!chain.Build(certificate))
                    {
                        LOG.WarnFormat("The certificate chain of assembly {0} is not valid: {1}", assembly.Location,
                            string.Join(", ", chain.ChainStatus.Select(status => status.StatusInformation.Trim())));
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Assembly {0} isn't signed by {1}: {2}", assembly.Location, PUBLISHER, e.Message);
                return false;
            }
        }
    }
}
