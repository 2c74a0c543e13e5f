/*
 * Builds HTTP handlers whose certificate check also accepts chains anchored at certificates
 * embedded in the core assembly. The constructor loads each .pem or .cer manifest resource of the
 * XwcContext assembly into a static thumbprint list shared by all instances. It then installs the
 * same check as the process-wide ServicePointManager callback, and GetClientHandler attaches it to
 * each new AndroidMessageHandler. Since the list is static, thumbprints accumulate across
 * constructions without duplicates.
 */
using RalvoTo.Xwc.Core;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using Xamarin.Forms.Internals;
using Xamarin.Android.Net;
using Swan.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

[assembly: Xamarin.Forms.Dependency(typeof(XwcPlugin.Services.HttpClientService))]

namespace XwcPlugin.Services
{
    public class HttpClientService : IHttpClientService
    {
        private static List<string> _trustedThumbprints = new List<string>();

        public HttpClientService()
        {
            typeof(XwcContext).Assembly.GetManifestResourceNames()
                .Where(name => name.EndsWith(".pem") || name.EndsWith(".cer"))
                .ForEach(resourceName =>
                {
                    Stream stream = typeof(XwcContext).Assembly.GetManifestResourceStream(resourceName);
                    if (stream == null) return;

                    // A resource that fails to parse is logged as a warning and skipped, so one
                    // bad file does not stop the others from loading.
                    try
                    {
                        using var memoryStream = new MemoryStream();

                        stream.CopyTo(memoryStream);

                        var bytes = memoryStream.ToArray();

                        var certificate2 = new X509Certificate2(bytes);

                        if (!_trustedThumbprints.Contains(certificate2.Thumbprint))
                        {
                            _trustedThumbprints.Add(certificate2.Thumbprint);
                        }
                    }
                    catch (Exception)
                    {
                        $"failed reading certificate from resource name: {resourceName}".Warn(nameof(HttpClientService));
                    }
                });
            
            // Fallback for some Android devices that don't use the Android root store for X509VerificationFlags.AllowUnknownCertificateAuthority
            ServicePointManager.ServerCertificateValidationCallback =
                (message, certificate, chain, policyErrors) =>
                    ValidateTrustedChainElements(policyErrors, chain);
        }

        /// <summary>
        /// Accepts a server certificate when there are no policy errors. It also accepts one whose
        /// only error is a chain error, provided the chain statuses stay within UntrustedRoot and
        /// PartialChain and some chain element has an embedded thumbprint. Name mismatches, a
        /// missing certificate or combined errors are rejected.
        /// </summary>
        private static bool ValidateTrustedChainElements(System.Net.Security.SslPolicyErrors policyErrors,
            X509Chain chain)
        {
            // Check for untrusted certificates (that might not use the Android trust store reliably)
            if (policyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;

            if (policyErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors || chain == null)
                return false;

            const X509ChainStatusFlags allowedChainFlags =
                X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain;

            // Any status bit outside the two allowed ones rejects the chain. For example,
            // UntrustedRoot | NotTimeValid masks to NotTimeValid, which is nonzero, so an expired
            // chain fails even if its root is embedded.
            foreach (var status in chain.ChainStatus)
                if ((status.Status & ~allowedChainFlags) != 0)
                    return false;

            // One matching element suffices, so an embedded intermediate passes a chain just as an
            // embedded root does.
            foreach (var element in chain.ChainElements)
                if (_trustedThumbprints.Contains(element.Certificate.Thumbprint))
                    return true;
            
            return false;
        }

        // https://github.com/mono/mono/blob/master/mcs/class/Mono.Android/Xamarin.Android.Net/AndroidClientHandler.cs
        public HttpMessageHandler GetClientHandler()
        {
            var result = new AndroidMessageHandler();

            result.ServerCertificateCustomValidationCallback =
                (message, certificate2, chain, policyErrors) =>
                    ValidateTrustedChainElements(policyErrors, chain);

            result.ClientCertificateOptions = ClientCertificateOption.Automatic;

            // Each handler gets its own cookie container, so cookies are not shared between
            // handlers.
            result.CookieContainer = new CookieContainer();
            result.UseCookies = true;

            return result;
        }
    }
}
